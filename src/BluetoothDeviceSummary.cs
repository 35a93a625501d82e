using System;
using InTheHand.Net;

namespace SynergyBTLibrary
{
    /**
     * For Bluetooth device information summary, 
     * do not support profile and service now.
     */

    public struct BluetoothDeviceSummary
    {
        public DeviceTppe devType; //DeviceTppe type
        public String strDevName;  //device name
        public ulong ulmacAddress; //device mac address
        public bool IsAuthenticated;

        public String GetMacAddrString()
        {
            BluetoothAddress address=new BluetoothAddress(ulmacAddress);
            return address.ToString("C");
        }
    }
}
