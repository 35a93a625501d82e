using System;
using System.Diagnostics;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace SynergyBTLibrary
{
    /**
     * Opens and closes the link to a device's OBEX object push service.
     */
    public class HwObexConnector
    {
        private BluetoothClient mClient;

        /**
         * Returns null when the device or its service can't be reached.
         */
        public HwObexSenderContext connect(BluetoothAddress address)
        {
            try
            {
                mClient = new BluetoothClient();
                mClient.Connect(address, BluetoothService.ObexObjectPush);
                return new HwObexSenderContext(mClient);
            }
            catch (Exception e)
            {
                Trace.WriteLine("HwObexConnector connect " + e.Message);
                disconnect();
                return null;
            }
        }

        public void disconnect()
        {
            if (mClient != null)
            {
                mClient.Close();
                mClient = null;
            }
        }
    }
}
