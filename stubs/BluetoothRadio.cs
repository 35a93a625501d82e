/**
 * Stand-in for 32feet.NET 3.x and the Bluetooth radio: this process's radio, kept in its file in the air.
 */
using System;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable
    }

    public class BluetoothRadio
    {
        private BluetoothAddress mAddress;

        private BluetoothRadio(BluetoothAddress address)
        {
            mAddress = address;
        }

        /**
         * Null when this machine has no radio (BTSTANDIN_ADDRESS unset).
         */
        public static BluetoothRadio PrimaryRadio
        {
            get
            {
                BluetoothAddress address = Air.LocalAddress;
                return address == null ? null : new BluetoothRadio(address);
            }
        }

        public String Name
        {
            get
            {
                return Air.Get(mAddress, "name");
            }
            set
            {
                Air.Set(mAddress, "name", value);
            }
        }

        public RadioMode Mode
        {
            get
            {
                return (RadioMode)Enum.Parse(typeof(RadioMode), Air.Get(mAddress, "mode"), true);
            }
            set
            {
                Air.Set(mAddress, "mode", value.ToString());
            }
        }
    }
}
