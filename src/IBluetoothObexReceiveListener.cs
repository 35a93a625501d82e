using System;
using System.IO;

namespace SynergyBTLibrary
{
    /**
     * For OBEX receive: OnFileReceiveStart returns false to refuse a file, else the stream its body goes into;
     * OnFileReceiveEnd tells whether that file came whole.
     */
    public interface IBluetoothObexReceiveListener
    {
        void NotifyProgress(int fileIndex, int fileCount, int percent, long remainTimes, int speed);
        bool OnFileReceiveStart(String remoteDeviceName, int fileCount, int fileIndex, String fileName, long fileSize, out Stream fileIOStream);
        void OnFileReceiveEnd(bool isSuccess, Stream fileIOStream);
    }
}
