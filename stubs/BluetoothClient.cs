/**
 * Stand-in for 32feet.NET 3.x and the Bluetooth radio: a link to a device's object-push service
 * is a TCP connection on this machine to the port in that device's file; the connecting side
 * first tells the listener its own address.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid ObexObjectPush = new Guid("00001105-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        private const int ADDRESS_LINE_LENGTH = 13;
        private TcpClient mTcp;
        private String mRemoteName;

        /**
         * Throws when this machine has no radio.
         */
        public BluetoothClient()
        {
            Air.RequireLocalAddress();
        }

        internal BluetoothClient(TcpClient tcp)
        {
            mTcp = tcp;
            byte[] line = new byte[ADDRESS_LINE_LENGTH];
            for (int read = 0, n; read < line.Length; read += n)
            {
                n = tcp.GetStream().Read(line, read, line.Length - read);
                if (n <= 0)
                {
                    throw new IOException("The link closed before the remote address came.");
                }
            }
            mRemoteName = new BluetoothDeviceInfo(BluetoothAddress.Parse(Encoding.ASCII.GetString(line).Trim())).DeviceName;
        }

        /**
         * Throws a SocketException when there is no such device or it has no listener.
         */
        public void Connect(BluetoothAddress address, Guid service)
        {
            BluetoothAddress local = Air.RequireLocalAddress();
            String port = Air.Get(address, "port");
            if (port == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            mTcp = new TcpClient();
            mTcp.Connect(IPAddress.Loopback, int.Parse(port));
            byte[] line = Encoding.ASCII.GetBytes(local.ToString() + "\n");
            mTcp.GetStream().Write(line, 0, line.Length);
            mRemoteName = new BluetoothDeviceInfo(address).DeviceName;
        }

        public Stream GetStream()
        {
            return mTcp.GetStream();
        }

        public String RemoteMachineName
        {
            get
            {
                return mRemoteName;
            }
        }

        /**
         * Also wakes a read that another thread is blocked in.
         */
        public void Close()
        {
            if (mTcp == null)
            {
                return;
            }
            try
            {
                mTcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed
            }
            mTcp.Close();
        }
    }

    public class BluetoothListener
    {
        private BluetoothAddress mAddress;
        private TcpListener mListener;

        public BluetoothListener(Guid service)
        {
        }

        /**
         * Throws when this machine has no radio; writes the port into its file.
         */
        public void Start()
        {
            mAddress = Air.RequireLocalAddress();
            mListener = new TcpListener(IPAddress.Loopback, 0);
            mListener.Start();
            Air.Set(mAddress, "port", ((IPEndPoint)mListener.LocalEndpoint).Port.ToString());
        }

        public void Stop()
        {
            if (mListener != null)
            {
                Air.Set(mAddress, "port", null);
                mListener.Stop();
            }
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(mListener.AcceptTcpClient());
        }
    }
}
