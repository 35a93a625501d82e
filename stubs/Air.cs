/**
 * Stand-in for 32feet.NET 3.x and the Bluetooth radio: the air that radios share.
 * A folder (BTSTANDIN_DIR, else btstandin under the temp folder) holds one text file a radio,
 * named by its address (12 hex digits), with key=value lines: name, class (hex class of device),
 * mode (PowerOff, Connectable, Discoverable), port (of its object-push listener while one is started)
 * and paired (the addresses of its paired devices). This process's radio has the address
 * in BTSTANDIN_ADDRESS; unset means no radio. Settings are read at each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    internal static class Air
    {
        private static String Setting(String name)
        {
            String value = Environment.GetEnvironmentVariable(name);
            return String.IsNullOrEmpty(value) ? null : value;
        }

        private static String Dir
        {
            get
            {
                String dir = Setting("BTSTANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "btstandin");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static String PathOf(BluetoothAddress address)
        {
            return Path.Combine(Dir, address.ToString());
        }

        /**
         * This process's radio, its file made on first use; null when there is none.
         */
        public static BluetoothAddress LocalAddress
        {
            get
            {
                String setting = Setting("BTSTANDIN_ADDRESS");
                if (setting == null)
                {
                    return null;
                }
                BluetoothAddress address = BluetoothAddress.Parse(setting);
                if (!File.Exists(PathOf(address)))
                {
                    Dictionary<String, String> radio = new Dictionary<String, String>();
                    radio["name"] = Setting("BTSTANDIN_NAME") ?? Environment.MachineName;
                    radio["class"] = Setting("BTSTANDIN_CLASS") ?? "10C";
                    radio["mode"] = RadioMode.Connectable.ToString();
                    Write(address, radio);
                }
                return address;
            }
        }

        public static BluetoothAddress RequireLocalAddress()
        {
            BluetoothAddress address = LocalAddress;
            if (address == null)
            {
                throw new PlatformNotSupportedException("No Bluetooth radio: BTSTANDIN_ADDRESS is not set.");
            }
            return address;
        }

        /**
         * The values in a radio's file, or null when no such radio is in the air.
         */
        public static Dictionary<String, String> Read(BluetoothAddress address)
        {
            String path = PathOf(address);
            if (!File.Exists(path))
            {
                return null;
            }
            Dictionary<String, String> values = new Dictionary<String, String>();
            foreach (String line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        public static String Get(BluetoothAddress address, String key)
        {
            Dictionary<String, String> values = Read(address);
            String value = null;
            if (values != null)
            {
                values.TryGetValue(key, out value);
            }
            return value;
        }

        /**
         * Sets a value in a radio's file; null removes it.
         */
        public static void Set(BluetoothAddress address, String key, String value)
        {
            Dictionary<String, String> values = Read(address) ?? new Dictionary<String, String>();
            values.Remove(key);
            if (value != null)
            {
                values[key] = value;
            }
            Write(address, values);
        }

        private static void Write(BluetoothAddress address, Dictionary<String, String> values)
        {
            File.WriteAllLines(PathOf(address), values.Select(v => v.Key + "=" + v.Value));
        }

        public static List<BluetoothAddress> Radios()
        {
            ulong value;
            return Directory.GetFiles(Dir).Select(Path.GetFileName)
                .Where(name => name.Length == 12 && ulong.TryParse(name, NumberStyles.HexNumber, null, out value))
                .Select(BluetoothAddress.Parse).ToList();
        }

        public static List<BluetoothAddress> Paired(BluetoothAddress address)
        {
            String paired = Get(address, "paired") ?? "";
            return paired.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(BluetoothAddress.Parse).ToList();
        }

        public static void SetPaired(BluetoothAddress address, List<BluetoothAddress> paired)
        {
            Set(address, "paired", String.Join(",", paired.Distinct()));
        }
    }
}
