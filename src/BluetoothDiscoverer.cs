/*
 * Finds nearby Bluetooth phones and computers, pairs and unpairs them, switches the local radio's
 * discoverability and renders QR code images. StartDiscovery clears the reported-device list, arms
 * a timeout timer and calls DoDiscovery, which builds a fresh client and component and starts an
 * asynchronous inquiry. DiscoverProgress filters and maps each batch and reports only devices not
 * yet seen. DiscoverCompleted starts another round, so scanning repeats until StopDiscovery or the
 * timer clears mIsDiscovering. Discovery state is guarded by lock(this), while Pair and UnPair are
 * serialized on the shared BluetoothRegedit, whose temporary authentication handler confirms the
 * pairing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Threading;

using System.Timers;
using ZXing;
using ZXing.Common;


namespace SynergyBTLibrary
{
    /**
     * This class implements Bluetooth device discovery using win sdk api.
     */
    public class BluetoothDiscoverer
    {
        /// <summary>
        /// Recreated on every discovery round by DoDiscovery, which closes the old client first.
        /// </summary>
        private BluetoothClient mClient;
        private BluetoothComponent mComponent;
        /// <summary>
        /// Devices already reported to the listener in the current session. StartDiscovery clears
        /// it, so every new session reports devices again. Matching uses struct value equality over
        /// all fields, so the same address with a different name counts as a new device.
        /// </summary>
        List<BluetoothDeviceSummary> mBTDevices = new List<BluetoothDeviceSummary>();
        private IBluetoothDiscoveryListener mListener;
        /// <summary>
        /// Gate checked by both discovery callbacks; once false, late batches are ignored and no
        /// new round starts.
        /// </summary>
        private bool mIsDiscovering;
        private const String TAG = "BTDiscoverer";
        private System.Timers.Timer mTimer = null;
        /// <summary>
        /// Default session length in seconds, used by the two-argument StartDiscovery; 240 gives a
        /// timer interval of 240000 ms.
        /// </summary>
        private const uint TIMEOUT_DEFAULT_SEC = 240;
        /**
         * Try register for MAX_REG_TRY_TIME times. 
         */
        private const int MAX_REG_TRY_TIME = 10;
        /// <summary>
        /// Returned for any radio, discovery or pairing failure; 0 means success.
        /// </summary>
        private const int EXIT_TYPE_OSFAILID = 1000;
        /**
         * Class of device value of a tablet computer.
         */
        private const int DEVICE_CLASS_TABLET_COMPUTER = 0x11C;


        /// <summary>
        /// Shared by Pair and UnPair, which also use it as their lock object.
        /// </summary>
        private BluetoothRegedit mBluetoothRegedit = new BluetoothRegedit();

        /**
         * WIN sdk have no such method for now, Trace a message 
         */
        private BluetoothRadio initRadio()
        {
            BluetoothRadio btRadio = null;
            // Returns null instead of throwing when the primary radio can't be read, so every
            // caller only has to test for null.
            try
            {
                btRadio = BluetoothRadio.PrimaryRadio;
            }
            catch (Exception e)
            {
                Trace.TraceError("BTDiscoverer initRadio " + e.Message);
                btRadio = null;
            }
            return btRadio;
        }

        /// <summary>
        /// Writes info as a PNG QR code of the given pixel size to outFileName. It returns 0 on
        /// success and -1 when no bitmap is produced or any step throws, tracing the exception.
        /// Unlike QREncoder.Generate it sets no character set or margin, so the library defaults
        /// apply.
        /// </summary>
        public int QREncode(String info,String outFileName,int width,int height)
        {
            System.Drawing.Imaging.ImageFormat imageFormat = System.Drawing.Imaging.ImageFormat.Png;
            BarcodeFormat barcodeFormat = BarcodeFormat.QR_CODE;

            try
            {
                BarcodeWriter barcodeWriter = new BarcodeWriter
                {
                    Format = barcodeFormat,
                    Options = new EncodingOptions { Height = height, Width = width }

                };
                
                if (barcodeWriter == null)
                {
                    return -1;
                }
                Bitmap bitmap = barcodeWriter.Write(info);
                if (bitmap == null)
                {
                    return -1;
                }


                // Disposes the bitmap after saving so its image handle isn't held until
                // collection.
                using (bitmap)
                {
                    bitmap.Save(outFileName, imageFormat);
                }

            }
            catch (Exception e)
            {
                Trace.TraceError("BTDiscoverer QREncode Exception " + e.Message);
                Trace.Write(e);
                return -1;
            }
            return 0;
        }

        public int StartDiscovery(
            IBluetoothDiscoveryListener listener,
            int nScanType
            )
        {
            // Uses the 240-second default session.
            return StartDiscovery(listener, nScanType, TIMEOUT_DEFAULT_SEC);
        }
        public int StartDiscovery(
            IBluetoothDiscoveryListener listener,
            int nScanType,
            uint secondsTimeout)
        {
            // Shares the instance lock with StopDiscovery and both callbacks, so a session reset
            // can't interleave with a batch being reported.
            lock (this)
            {
                Trace.WriteLine("BTDiscoverer StartDiscovery IN");
                int res = 0;
                mListener = listener;
                mBTDevices.Clear();

                // A previous session's timer is stopped and disposed before a new one replaces it,
                // so an old timeout can't end the new session.
                if (mTimer != null)
                {
                    mTimer.Stop();
                    mTimer.Dispose();
                }
                mTimer = new System.Timers.Timer();
                mTimer.Enabled = true;
                // Seconds to milliseconds: a timeout of 30 gives 30000 ms.
                mTimer.Interval = secondsTimeout * 1000;
                // On timeout the session ends. Callbacks stop reporting, the listener gets status
                // 2 with reason 1, and the timer is stopped because it would otherwise fire again
                // every interval.
                mTimer.Elapsed += delegate
                {
                    mIsDiscovering = false;
                    mListener.OnStatusChange(2, 1);
                    mTimer.Stop();
                };
                mTimer.Start();

                // Set before DoDiscovery so that callbacks raised by the new inquiry are not
                // discarded.
                mIsDiscovering = true;
                // Returns 0 once the inquiry has started, not when it finishes; found devices
                // arrive later through OnDeviceFound.
                res = DoDiscovery();
                Trace.WriteLine("BTDiscoverer StartDiscovery OUT with result = " + res);
                return res;
            }
        }

        /// <summary>
        /// Called only with lock(this) held, from StartDiscovery and DiscoverCompleted.
        /// </summary>
        private int DoDiscovery()
        {
            try
            {
                // Handlers are detached from the old component before it is disposed, so events
                // from the previous inquiry no longer reach the callbacks.
                if (mComponent != null)
                {
                    mComponent.DiscoverDevicesProgress -= DiscoverProgress;
                    mComponent.DiscoverDevicesComplete -= DiscoverCompleted;
                    mComponent.Dispose();
                    mClient.Close();
                }
                mClient = new BluetoothClient();
                mComponent = new BluetoothComponent(mClient);

                if (mClient == null || mComponent == null)
                {
                    throw new Exception("Bluetooth device exception.");
                }

                mComponent.DiscoverDevicesProgress += DiscoverProgress;
                mComponent.DiscoverDevicesComplete += DiscoverCompleted;
                // Starts the inquiry without blocking, asking for up to 255 devices with all four
                // device-selection flags set. Progress batches and completion arrive on other
                // threads.
                mComponent.DiscoverDevicesAsync(
                            255, // get as many as possible
                            true, true, true, true,
                            null);
            }
            catch (Exception e)
            {
                // Any failure to build the client or start the inquiry is traced and reported as
                // 1000 instead of thrown.
                Trace.TraceError("BTDiscoverer DoDiscovery Exception " + e.Message);
                Trace.Write(e);
                return EXIT_TYPE_OSFAILID;
            }
            return 0;
        }

        /// <summary>
        /// Only clears the flag and stops the timer. An inquiry already running finishes, but its
        /// results are ignored and no further round starts. No status is sent to the listener here.
        /// </summary>
        public int StopDiscovery()
        {
            lock (this)
            {
                Trace.WriteLine("BTDiscoverer StopDiscovery IN");
                mIsDiscovering = false;
                if (mTimer != null)
                {
                    mTimer.Stop();
                }
                Trace.WriteLine("BTDiscoverer StopDiscovery OUT");
                return 0;
            }
        }

        /**
         *  This callback is invoked thread to thread.
         * */
        public void DiscoverProgress(Object sender, DiscoverDevicesEventArgs e)
        {
            lock (this)
            {
                if (!mIsDiscovering)
                {
                    return;
                }
                // Each batch is filtered to phones and computers whose name differs from their
                // address, then mapped to summaries before the duplicate check.
                List<BluetoothDeviceInfo> discoveredDevices = FiltrateDevice(e.Devices);
                foreach (BluetoothDeviceSummary device in MapBluetoothDeviceInfo2Summary(discoveredDevices))
                {
                    if (!mBTDevices.Contains(device))
                    {
                        mBTDevices.Add(device);
                        mListener.OnDeviceFound(device);
                    }
                }
            }

        }

        /**
         *  This callback is invoked thread to thread.
         * */
        public void DiscoverCompleted(Object sender, DiscoverDevicesEventArgs e)
        {
            lock (this)
            {
                if (!mIsDiscovering)
                {
                    return;
                }
                // Waits 300 ms while holding the lock before starting the next round, so
                // StopDiscovery and progress batches block for that time.
                Thread.Sleep(300);
                // Restarting here makes discovery continuous: each completed inquiry triggers
                // another until the session ends. A failed restart is reported as status 2 with
                // reason 2, and the flag stays set.
                if (DoDiscovery() != 0)
                {
                    mListener.OnStatusChange(2, 2);
                }
            }
        }

        private bool IsDeviceNameAsMac(BluetoothDeviceInfo d)
        {
            // True when the reported name equals the colon-separated address, ignoring case; a
            // device named 00:11:22:33:44:55 with that same address is dropped by FiltrateDevice.
            // A null or empty name returns false.
            if (!String.IsNullOrEmpty(d.DeviceName) && d.DeviceName.ToLower() == d.DeviceAddress.ToString("C").ToLower())
            {
                return true;
            }
            return false;
        }

        private List<BluetoothDeviceInfo> FiltrateDevice(BluetoothDeviceInfo[] allDevices)
        {
            // Filter only phone or PC device
            List<BluetoothDeviceInfo> filterDevices = new List<BluetoothDeviceInfo>();
            foreach (BluetoothDeviceInfo d in allDevices)
            {
                if (IsDeviceNameAsMac(d))
                {
                    continue;
                }
                // Only the Computer and Phone major classes pass; every other class is discarded.
                if (d.ClassOfDevice.MajorDevice == InTheHand.Net.Bluetooth.DeviceClass.Computer
                        || d.ClassOfDevice.MajorDevice == InTheHand.Net.Bluetooth.DeviceClass.Phone)
                {
                    filterDevices.Add(d);
                }
            }
            return filterDevices;
        }

        public List<BluetoothDeviceSummary> MapBluetoothDeviceInfo2Summary(List<BluetoothDeviceInfo> listDeviceInfos)
        {
            List<BluetoothDeviceSummary> listSummarys = new List<BluetoothDeviceSummary>();
            foreach (BluetoothDeviceInfo e in listDeviceInfos)
            {
                BluetoothDeviceSummary summary = new BluetoothDeviceSummary();
                summary.strDevName = e.DeviceName;
                // The address is stored as a 64-bit number that GetMacAddrString turns back into
                // text. IsAuthenticated is not filled in and stays false.
                summary.ulmacAddress = e.DeviceAddress.ToUInt64();
                switch (e.ClassOfDevice.MajorDevice)
                {
                    case InTheHand.Net.Bluetooth.DeviceClass.Computer:
                        summary.devType = DeviceTppe.COMPUTER;
                        // Computers whose minor class equals the tablet value 0x11C are reported
                        // as PHONE rather than COMPUTER.
                        if ((int)e.ClassOfDevice.Device == DEVICE_CLASS_TABLET_COMPUTER)
                        {
                            summary.devType = DeviceTppe.PHONE;
                        }
                        break;
                    case InTheHand.Net.Bluetooth.DeviceClass.Phone:
                        summary.devType = DeviceTppe.PHONE;
                        break;
                    // Only reached for lists that did not pass through FiltrateDevice.
                    default:
                        summary.devType = DeviceTppe.UNKNOWN;
                        break;
                }
                listSummarys.Add(summary);
            }
            return listSummarys;
        }

        public String RadioName
        {
            get
            {
                // Returns null when no radio is available.
                BluetoothRadio btRadio = initRadio();
                if (btRadio == null)
                {
                    return null;
                }
                return btRadio.Name;
            }
            set
            {
                Trace.WriteLine("BTDiscoverer RadioName SET NAME IN " + value);
                BluetoothRadio btRadio = initRadio();
                if (btRadio != null)
                {
                    // Without a radio the name is not set, and the setter reports no failure.
                    btRadio.Name = value;
                }
                Trace.WriteLine("BTDiscoverer RadioName SET NAME OUT");
            }
        }

        /**
         * BluetoothRadio StatusChange monitor cann't be registered at the moment such as InTheHand bsp does,
         * so manually observe periodic is needed.
         */
        public int EnableDiscoverable()
        {
            Trace.WriteLine("BTDiscoverer EnableDiscoverable IN ");
            int res = 0;
            BluetoothRadio btRadio = null;
            int max_cnt = MAX_REG_TRY_TIME;
            // Up to 10 attempts with 500 ms after each failure, so the call can block about 5
            // seconds before returning 1000.
            while (max_cnt-- > 0)
            {
                btRadio = initRadio();
                if (btRadio != null)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            if (btRadio != null)
            {
                // Discoverable lets other devices find this radio; DisableDiscoverable switches
                // back to Connectable.
                btRadio.Mode = RadioMode.Discoverable;
                res = 0;
            }
            else
            {
                res = EXIT_TYPE_OSFAILID;
            }

            Trace.WriteLine("BTDiscoverer EnableDiscoverable OUT with " + res);
            return res;
        }

        public int DisableDiscoverable()
        {
            Trace.WriteLine("BTDiscoverer DisableDiscoverable IN ");
            int res = 0;
            // A single attempt with no retry, unlike EnableDiscoverable.
            BluetoothRadio btRadio = initRadio();
            if (btRadio != null)
            {
                btRadio.Mode = RadioMode.Connectable;
                res = 0;
            }
            else
            {
                res = EXIT_TYPE_OSFAILID;
            }
            Trace.WriteLine("BTDiscoverer DisableDiscoverable OUT with " + res);
            return res;
        }

        public int Pair(BluetoothDeviceSummary deviceSummary)
        {
            mBluetoothRegedit.RevokePairPin();
            // Locking on the shared BluetoothRegedit serializes Pair and UnPair, so only one of
            // them installs or uses the authentication handler at a time.
            lock (mBluetoothRegedit)
            {
                Trace.WriteLine("BTDiscoverer Pair IN ");
                int res = DoPair(deviceSummary);
                Trace.WriteLine("BTDiscoverer Pair OUT with" + res);
                return res;
            }
        }

        private int DoPair(BluetoothDeviceSummary deviceSummary)
        {
            bool isPairSuccess = false;
            try
            {

                var addr = new BluetoothAddress(deviceSummary.ulmacAddress);
                // Installs a handler that confirms every authentication request for this address,
                // so pairing needs no user interaction; the pairing request itself passes no PIN.
                mBluetoothRegedit.AllowPairPin(addr);
                isPairSuccess = BluetoothSecurity.PairRequest(addr, null);
            }
            finally
            {
                // The handler is removed even if PairRequest throws. The exception then propagates
                // to the caller instead of becoming 1000.
                mBluetoothRegedit.DisposePairPin();
            }
            if (isPairSuccess)
            {
                return 0;
            }
            else
            {
                return EXIT_TYPE_OSFAILID;
            }
        }

        public int UnPair(BluetoothDeviceSummary deviceSummary)
        {
            mBluetoothRegedit.RevokePairPin();
            lock (mBluetoothRegedit)
            {
                Trace.WriteLine("BTDiscoverer UnPair IN ");
                int res;
                var addr = new BluetoothAddress(deviceSummary.ulmacAddress);
                // Success means the device was removed from the local list of known devices.
                res = BluetoothSecurity.RemoveDevice(addr) ? 0 : EXIT_TYPE_OSFAILID;
                if (res == 0)
                {
                    // Blocks the caller for 2.5 seconds only after a successful removal; failures
                    // return at once.
                    Thread.Sleep(2500);//This is important...
                }
                Trace.WriteLine("BTDiscoverer UnPair OUT with" + res);
                return res;
            }
        }
    }
}
