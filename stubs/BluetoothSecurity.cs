/**
 * Stand-in for 32feet.NET 3.x and the Bluetooth radio: pairing, kept in both radios' files in the air.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothSecurity
    {
        /**
         * Asks the handler registered in this process for the device; pairs only when it confirms.
         */
        public static bool PairRequest(BluetoothAddress device, String pin)
        {
            BluetoothAddress local = Air.LocalAddress;
            if (local == null || Air.Read(device) == null)
            {
                return false;
            }
            // The stub makes the number from the two addresses, where 32feet.NET passes on the
            // number the Windows stack supplies.
            int number = (int)((local.ToUInt64() ^ device.ToUInt64()) % 1000000);
            BluetoothWin32AuthenticationEventArgs e = new BluetoothWin32AuthenticationEventArgs(new BluetoothDeviceInfo(device), pin, number);
            // Only a handler registered in this process for this device can confirm in this stub,
            // which returns false when there is none.
            if (!BluetoothWin32Authentication.Ask(device, e))
            {
                return false;
            }
            Air.SetPaired(local, Air.Paired(local).Concat(new[] { device }).ToList());
            Air.SetPaired(device, Air.Paired(device).Concat(new[] { local }).ToList());
            return true;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            BluetoothAddress local = Air.LocalAddress;
            List<BluetoothAddress> paired = local == null ? null : Air.Paired(local);
            if (paired == null || !paired.Remove(device))
            {
                return false;
            }
            Air.SetPaired(local, paired);
            return true;
        }
    }

    public enum BluetoothAuthenticationMethod
    {
        Legacy,
        NumericComparison
    }

    public enum BluetoothAuthenticationRequirements
    {
        MitmProtectionNotRequired
    }

    public enum BluetoothIoCapability
    {
        DisplayYesNo
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothWin32AuthenticationEventArgs(BluetoothDeviceInfo device, String pin, int number)
        {
            Device = device;
            Pin = pin;
            NumberOrPasskey = number;
        }

        public BluetoothDeviceInfo Device { get; private set; }
        public String Pin { get; private set; }
        public int? NumberOrPasskey { get; private set; }
        public bool Confirm { get; set; }
        public int? ResponseNumberOrPasskey { get; set; }
        /// <summary>
        /// These are fixed values in this stub; in 32feet.NET they report the attempt count,
        /// callback flags, native error code, requirements and capability of the actual request.
        /// </summary>
        public int AttemptNumber { get { return 1; } }
        public bool CallbackWithResult { get { return false; } }
        public bool CannotSendAnotherResponse { get { return false; } }
        public bool JustWorksNumericComparison { get { return false; } }
        public int PreviousNativeErrorCode { get { return 0; } }
        public uint PreviousNativeErrorCodeAsUnsigned { get { return 0; } }
        public BluetoothAuthenticationRequirements AuthenticationRequirements { get { return BluetoothAuthenticationRequirements.MitmProtectionNotRequired; } }
        public BluetoothIoCapability IoCapability { get { return BluetoothIoCapability.DisplayYesNo; } }

        public BluetoothAuthenticationMethod AuthenticationMethod
        {
            get
            {
                return Pin == null ? BluetoothAuthenticationMethod.NumericComparison : BluetoothAuthenticationMethod.Legacy;
            }
        }

        public String NumberOrPasskeyAsString
        {
            get
            {
                return NumberOrPasskey.Value.ToString("D6");
            }
        }
    }

    /**
     * Registers a handler for one device's pairing requests until Dispose.
     */
    public class BluetoothWin32Authentication : IDisposable
    {
        private static List<BluetoothWin32Authentication> sRegistered = new List<BluetoothWin32Authentication>();
        private EventHandler<BluetoothWin32AuthenticationEventArgs> mHandler;
        private BluetoothAddress mAddress;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler, BluetoothAddress address)
        {
            mHandler = handler;
            mAddress = address;
            lock (sRegistered)
            {
                sRegistered.Add(this);
            }
        }

        public void Dispose()
        {
            lock (sRegistered)
            {
                sRegistered.Remove(this);
            }
        }

        internal static bool Ask(BluetoothAddress address, BluetoothWin32AuthenticationEventArgs e)
        {
            BluetoothWin32Authentication auth;
            lock (sRegistered)
            {
                auth = sRegistered.FirstOrDefault(a => a.mAddress.Equals(address));
            }
            if (auth == null)
            {
                return false;
            }
            auth.mHandler(auth, e);
            return e.Confirm;
        }
    }
}
