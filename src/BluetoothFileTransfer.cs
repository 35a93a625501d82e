/*
 * Sends files to a remote device and receives files from any device over OBEX. Send connects
 * through HwObexConnector, keeps the sender context in mSenderContext and gives the file list to a
 * new thread that runs the blocking StartSend, disconnects and reports the result. CancelSend and
 * Disconnect clear that context, so the next Send reconnects. RegisterRecvListener starts an
 * ObexListener and a single thread that accepts sessions one after another, asking the receive
 * listener whether to accept and where to save each file. UnRegisterRecvListener stops the
 * listener, which ends that loop, and the two private adapter classes translate OBEX callbacks
 * into the public listener interfaces.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;


namespace SynergyBTLibrary
{
    /**
     * This class implements Bluetooth file transfer using win api.
     */
    public class BluetoothFileTransfer
    {
        private const String TAG = "BluetoothFileTransfer";
        /**
         * Try register for MAX_REG_TRY_TIME times.
         */
        private const int MAX_REG_TRY_TIME = 10;

        /// <summary>
        /// Result codes returned to callers and passed to NotifyStatus; 0 is success.
        /// </summary>
        private const int EXIT_TYPE_OK = 0;
        private const int EXIT_TYPE_NOFILES = 3;
        private const int EXIT_TYPE_OBEXNOTSUPP = 8;
        private const int EXIT_TYPE_OBEXNOTCONNECT = 45;
        private const int EXIT_TYPE_OSFAILID = 1000;

        /// <summary>
        /// Replaced on each Connect and cleared by Disconnect.
        /// </summary>
        private HwObexConnector mConnector;
        /// <summary>
        /// Non-null while a connection is open; Send reuses it instead of reconnecting.
        /// </summary>
        private HwObexSenderContext mSenderContext;
        private Thread mSendThread;
        private IBluetoothTransProgressListener mSendListener;

        private ObexListener mObexListener;
        /// <summary>
        /// Context of the current or most recent incoming session, read by CancelRecv without
        /// taking the lock.
        /// </summary>
        private HwObexReceiverContext mReceiverContext;
        private IBluetoothTransReceiveListener mReceiveListener;
        private Thread mReceiveThread;

        private class HwObexSenderContextListenerImp : IHwObexSenderContextListener
        {
            private IBluetoothTransProgressListener mmListener;
            public HwObexSenderContextListenerImp(IBluetoothTransProgressListener listener)
            {
                mmListener = listener;
            }
            void IHwObexSenderContextListener.NotifyProgress(int fileIndex, int fileCount, int percent, long remainTimes, int speed)
            {
                // Plain casts to uint: a negative value wraps, so -1 becomes 4294967295, and
                // remainTimes keeps only its low 32 bits.
                mmListener.NotifyProgress((uint)fileIndex, (uint)fileCount, (uint)percent, (uint)remainTimes, (uint)speed);
            }
        }

        private class BluetoothObexReceiveListenerImp : IBluetoothObexReceiveListener
        {
            private IBluetoothTransReceiveListener mmListener;
            public BluetoothObexReceiveListenerImp(IBluetoothTransReceiveListener listener)
            {
                mmListener = listener;
            }
            void IBluetoothObexReceiveListener.NotifyProgress(int fileIndex, int fileCount, int percent, long remainTimes, int speed)
            {
                mmListener.NotifyProgress((uint)fileIndex, (uint)fileCount, (uint)percent, (uint)remainTimes, (uint)speed);
            }

            /// <summary>
            /// Called for each incoming file. Only the first file (index 0) triggers
            /// RequestReceive, so accepting it accepts the whole batch, and rejecting returns false
            /// with no stream. For every accepted file the listener fills saveFilePath through the
            /// ref argument, and a new file is created there, replacing any existing one.
            /// </summary>
            bool IBluetoothObexReceiveListener.OnFileReceiveStart(String remoteDeviceName, int fileCount, int fileIndex, String fileName, long fileSize, out Stream fileIOStream)
            {
                BluetoothDeviceSummary device = new BluetoothDeviceSummary();
                // Only the name is known; the address stays 0 and devType keeps its default 0,
                // which is PHONE.
                device.strDevName = remoteDeviceName;
                BluetoothTransFileInfo transFileInfo = new BluetoothTransFileInfo();
                transFileInfo.fileName = fileName;
                // Sizes of 4 GiB or more wrap when cast to uint.
                transFileInfo.size = (uint)fileSize;
                if (fileIndex == 0)
                {
                    if (!mmListener.RequestReceive(device, fileCount, transFileInfo))
                    {
                        fileIOStream = null;
                        return false;
                    }
                }
                mmListener.NotifyFileRecieve(device, fileIndex, fileCount, ref transFileInfo);
                fileIOStream = new FileStream(transFileInfo.saveFilePath, FileMode.Create);
                return true;
            }

            void IBluetoothObexReceiveListener.OnFileReceiveEnd(bool isSuccess, Stream fileIOStream)
            {
                // The path is read before closing; the cast works because OnFileReceiveStart
                // always creates a FileStream.
                String filePath = ((FileStream)fileIOStream).Name;
                fileIOStream.Close();
                if (!isSuccess)
                {
                    // A failed transfer leaves no partial file behind.
                    File.Delete(filePath);
                }
            }

        }

        /**
         * Used for building bluetooth connect to other bluetooth device
         */
        public HwObexSenderContext Connect(BluetoothAddress address)
        {
            lock (this)
            {
                mConnector = new HwObexConnector();
                // The returned context may be null, which Send reports as OBEX not supported.
                return mConnector.connect(address);
            }
        }

        /**
         * Used for disconnect Connected bluetooth device
         */
        public void Disconnect()
        {
            lock (this)
            {
                // Repeated calls only clear the fields again, since the connector is checked for
                // null.
                if (mConnector != null)
                {
                    mConnector.disconnect();
                }
                mSenderContext = null;
                mConnector = null;
            }
        }

        /**
         *  Send file methods, only AsyncHandler is supported.
         *  The Synergy service should call CancelSend to terminal the sending thread.
         */

        public int Send(BluetoothDeviceSummary deviceSummary, String[] files, IBluetoothTransProgressListener pListener)
        {
            lock (this)
            {
                Trace.WriteLine("BluetoothFileTransfer Send IN");
                int exitType = EXIT_TYPE_OK;
                try
                {
                    // A missing or empty file list returns 3 before any connection is attempted.
                    if (files == null || files.Length == 0)
                    {
                        exitType = EXIT_TYPE_NOFILES;
                        return exitType;
                    }


                    if (mSenderContext == null)
                    {
                        BluetoothAddress btAddr = new BluetoothAddress(deviceSummary.ulmacAddress);
                        // For a device this computer already knows, incoming-request notification
                        // is switched off and an auto-confirming authentication handler installed
                        // only while connecting. The finally block restores both even when Connect
                        // throws.
                        bool btRemembered = new BluetoothDeviceInfo(btAddr).Remembered;
                        try
                        {
                            if (btRemembered)
                            {
                                mBluetoothRegedit.DisableBluetoothNotify();
                                mBluetoothRegedit.AllowPairPin(btAddr);
                            }

                            mSenderContext = Connect(btAddr);
                        }
                        finally
                        {
                            if (btRemembered)
                            {
                                mBluetoothRegedit.EnableBluetoothNotify();
                                mBluetoothRegedit.DisposePairPin();
                            }
                        }
                    }

                    // Connect gave no context, so the result is 8 and no thread is started.
                    if (mSenderContext == null)
                    {
                        exitType = EXIT_TYPE_OBEXNOTSUPP;
                        return exitType;
                    }

                    mSendListener = pListener;
                    // The send runs on its own thread, so Send returns 0 at once; the final result
                    // arrives through the listener's NotifyStatus.
                    mSendThread = new Thread(new ParameterizedThreadStart(sendFile));
                    mSendThread.Start(files);
                }
                finally
                {
                    Trace.WriteLine("BluetoothFileTransfer Send OUT with output = " + exitType);
                }
                return EXIT_TYPE_OK;
            }
        }


        /**
         *  A new thread function to manage HwObexSenderContext.StartSend
         */
        private void sendFile(Object files)
        {
            Trace.WriteLine("BluetoothFileTransfer sendFile thread IN");
            // Copied to a local because CancelSend or Disconnect on another thread can null the
            // field while the send runs.
            HwObexSenderContext senderContext = mSenderContext;
            int res = EXIT_TYPE_OK;
            if (senderContext == null)
            {
                res = EXIT_TYPE_OBEXNOTCONNECT;
            }
            else
            {
                /*
                 * Call StartSend as an synchronized method, because time needed may be uncertain,
                 * such as for receiver not accept connect etc.
                 */
                HwObexSenderContextListenerImp listenerImp = new HwObexSenderContextListenerImp(mSendListener);
                // Blocks this thread until the whole list is sent, cancelled or failed.
                res = senderContext.StartSend(listenerImp,  new List<String>((String[])files));
                /*
                 * To be safe, Call Disconnect here, or it should be other esle where.
                 */
                Disconnect();
            }
            // Runs on the send thread, including the 45 case when the context was cleared before
            // the thread started.
            mSendListener.NotifyStatus(res);
            Trace.WriteLine("BluetoothFileTransfer sendFile thread OUT output = " + res);
        }

        public void CancelSend()
        {
            lock (this)
            {
                Trace.WriteLine("BluetoothFileTransfer CancelSend IN");
                if (mSenderContext != null)
                {
                    // Cancels the running StartSend, then Disconnect clears the context; sendFile
                    // also calls Disconnect afterwards and finds nothing left to close.
                    mSenderContext.CancelSend();
                }

                Disconnect();
                Trace.WriteLine("BluetoothFileTransfer CancelSend OUT");
            }
        }

        /// <summary>
        /// Separate from the discoverer's instance and used only around Connect in Send.
        /// </summary>
        private BluetoothRegedit mBluetoothRegedit = new BluetoothRegedit();

        /**
         * Though OBEX is supported in the bluetooth stack, the Obex receiver still shows "not responding"
         * Have to reconnect the devices...
         */
        public int RegisterRecvListener(IBluetoothTransReceiveListener pListener)
        {
            lock (this)
            {
                Trace.WriteLine("BluetoothFileTransfer RegisterRecvListener IN");
                mReceiveListener = pListener;
                int res = EXIT_TYPE_OK;
                int max_cnt = MAX_REG_TRY_TIME;
                // Up to 10 attempts, 500 ms apart after each failure. An existing listener is
                // reused and only started if it isn't already listening. The traced attempt number
                // is 1 when the first try succeeds (10 minus the remaining 9).
                while (max_cnt-- > 0)
                {
                    try
                    {
                        if (mObexListener == null)
                        {
                            mObexListener = new ObexListener(ObexTransport.Bluetooth);
                        }
                        if (!mObexListener.IsListening)
                        {
                            mObexListener.Start();
                        }
                        Trace.WriteLine("BluetoothFileTransfer RegisterRecvListener OK at time = " + (MAX_REG_TRY_TIME - max_cnt));
                        res = EXIT_TYPE_OK;
                        break;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("BluetoothFileTransfer RegisterRecvListener " + e.Message);
                        res = EXIT_TYPE_OSFAILID;
                        Thread.Sleep(500);
                    }
                }
                if (res != EXIT_TYPE_OK)
                {
                    Trace.WriteLine("BluetoothFileTransfer RegisterRecvListener OUT with output = " + res);
                    return res;
                }
                // Only one receive thread is started. Registering again while it runs just swaps
                // the listener used by later sessions.
                if (mReceiveThread == null)
                {
                    mReceiveThread = new Thread(new ThreadStart(receiveFile));
                    mReceiveThread.Start();
                }
                Trace.WriteLine("BluetoothFileTransfer RegisterRecvListener OUT with output = " + res);
                return res;
            }
        }

        public int UnRegisterRecvListener()
        {
            lock (this)
            {
                Trace.WriteLine("BluetoothFileTransfer UnRegisterRecvListener IN");
                int res = EXIT_TYPE_OK;
                try
                {
                    if (mObexListener == null)
                    {
                        mObexListener = new ObexListener(ObexTransport.Bluetooth);
                    }
                    if (mObexListener.IsListening)
                    {
                        mObexListener.Stop();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("BluetoothFileTransfer UnRegisterRecvListener " + e.Message);
                }
                // Clearing the field ends the receive loop, which checks mObexListener before each
                // session.
                mObexListener = null;
                try
                {
                    if (mReceiveThread != null && mReceiveThread.IsAlive)
                    {
                        // Waits at most one second. If the thread is still busy the method still
                        // returns 0 and drops the reference, so a later RegisterRecvListener
                        // starts a new thread.
                        mReceiveThread.Join(1000);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("BluetoothFileTransfer UnRegisterRecvListener mReceiveThread.Join " + e.Message);
                    res = EXIT_TYPE_OSFAILID;
                }
                mReceiveThread = null;
                Trace.WriteLine("BluetoothFileTransfer UnRegisterRecvListener OUT with output = " + res);
                return res;
            }
        }

        /// <summary>
        /// Takes no lock and reads a snapshot of the current context, so cancelling works while a
        /// session occupies the receive thread.
        /// </summary>
        public int  CancelRecv()
        {
                HwObexReceiverContext receiverContext = mReceiverContext;
                if (receiverContext != null)
                {
                    receiverContext.CancelReceive();
                }
                return EXIT_TYPE_OK;
        }

        private void receiveFile()
        {
            Trace.WriteLine("BluetoothFileTransfer receiveFile Thread IN");
            ObexListener obexListener;
            // Reads the field into a local on each pass, so nulling or stopping the listener ends
            // the loop after the current session.
            while ((obexListener = mObexListener) != null && obexListener.IsListening)
            {
                HwObexReceiverContext receiverContext = null;
                try
                {
                    // An exception or a null context ends the thread.
                    receiverContext = obexListener.GetHwContext();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("BluetoothFileTransfer receiveFile " + e.Message);
                    break;
                }
                if (receiverContext == null)
                {
                    break;
                }

                mReceiverContext = receiverContext;
                Trace.WriteLine("BluetoothFileTransfer StartReceive begin");
                // Blocks until the session ends; a new adapter per session picks up the current
                // receive listener.
                int ret = mReceiverContext.StartReceive(new BluetoothObexReceiveListenerImp(mReceiveListener));
                Trace.WriteLine("BluetoothFileTransfer StartReceive end with output = " + ret);
                // Each session's result is reported, then the loop waits for the next one.
                mReceiveListener.NotifyStatus(ret);
            }

            Trace.WriteLine("BluetoothFileTransfer receiveFile Thread OUT");
        }


    }
}
