/**
 * Stand-in for 32feet.NET 3.x: a Bluetooth device address.
 */
using System;
using System.Globalization;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private ulong mValue;

        public BluetoothAddress(ulong value)
        {
            mValue = value;
        }

        public ulong ToUInt64()
        {
            return mValue;
        }

        /**
         * Reads 12 hex digits, with or without colons between the bytes.
         */
        public static BluetoothAddress Parse(String text)
        {
            return new BluetoothAddress(ulong.Parse(text.Replace(":", ""), NumberStyles.HexNumber));
        }

        public override String ToString()
        {
            return mValue.ToString("X12");
        }

        /**
         * "C" gives the bytes separated by colons, any other format the plain hex digits.
         */
        public String ToString(String format)
        {
            String hex = ToString();
            if (format != "C")
            {
                return hex;
            }
            String[] bytes = new String[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = hex.Substring(i * 2, 2);
            }
            return String.Join(":", bytes);
        }

        public override bool Equals(object other)
        {
            return other is BluetoothAddress && ((BluetoothAddress)other).mValue == mValue;
        }

        public override int GetHashCode()
        {
            return mValue.GetHashCode();
        }
    }
}
