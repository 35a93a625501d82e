using System;

namespace SynergyBTLibrary
{
    public enum DeviceTppe
    {
        UNKNOWN = -1,
        PHONE = 0,   //phone with other OS
        COMPUTER = 1 //C/S PC with other OS
    }


    /**
     * File information
     */

    public struct BluetoothTransFileInfo
    {
        public uint size;
        public String fileName; //return when request
        public String saveFilePath; // return when notifyfile
    }
}
