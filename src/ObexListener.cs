/*
 * Listens on the object push service and wraps each accepted link in a receiver context. Start
 * must come before GetHwContext, and each call to GetHwContext yields one sender.
 */
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace SynergyBTLibrary
{
    /**
     * Listens for OBEX object push senders.
     */
    public class ObexListener
    {
        private BluetoothListener mListener;
        private volatile bool mIsListening;

        public ObexListener(ObexTransport transport)
        {
            mListener = new BluetoothListener(BluetoothService.ObexObjectPush);
        }

        public bool IsListening
        {
            get
            {
                return mIsListening;
            }
        }

        public void Start()
        {
            mListener.Start();
            mIsListening = true;
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so a thread whose accept then throws
            // reads IsListening as false and can tell a stop from a failure.
            mIsListening = false;
            mListener.Stop();
        }

        /**
         * Blocks until a sender connects; throws once the listener is stopped.
         */
        public HwObexReceiverContext GetHwContext()
        {
            return new HwObexReceiverContext(mListener.AcceptBluetoothClient());
        }
    }
}
