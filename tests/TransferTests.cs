/*
 * The radio sends two random files to itself: mReceiver listens and reports to mReceiverSide,
 * while each sender reports to mSenderSide. Each test waits for both sides' statuses before it
 * checks them. The expected codes are 0 for success, 5 when the offer is refused, 1223 on the side
 * that cancelled, 3 for an empty file list, 8 with no listener or an unknown device, and 1000 with
 * no radio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using InTheHand.Net;
using Xunit;

namespace SynergyBTLibrary.Tests
{
    public class TransferTests : AirTest
    {
        /**
         * Records one side of a transfer; a gate, when set, holds the first progress call until it opens.
         */
        private class Side : IBluetoothTransReceiveListener
        {
            public List<String> Progress = new List<String>();
            /// <summary>
            /// The stub raises the same devices through both Progress and Complete, and
            /// authenticated, unknown, discoverableOnly and state are ignored here, whereas
            /// 32feet.NET uses the flags to choose the devices.
            /// </summary>
            public int? Status;
            public bool Accept = true;
            public String SaveDir;
            public ManualResetEvent Gate;
            /// <summary>
            /// This is set on every progress call, so a test can wait until bytes are flowing
            /// before it cancels.
            /// </summary>
            public ManualResetEvent InProgress = new ManualResetEvent(false);

            public void NotifyProgress(uint fileIndex, uint fileCount, uint percent, uint remainTimes, uint speed)
            {
                Progress.Add(fileIndex + "/" + fileCount + " " + percent);
                InProgress.Set();
                if (Gate != null)
                {
                    // This blocks the transfer thread inside the callback, which holds the
                    // transfer mid-file while the test cancels.
                    Gate.WaitOne();
                }
            }

            public void NotifyStatus(int status) { Status = status; }

            public bool RequestReceive(BluetoothDeviceSummary device, int fileCount, BluetoothTransFileInfo firstFileInfo)
            {
                // Only the exact offer is accepted: the sender named "Desk PC" (its own radio
                // name), two files, the first of 300000 bytes. Anything else is refused, and both
                // sides then report 5.
                return Accept && device.strDevName == "Desk PC" && fileCount == 2 && firstFileInfo.size == 300000;
            }

            public void NotifyFileRecieve(BluetoothDeviceSummary device, int fileIndex, int fileCount, ref BluetoothTransFileInfo fileInfo)
            {
                // The ref parameter hands the chosen save path back to the receiver.
                fileInfo.saveFilePath = Path.Combine(SaveDir, fileInfo.fileName);
            }
        }

        private BluetoothFileTransfer mReceiver = new BluetoothFileTransfer();
        private Side mReceiverSide = new Side();
        private Side mSenderSide = new Side();
        private String[] mFiles;

        public TransferTests()
        {
            new BluetoothDiscoverer().RadioName = "Desk PC";
            mReceiverSide.SaveDir = Directory.CreateDirectory(Path.Combine(mAir, "in")).FullName;
            // The fixed seed gives the same contents on every run. The files are 300000 and 300001
            // bytes long.
            Random random = new Random(7);
            mFiles = new String[2];
            for (int i = 0; i < 2; i++)
            {
                byte[] data = new byte[300000 + i];
                random.NextBytes(data);
                mFiles[i] = Path.Combine(mAir, "file" + i + ".bin");
                File.WriteAllBytes(mFiles[i], data);
            }
        }

        private static BluetoothDeviceSummary Device(String address)
        {
            BluetoothDeviceSummary device = new BluetoothDeviceSummary();
            device.ulmacAddress = BluetoothAddress.Parse(address).ToUInt64();
            return device;
        }

        private void SendAndWait(BluetoothFileTransfer sender)
        {
            Assert.Equal(0, mReceiver.RegisterRecvListener(mReceiverSide));
            Assert.Equal(0, sender.Send(Device(LOCAL), mFiles, mSenderSide));
            Wait(() => mSenderSide.Status != null && mReceiverSide.Status != null);
        }

        [Fact]
        public void SendDeliversFilesWhole()
        {
            BluetoothFileTransfer sender = new BluetoothFileTransfer();
            // This pairs the radio with itself; the other tests send without pairing.
            Assert.Equal(0, new BluetoothDiscoverer().Pair(Device(LOCAL)));
            SendAndWait(sender);
            Assert.Equal(0, mSenderSide.Status);
            Assert.Equal(0, mReceiverSide.Status);
            foreach (String file in mFiles)
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mReceiverSide.SaveDir, Path.GetFileName(file))));
            }
            // With two files the last progress is index 1 at 100 percent, so file indexes count
            // from 0.
            Assert.Equal("1/2 100", mSenderSide.Progress[mSenderSide.Progress.Count - 1]);
            Assert.Equal("1/2 100", mReceiverSide.Progress[mReceiverSide.Progress.Count - 1]);
            // An empty file list is rejected with 3.
            Assert.Equal(3, sender.Send(Device(LOCAL), new String[0], mSenderSide));
            Assert.Equal(0, mReceiver.UnRegisterRecvListener());
            // Without a registered listener, or with a device that has no file, the send fails
            // with 8.
            Assert.Equal(8, sender.Send(Device(LOCAL), mFiles, mSenderSide));
            Assert.Equal(8, sender.Send(Device("AABBCCDDEE09"), mFiles, mSenderSide));
        }

        [Fact]
        public void CancelSendEndsTheSend()
        {
            BluetoothFileTransfer sender = new BluetoothFileTransfer();
            mSenderSide.Gate = new ManualResetEvent(false);
            Assert.Equal(0, mReceiver.RegisterRecvListener(mReceiverSide));
            Assert.Equal(0, sender.Send(Device(LOCAL), mFiles, mSenderSide));
            // The order matters: wait for the first progress call, cancel while the gate holds the
            // thread, then release it so the thread sees the cancel.
            mSenderSide.InProgress.WaitOne();
            sender.CancelSend();
            mSenderSide.Gate.Set();
            Wait(() => mSenderSide.Status != null && mReceiverSide.Status != null);
            Assert.Equal(1223, mSenderSide.Status);
            // Nothing is kept, not even the file that was partly received.
            Assert.Empty(Directory.GetFiles(mReceiverSide.SaveDir));
            Assert.Equal(0, mReceiver.UnRegisterRecvListener());
        }

        [Fact]
        public void RefusedOfferReachesTheSender()
        {
            mReceiverSide.Accept = false;
            SendAndWait(new BluetoothFileTransfer());
            Assert.Equal(5, mSenderSide.Status);
            Assert.Equal(5, mReceiverSide.Status);
            Assert.Empty(Directory.GetFiles(mReceiverSide.SaveDir));
            Assert.Equal(0, mReceiver.UnRegisterRecvListener());
        }

        [Fact]
        public void CancelRecvLeavesNoPartialFile()
        {
            mReceiverSide.Gate = new ManualResetEvent(false);
            Assert.Equal(0, mReceiver.RegisterRecvListener(mReceiverSide));
            Assert.Equal(0, new BluetoothFileTransfer().Send(Device(LOCAL), mFiles, mSenderSide));
            mReceiverSide.InProgress.WaitOne();
            // The receiver accepts the cancel with 0 and reports 1223 itself; the sender only
            // needs a nonzero status.
            Assert.Equal(0, mReceiver.CancelRecv());
            mReceiverSide.Gate.Set();
            Wait(() => mSenderSide.Status != null && mReceiverSide.Status != null);
            Assert.Equal(1223, mReceiverSide.Status);
            Assert.NotEqual(0, mSenderSide.Status);
            Assert.Empty(Directory.GetFiles(mReceiverSide.SaveDir));
            Assert.Equal(0, mReceiver.UnRegisterRecvListener());
        }

        [Fact]
        public void RegisterRecvListenerWithoutRadioFails()
        {
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", null);
            // With BTSTANDIN_ADDRESS cleared there is no radio, so the listener cannot start.
            Assert.Equal(1000, mReceiver.RegisterRecvListener(mReceiverSide));
        }
    }
}
