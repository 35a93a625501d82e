/*
 * Runs the receiving side of an OBEX push session on one accepted link. It answers CONNECT, then
 * writes PUT bodies into streams the listener opens per file. DISCONNECT, ABORT, a refusal or an
 * unexpected packet ends the session. file is null between files, so the first PUT of each file
 * supplies its name and length and asks the listener for a stream; PUT_FINAL ends that file.
 * CancelReceive can close the link early from another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InTheHand.Net.Sockets;

namespace SynergyBTLibrary
{
    /**
     * Serves one OBEX object push sender's session.
     */
    public class HwObexReceiverContext : HwObexContext
    {
        public HwObexReceiverContext(BluetoothClient client) : base(client)
        {
        }

        /**
         * Returns EXIT_TYPE_OK when the sender ended the session well, else EXIT_TYPE_REFUSED,
         * EXIT_TYPE_CANCELLED, EXIT_TYPE_OBEXNOTCONNECT or EXIT_TYPE_OBEXERROR.
         */
        public int StartReceive(IBluetoothObexReceiveListener listener)
        {
            Dictionary<byte, object> headers = new Dictionary<byte, object>();
            Stream file = null;
            int fileCount = 0;
            int fileIndex = 0;
            long length = 0;
            long received = 0;
            int res = EXIT_TYPE_OBEXERROR;
            try
            {
                // The session is expected to open with CONNECT. Its COUNT header gives fileCount,
                // or 0 when absent, and the reply carries this side's connect fields.
                byte opcode = ReadPacket(true, headers);
                if (opcode == OPCODE_CONNECT)
                {
                    fileCount = headers.ContainsKey(HEADER_COUNT) ? (int)(uint)headers[HEADER_COUNT] : 0;
                    WritePacket(RESPONSE_SUCCESS, true);
                    opcode = ReadPacket(false, headers);
                }
                while (opcode == OPCODE_PUT || opcode == OPCODE_PUT_FINAL)
                {
                    if (file == null)
                    {
                        // LENGTH is optional; without it, length is 0 and progress reads 100%.
                        length = headers.ContainsKey(HEADER_LENGTH) ? (uint)headers[HEADER_LENGTH] : 0;
                        received = 0;
                        StartFileProgress();
                        object name;
                        headers.TryGetValue(HEADER_NAME, out name);
                        if (!listener.OnFileReceiveStart(mClient.RemoteMachineName, fileCount, fileIndex, (String)name, length, out file))
                        {
                            WritePacket(RESPONSE_FORBIDDEN, false);
                            res = EXIT_TYPE_REFUSED;
                            break;
                        }
                    }
                    // A packet may carry BODY, END_OF_BODY or both, and they are written in that
                    // order.
                    foreach (byte id in new byte[] { HEADER_BODY, HEADER_END_OF_BODY })
                    {
                        object body;
                        if (headers.TryGetValue(id, out body))
                        {
                            file.Write((byte[])body, 0, ((byte[])body).Length);
                            received += ((byte[])body).Length;
                        }
                    }
                    int percent, speed;
                    long remainTimes;
                    if (UpdateFileProgress(received, length, out percent, out remainTimes, out speed))
                    {
                        listener.NotifyProgress(fileIndex, fileCount, percent, remainTimes, speed);
                    }
                    if (opcode == OPCODE_PUT_FINAL)
                    {
                        listener.OnFileReceiveEnd(true, file);
                        file = null;
                        fileIndex++;
                    }
                    // CONTINUE asks for the next packet; SUCCESS acknowledges a finished file.
                    WritePacket(opcode == OPCODE_PUT_FINAL ? RESPONSE_SUCCESS : RESPONSE_CONTINUE, false);
                    opcode = ReadPacket(false, headers);
                }
                if (opcode == OPCODE_DISCONNECT || opcode == OPCODE_ABORT)
                {
                    WritePacket(RESPONSE_SUCCESS, false);
                    // A DISCONNECT while a file is still open means that file never got its
                    // PUT_FINAL, so the session counts as an error.
                    res = opcode == OPCODE_ABORT ? EXIT_TYPE_CANCELLED : file == null ? EXIT_TYPE_OK : EXIT_TYPE_OBEXERROR;
                }
                else if (res != EXIT_TYPE_REFUSED)
                {
                    WritePacket(RESPONSE_BAD_REQUEST, false);
                }
            }
            catch (Exception e)
            {
                res = BrokenCode(e);
            }
            // A file still open after an exception or a disconnect is handed back with false, so
            // the listener can close or discard it.
            if (file != null)
            {
                listener.OnFileReceiveEnd(false, file);
            }
            mClient.Close();
            return res;
        }

        /**
         * Stops a session in progress: it ends with EXIT_TYPE_CANCELLED.
         */
        public void CancelReceive()
        {
            mCancelled = true;
            mClient.Close();
        }
    }
}
