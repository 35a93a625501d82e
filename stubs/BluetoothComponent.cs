/**
 * Stand-in for 32feet.NET 3.x and the Bluetooth radio: discovery reads the air.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    public class BluetoothComponent : System.ComponentModel.Component
    {
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public BluetoothComponent(BluetoothClient client)
        {
        }

        /**
         * On its own thread: the other radios in Discoverable mode (with remembered, also the
         * local radio's paired devices), raised through Progress, then Complete.
         */
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            BluetoothAddress local = Air.RequireLocalAddress();
            Thread thread = new Thread(delegate ()
            {
                List<BluetoothAddress> found = Air.Radios().Where(a => !a.Equals(local)
                    && String.Equals(Air.Get(a, "mode"), RadioMode.Discoverable.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (remembered)
                {
                    found = found.Union(Air.Paired(local)).ToList();
                }
                // The authenticated, unknown, discoverableOnly and state arguments are ignored in
                // this stub, and Progress gets every device in one call, whereas the library uses
                // those flags to filter the devices and returns state in its event arguments.
                DiscoverDevicesEventArgs e = new DiscoverDevicesEventArgs(found.Take(maxDevices).Select(a => new BluetoothDeviceInfo(a)).ToArray());
                DiscoverDevicesProgress?.Invoke(this, e);
                DiscoverDevicesComplete?.Invoke(this, e);
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
