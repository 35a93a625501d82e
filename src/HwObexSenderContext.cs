/*
 * Drives the sending side of an OBEX push session. StartSend connects and announces the file
 * count, sends each file through SendFile, then disconnects. SendFile sends a PUT with the file's
 * name and length, then sends the body in chunks sized to the peer's maximum packet, waiting for
 * each answer before the next chunk. Exceptions from any step, including a file that cannot be
 * opened, are caught in StartSend and turned into a result code by BrokenCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InTheHand.Net.Sockets;

namespace SynergyBTLibrary
{
    /**
     * Sends files by OBEX object push over a connected link.
     */
    public class HwObexSenderContext : HwObexContext
    {
        public HwObexSenderContext(BluetoothClient client) : base(client)
        {
        }

        /**
         * Sends the files one after another; returns EXIT_TYPE_OK when all went through,
         * else EXIT_TYPE_REFUSED, EXIT_TYPE_CANCELLED, EXIT_TYPE_OBEXNOTCONNECT or EXIT_TYPE_OBEXERROR.
         */
        public int StartSend(IHwObexSenderContextListener listener, List<String> files)
        {
            Dictionary<byte, object> headers = new Dictionary<byte, object>();
            try
            {
                WritePacket(OPCODE_CONNECT, true, HEADER_COUNT, (uint)files.Count);
                // This reply's connect fields set mPeerMaxPacket before any chunk buffer is sized.
                if (ReadPacket(true, headers) != RESPONSE_SUCCESS)
                {
                    return EXIT_TYPE_OBEXERROR;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    int res = SendFile(listener, files, i, headers);
                    // The first file that does not return EXIT_TYPE_OK ends the session without a
                    // DISCONNECT.
                    if (res != EXIT_TYPE_OK)
                    {
                        return res;
                    }
                }
                WritePacket(OPCODE_DISCONNECT, false);
                // The answer to DISCONNECT is read but not checked.
                ReadPacket(false, headers);
                return EXIT_TYPE_OK;
            }
            catch (Exception e)
            {
                return BrokenCode(e);
            }
        }

        private int SendFile(IHwObexSenderContextListener listener, List<String> files, int index, Dictionary<byte, object> headers)
        {
            using (FileStream file = File.OpenRead(files[index]))
            {
                WritePacket(OPCODE_PUT, false, HEADER_NAME, Path.GetFileName(files[index]), HEADER_LENGTH, (uint)file.Length);
                byte response = ReadPacket(false, headers);
                StartFileProgress();
                // 6 bytes are kept back for the 3-byte packet head and the 3-byte body header, so
                // with both sides at 16384 each chunk carries up to 16378 bytes.
                byte[] buffer = new byte[Math.Min(MAX_PACKET, mPeerMaxPacket) - 6];
                long sent = 0;
                bool last = false;
                // The receiver must answer the first PUT with CONTINUE; any other answer skips the
                // loop and ends as refused or error.
                while (response == RESPONSE_CONTINUE && !last)
                {
                    // Cancellation is seen only here, between packets; setting the flag does not
                    // interrupt a read that is blocked waiting for an answer.
                    if (mCancelled)
                    {
                        WritePacket(OPCODE_ABORT, false);
                        ReadPacket(false, headers);
                        return EXIT_TYPE_CANCELLED;
                    }
                    int n = file.Read(buffer, 0, buffer.Length);
                    byte[] body = new byte[n];
                    Array.Copy(buffer, body, n);
                    sent += n;
                    // Example: a 40000-byte file goes out as 16378, 16378 and a final 7244 bytes.
                    // An empty file reads 0 at once and goes out as one PUT_FINAL with an empty
                    // END_OF_BODY.
                    last = n == 0 || sent >= file.Length;
                    WritePacket(last ? OPCODE_PUT_FINAL : OPCODE_PUT, false, last ? HEADER_END_OF_BODY : HEADER_BODY, body);
                    response = ReadPacket(false, headers);
                    int percent, speed;
                    long remainTimes;
                    if (UpdateFileProgress(sent, file.Length, out percent, out remainTimes, out speed))
                    {
                        listener.NotifyProgress(index, files.Count, percent, remainTimes, speed);
                    }
                }
                if (last && response == RESPONSE_SUCCESS)
                {
                    return EXIT_TYPE_OK;
                }
                return response == RESPONSE_FORBIDDEN ? EXIT_TYPE_REFUSED : EXIT_TYPE_OBEXERROR;
            }
        }

        /**
         * Makes a send in progress stop with ABORT and return EXIT_TYPE_CANCELLED.
         */
        public void CancelSend()
        {
            mCancelled = true;
        }
    }
}
