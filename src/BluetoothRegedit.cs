/*
 * Lets other classes pair and connect without prompts. AllowPairPin registers a Windows
 * authentication handler for one address that confirms every request, and DisposePairPin removes
 * it. The two Notify methods write the AcceptIncomingRequests value under the current user's
 * BluetoothAuthenticationAgent registry key. Callers pair Allow with Dispose and Disable with
 * Enable in try/finally blocks, and the handler fields are guarded by lock(this).
 */
using SynergyBTLibrary;
using System;
using System.Diagnostics;

namespace SynergyBTLibrary
{
    class BluetoothRegedit
    {
        /// <summary>
        /// Per-user hive, so these value changes affect only the current user.
        /// </summary>
        private Microsoft.Win32.RegistryKey mRegistryKey = Microsoft.Win32.Registry.CurrentUser;
        private const string mBTRegistryPath = "SOFTWARE\\Microsoft\\BluetoothAuthenticationAgent";
        private const string mKeyValueName = "AcceptIncomingRequests";
        /// <summary>
        /// Non-null only between AllowPairPin and DisposePairPin.
        /// </summary>
        private InTheHand.Net.Bluetooth.BluetoothWin32Authentication mAuth;
        private EventHandler<InTheHand.Net.Bluetooth.BluetoothWin32AuthenticationEventArgs> mHandler;

        /// <summary>
        /// Every request is confirmed. Any exception while reading the event properties is traced
        /// and does not prevent the confirmation.
        /// </summary>
        private void HandleRequests(object that, InTheHand.Net.Bluetooth.BluetoothWin32AuthenticationEventArgs e)
        {
            try
            {
                System.Text.StringBuilder s = new System.Text.StringBuilder();
                s.AppendLine(string.Format("AttemptNumber:{0}", e.AttemptNumber));
                s.AppendLine(string.Format("BluetoothAuthenticationMethod:{0}", e.AuthenticationMethod));
                s.AppendLine(string.Format("BluetoothAuthenticationRequirementss:{0}", e.AuthenticationRequirements));
                s.AppendLine(string.Format("CallbackWithResults:{0}", e.CallbackWithResult));
                s.AppendLine(string.Format("CannotSendAnotherResponse:{0}", e.CannotSendAnotherResponse));
                s.AppendLine(string.Format("Confirms:{0}", e.Confirm));
                s.AppendLine(string.Format("BluetoothDeviceInfo:{0}", e.Device.DeviceName));
                s.AppendLine(string.Format("BluetoothIoCapability:{0}", e.IoCapability));
                s.AppendLine(string.Format("JustWorksNumericComparison:{0}", e.JustWorksNumericComparison));
                s.AppendLine(string.Format("NumberOrPasskey:{0}", e.NumberOrPasskey));
                s.AppendLine(string.Format("NumberOrPasskeyAsString:{0}", e.NumberOrPasskeyAsString));
                s.AppendLine(string.Format("Pin:{0}", e.Pin));
                s.AppendLine(string.Format("PreviousNativeErrorCode:{0}", e.PreviousNativeErrorCode));
                s.AppendLine(string.Format("PreviousNativeErrorCodeAsUnsigned:{0}", e.PreviousNativeErrorCodeAsUnsigned));
                s.AppendLine(string.Format("ResponseNumberOrPasskey:{0}", e.ResponseNumberOrPasskey));
            }
            catch (Exception ex)
            {
                Trace.TraceError("ControlChannel:HandleRequests" + ex.ToString());
            }
            //directly allow the request.
            e.Confirm = true;
        }

        public void AllowPairPin(InTheHand.Net.BluetoothAddress address)
        {
            lock (this)
            {
                // Creates the registration only when none exists, so a second call with another
                // address keeps the first address until DisposePairPin runs.
                if (mHandler == null)
                {
                    mHandler = HandleRequests;
                }
                if (mAuth == null)
                {
                    mAuth = new InTheHand.Net.Bluetooth.BluetoothWin32Authentication(mHandler, address);
                }
            }
        }

        public void DisposePairPin()
        {
            lock (this)
            {
                if (mAuth != null)
                {
                    // Disposing ends the registration, and clearing both fields lets the next
                    // AllowPairPin create a fresh one.
                    mAuth.Dispose();
                    mAuth = null;
                }
                if (mHandler != null)
                {
                    mHandler = null;
                }
            }
        }

        public void RevokePairPin()
        {
            lock (this)
            {
                if (mHandler != null)
                {
                }
            }
        }


        /**
         * Change Bluetooth AuthenticationAgent in registry if needed. 
         */
        public void DisableBluetoothNotify()
        {
            try
            {
                // Opens the key writable, creates it if absent and writes 0 as a DWORD. Registry
                // errors are traced and swallowed, so callers carry on with their connect.
                Microsoft.Win32.RegistryKey regKey = mRegistryKey.OpenSubKey(mBTRegistryPath, true);
                if (regKey == null)
                {
                    regKey = mRegistryKey.CreateSubKey(mBTRegistryPath);
                }
                using (regKey)
                {
                    regKey.SetValue(mKeyValueName, "0", Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("DisableBluetoothNotify BluetoothRegedit error:" + e.Message);
            }
        }

        /**
         * Change Bluetooth AuthenticationAgent in registry if needed. 
         *  The old version maybe doesn't support AcceptIncomingRequests
         *  on Win8.1.
         */
        public void EnableBluetoothNotify()
        {
            try
            {
                Microsoft.Win32.RegistryKey regKey = mRegistryKey.OpenSubKey(mBTRegistryPath, true);
                if (regKey == null)
                {
                    regKey = mRegistryKey.CreateSubKey(mBTRegistryPath);
                }
                using (regKey)
                {
                    // Writes 1, the value Send restores after connecting, with the same key
                    // creation and error handling as DisableBluetoothNotify.
                    regKey.SetValue(mKeyValueName, "1", Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("EnableBluetoothNotify error:" + e.Message);
            }
        }
    }
}
