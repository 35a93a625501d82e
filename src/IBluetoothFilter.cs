using InTheHand.Net;
using InTheHand.Net.Bluetooth;

namespace SynergyBTLibrary
{
    /**
     * For Bluetooth discovery listener
     */
    public interface IBluetoothDiscoveryListener
    {
        void OnDeviceFound(BluetoothDeviceSummary deviceSummary);
        void OnDeviceDisappeared(BluetoothDeviceSummary deviceSummary);
        void OnStatusChange(int status, int reason);
    }

    /**
     * For Bluetooth trans progress listener
     */
    public interface IBluetoothTransProgressListener
    {
        /**
         * NotifyProgress when provide file index, total file count, percentage, and speed notifyProgress.
         * NotifyStatus when file transmission done or error.
         */
        void NotifyProgress(uint fileIndex, uint fileCount, uint percent, uint remainTimes, uint speed);
        void NotifyStatus(int status);
    }

    public interface IBluetoothTransReceiveListener : IBluetoothTransProgressListener
    {
        bool RequestReceive(BluetoothDeviceSummary device, int fileCount, BluetoothTransFileInfo firstFileInfo);
        void NotifyFileRecieve(BluetoothDeviceSummary device, int fileIndex, int fileCount, ref BluetoothTransFileInfo fileInfo);
    }
}
