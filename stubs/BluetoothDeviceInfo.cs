/**
 * Stand-in for 32feet.NET 3.x and the devices around the radio: a device is its file in the air.
 */
using System;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Bluetooth
{
    /**
     * Values of the major device class and of the device class in a class of device.
     */
    public enum DeviceClass
    {
        Computer = 0x100,
        Phone = 0x200
    }

    public class ClassOfDevice
    {
        private uint mValue;

        public ClassOfDevice(uint value)
        {
            mValue = value;
        }

        public DeviceClass MajorDevice
        {
            get
            {
                return (DeviceClass)(mValue & 0x1F00);
            }
        }

        public DeviceClass Device
        {
            get
            {
                return (DeviceClass)(mValue & 0x1FFC);
            }
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        private BluetoothAddress mAddress;

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            mAddress = address;
        }

        public BluetoothAddress DeviceAddress
        {
            get
            {
                return mAddress;
            }
        }

        /**
         * The address in "C" form when the device's name is unknown.
         */
        public String DeviceName
        {
            get
            {
                return Air.Get(mAddress, "name") ?? mAddress.ToString("C");
            }
        }

        public ClassOfDevice ClassOfDevice
        {
            get
            {
                return new ClassOfDevice(Convert.ToUInt32(Air.Get(mAddress, "class") ?? "0", 16));
            }
        }

        /**
         * True when the device is paired with this process's radio.
         */
        public bool Remembered
        {
            get
            {
                BluetoothAddress local = Air.LocalAddress;
                return local != null && Air.Paired(local).Contains(mAddress);
            }
        }
    }
}
