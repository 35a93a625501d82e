/*
 * Builds and parses OBEX packets on the link's stream and tracks per-file progress for the sender
 * and receiver subclasses. A subclass alternates WritePacket and ReadPacket, one request then one
 * response. When ReadPacket reads a connect packet, it also records the peer's maximum packet size
 * in mPeerMaxPacket, which the sender uses to size its chunks. StartFileProgress must run before
 * UpdateFileProgress for each file, because it starts the stopwatch that speed is computed from. A
 * failed read surfaces as an exception, and BrokenCode turns it into a result code, using
 * mCancelled to tell a cancel from a lost link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using InTheHand.Net.Sockets;

namespace SynergyBTLibrary
{
    /**
     * OBEX packets over the stream of a Bluetooth link, shared by the sender and the receiver,
     * and the result codes of a session.
     */
    public abstract class HwObexContext
    {
        public const int EXIT_TYPE_OK = 0;
        public const int EXIT_TYPE_REFUSED = 5;
        public const int EXIT_TYPE_OBEXERROR = 13;
        public const int EXIT_TYPE_OBEXNOTCONNECT = 45;
        public const int EXIT_TYPE_CANCELLED = 1223;

        /// <summary>
        /// OBEX opcodes use the 0x80 bit to mark a final packet, which is why PUT is 0x02 and
        /// PUT_FINAL is 0x82.
        /// </summary>
        protected const byte OPCODE_CONNECT = 0x80;
        protected const byte OPCODE_DISCONNECT = 0x81;
        protected const byte OPCODE_PUT = 0x02;
        protected const byte OPCODE_PUT_FINAL = 0x82;
        protected const byte OPCODE_ABORT = 0xFF;
        protected const byte RESPONSE_CONTINUE = 0x90;
        protected const byte RESPONSE_SUCCESS = 0xA0;
        protected const byte RESPONSE_BAD_REQUEST = 0xC0;
        protected const byte RESPONSE_FORBIDDEN = 0xC3;
        /// <summary>
        /// The top two bits of a header id give its value type, and both packet methods switch on
        /// them: 00 is null-terminated UTF-16 text (NAME), 01 is a byte sequence (BODY,
        /// END_OF_BODY), and 11 is a 4-byte number (COUNT, LENGTH).
        /// </summary>
        protected const byte HEADER_NAME = 0x01;
        protected const byte HEADER_BODY = 0x48;
        protected const byte HEADER_END_OF_BODY = 0x49;
        protected const byte HEADER_COUNT = 0xC0;
        protected const byte HEADER_LENGTH = 0xC3;
        /// <summary>
        /// 16384 bytes, the size this side announces in its connect fields.
        /// </summary>
        protected const int MAX_PACKET = 0x4000;

        protected BluetoothClient mClient;
        /// <summary>
        /// volatile because CancelSend and CancelReceive set it from another thread while a session
        /// loop reads it.
        /// </summary>
        protected volatile bool mCancelled;
        /// <summary>
        /// Starts at MAX_PACKET and is replaced by the peer's value whenever a connect packet is
        /// read.
        /// </summary>
        protected int mPeerMaxPacket = MAX_PACKET;
        private Stream mStream;
        private Stopwatch mFileWatch;
        private int mLastPercent;

        protected HwObexContext(BluetoothClient client)
        {
            mClient = client;
            mStream = client.GetStream();
        }

        /**
         * Writes a packet; headers come as pairs of header id and value
         * (String for text, byte[] for byte sequences, uint for 4-byte values).
         */
        protected void WritePacket(byte opcode, bool connect, params object[] headers)
        {
            MemoryStream packet = new MemoryStream();
            // Bytes 1 and 2 hold the packet length, which is unknown until the headers are
            // written, so they start as 0 and are filled in at the end.
            packet.Write(new byte[] { opcode, 0, 0 }, 0, 3);
            if (connect)
            {
                // Connect fields: version 0x10, flags 0, then MAX_PACKET big-endian as 0x40 0x00.
                packet.Write(new byte[] { 0x10, 0, MAX_PACKET >> 8, MAX_PACKET & 0xFF }, 0, 4);
            }
            for (int i = 0; i < headers.Length; i += 2)
            {
                byte id = (byte)headers[i];
                packet.WriteByte(id);
                if ((id & 0xC0) == 0xC0)
                {
                    WriteNumber(packet, (uint)headers[i + 1], 4);
                    continue;
                }
                // Text gets a terminating null and is encoded as big-endian UTF-16, and the 2-byte
                // length also counts the id and the length itself; NAME "a.txt" is therefore 12
                // bytes of text with a length of 15.
                byte[] value = id < 0x40 ? Encoding.BigEndianUnicode.GetBytes((String)headers[i + 1] + "\0") : (byte[])headers[i + 1];
                WriteNumber(packet, (uint)value.Length + 3, 2);
                packet.Write(value, 0, value.Length);
            }
            byte[] bytes = packet.ToArray();
            // Example: CONNECT with a COUNT header is 3 + 4 + 5 = 12 bytes, so the length bytes
            // are 0 and 12.
            bytes[1] = (byte)(bytes.Length >> 8);
            bytes[2] = (byte)bytes.Length;
            mStream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteNumber(Stream stream, uint value, int size)
        {
            // Writes the most significant byte first, so 300 at size 2 becomes 0x01 0x2C.
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(value >> shift));
            }
        }

        /**
         * Reads a packet into headers (the same types as WritePacket takes) and returns its opcode or response code.
         */
        protected byte ReadPacket(bool connect, Dictionary<byte, object> headers)
        {
            byte[] head = ReadFully(3);
            // The length includes the 3 head bytes, so only the remainder is read; a length of 3
            // gives an empty rest and no headers.
            byte[] rest = ReadFully(((head[1] << 8) | head[2]) - 3);
            int pos = 0;
            if (connect)
            {
                // rest[0] and rest[1] are the version and flags and are skipped; bytes 2 and 3
                // hold the peer's maximum packet size.
                mPeerMaxPacket = (rest[2] << 8) | rest[3];
                pos = 4;
            }
            // The dictionary is reused from packet to packet, so it is cleared first; otherwise a
            // header absent now would keep the previous packet's value.
            headers.Clear();
            while (pos < rest.Length)
            {
                byte id = rest[pos];
                if ((id & 0xC0) == 0xC0)
                {
                    headers[id] = (uint)((rest[pos + 1] << 24) | (rest[pos + 2] << 16) | (rest[pos + 3] << 8) | rest[pos + 4]);
                    pos += 5;
                }
                else if ((id & 0xC0) == 0x80)
                {
                    // One-byte headers (top bits 10) are stored as a byte, not as a uint.
                    headers[id] = rest[pos + 1];
                    pos += 2;
                }
                else
                {
                    int size = (rest[pos + 1] << 8) | rest[pos + 2];
                    byte[] value = new byte[size - 3];
                    Array.Copy(rest, pos + 3, value, 0, value.Length);
                    // Text loses the trailing null that WritePacket adds, so a name comes back
                    // unchanged.
                    headers[id] = id < 0x40 ? (object)Encoding.BigEndianUnicode.GetString(value).TrimEnd('\0') : value;
                    pos += size;
                }
            }
            return head[0];
        }

        private byte[] ReadFully(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                // Stream.Read may return fewer bytes than asked, so the loop repeats; a return of
                // 0 means the link closed and becomes EndOfStreamException for the session's
                // catch.
                n = mStream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("OBEX link closed");
                }
            }
            return buffer;
        }

        protected void StartFileProgress()
        {
            mFileWatch = Stopwatch.StartNew();
            // -1 matches no real percent, so the first update of a file always reports.
            mLastPercent = -1;
        }

        /**
         * Progress of the current file; false when its percent has not changed since the last call.
         */
        protected bool UpdateFileProgress(long done, long total, out int percent, out long remainTimes, out int speed)
        {
            // Example: 5000 of 20000 bytes after 2000 ms gives 25%, 2500 B/s and (20000 − 5000) /
            // 2500 = 6 s left. A total of 0 counts as 100%, and Math.Max(1, …) avoids dividing by
            // zero within the first millisecond.
            percent = total > 0 ? (int)(done * 100 / total) : 100;
            speed = (int)(done * 1000 / Math.Max(1, mFileWatch.ElapsedMilliseconds));
            remainTimes = speed > 0 ? (total - done) / speed : 0;
            bool changed = percent != mLastPercent;
            mLastPercent = percent;
            return changed;
        }

        /**
         * The code of a session that an exception ended.
         */
        protected int BrokenCode(Exception e)
        {
            Trace.WriteLine(GetType().Name + " link ended: " + e.Message);
            // CancelReceive sets mCancelled before it closes the client, so the exception caused
            // by that close is reported as a cancel rather than a lost link.
            return mCancelled ? EXIT_TYPE_CANCELLED : EXIT_TYPE_OBEXNOTCONNECT;
        }
    }
}
