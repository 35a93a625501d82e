/*
 * Runs one library command taken from the arguments and prints each result and callback as a
 * console line; when Run matches no command, Main prints the usage text and returns 1. The program
 * registers itself both as the library's log sink and as the listener for discovery, sending and
 * receiving. For discover, send and receive, the main thread then blocks on mDone. A background
 * reader passes console lines to a handler for that command, and either the handler or a status
 * callback sets mDone to end the wait. Run sets mCommand, mReceiveDir and mRefuse before it
 * registers any listener, and the callbacks read them.
 */
using System;
using System.IO;
using System.Threading;
using InTheHand.Net;
using SynergyBTLibrary;

namespace SynergyBTExample
{
    /**
     * Plays the service that calls SynergyBTLibrary: one command a run, printing what the library gives back.
     */
    class Program : ILog, IBluetoothDiscoveryListener, IBluetoothTransReceiveListener
    {
        private const String USAGE = "usage: SynergyBTExample.exe qr|qr2 TEXT FILE.png [WIDTH HEIGHT] | name [NEW] | discoverable on|off"
            + " | discover SECONDS | pair|unpair ADDRESS | send ADDRESS FILE... | receive DIR [refuse]";
        private String mCommand;
        private String mReceiveDir;
        private bool mRefuse;
        /// <summary>
        /// Set once to end the wait of discover, send or receive; it starts unset and is never
        /// reset, since a run serves a single command.
        /// </summary>
        private ManualResetEvent mDone = new ManualResetEvent(false);

        static int Main(String[] args)
        {
            Program program = new Program();
            // Hands this program to the library as its log implementation before Run, so output
            // from the first library call already reaches the four console methods below.
            new Log().SetLogImp(program);
            if (!program.Run(args))
            {
                Console.WriteLine(USAGE);
                return 1;
            }
            return 0;
        }

        private bool Run(String[] args)
        {
            // An empty argument list gives an empty command, which matches no branch, so the usage
            // text is printed.
            mCommand = args.Length > 0 ? args[0] : "";
            BluetoothDiscoverer discoverer = new BluetoothDiscoverer();
            BluetoothFileTransfer transfer = new BluetoothFileTransfer();
            // qr and qr2 take either TEXT FILE (3 arguments) or TEXT FILE WIDTH HEIGHT (5
            // arguments), and the size defaults to 300 by 300. qr calls QREncoder directly and qr2
            // goes through the discoverer.
            if ((mCommand == "qr" || mCommand == "qr2") && (args.Length == 3 || args.Length == 5))
            {
                int width = args.Length == 5 ? int.Parse(args[3]) : 300;
                int height = args.Length == 5 ? int.Parse(args[4]) : 300;
                Console.WriteLine("result " + (mCommand == "qr" ? new QREncoder().Generate(args[1], args[2], width, height)
                    : discoverer.QREncode(args[1], args[2], width, height)));
            }
            else if (mCommand == "name" && args.Length <= 2)
            {
                if (args.Length == 2)
                {
                    // The name is read back after it is set, so the printed name is the one the
                    // discoverer returns, and null prints as (no radio).
                    discoverer.RadioName = args[1];
                }
                Console.WriteLine("name " + (discoverer.RadioName ?? "(no radio)"));
            }
            else if (mCommand == "discoverable" && args.Length == 2 && (args[1] == "on" || args[1] == "off"))
            {
                Console.WriteLine("result " + (args[1] == "on" ? discoverer.EnableDiscoverable() : discoverer.DisableDiscoverable()));
            }
            else if (mCommand == "discover" && args.Length == 2)
            {
                int res = discoverer.StartDiscovery(this, 0, uint.Parse(args[1]));
                Console.WriteLine("result " + res);
                // The wait happens only when the start returns 0; it ends on the first typed line
                // or on OnStatusChange, and the discovery is then stopped.
                if (res == 0)
                {
                    ReadLines(delegate (String line)
                    {
                        // Null marks end of input and is ignored here, so closing the input leaves
                        // the discovery running until a status change.
                        if (line != null)
                        {
                            mDone.Set();
                        }
                    });
                    mDone.WaitOne();
                    discoverer.StopDiscovery();
                }
            }
            else if ((mCommand == "pair" || mCommand == "unpair") && args.Length == 2)
            {
                BluetoothDeviceSummary device = new BluetoothDeviceSummary();
                // Only the address is filled in; the other fields of the summary stay at their
                // defaults.
                device.ulmacAddress = BluetoothAddress.Parse(args[1]).ToUInt64();
                Console.WriteLine("result " + (mCommand == "pair" ? discoverer.Pair(device) : discoverer.UnPair(device)));
            }
            else if (mCommand == "send" && args.Length >= 3)
            {
                BluetoothDeviceSummary device = new BluetoothDeviceSummary();
                device.ulmacAddress = BluetoothAddress.Parse(args[1]).ToUInt64();
                // Every argument after the address is a file, so "send ADDR a b" gives the files a
                // and b.
                String[] files = new String[args.Length - 2];
                Array.Copy(args, 2, files, 0, files.Length);
                int res = transfer.Send(device, files, this);
                Console.WriteLine("result " + res);
                if (res == 0)
                {
                    ReadLines(delegate (String line)
                    {
                        if (line != null)
                        {
                            // A typed line only asks for cancellation; the wait still ends through
                            // NotifyStatus, because mDone is not set here.
                            transfer.CancelSend();
                        }
                    });
                    mDone.WaitOne();
                }
            }
            else if (mCommand == "receive" && (args.Length == 2 || (args.Length == 3 && args[2] == "refuse")))
            {
                mReceiveDir = args[1];
                // A third argument can only be "refuse" here, because the branch condition checks
                // it.
                mRefuse = args.Length == 3;
                int res = transfer.RegisterRecvListener(this);
                Console.WriteLine("result " + res);
                if (res == 0)
                {
                    ReadLines(delegate (String line)
                    {
                        // "c" cancels the transfer in progress and keeps listening; any other
                        // line, or end of input, ends the wait and the listener is unregistered.
                        if (line == "c")
                        {
                            Console.WriteLine("cancel " + transfer.CancelRecv());
                        }
                        else
                        {
                            mDone.Set();
                        }
                    });
                    mDone.WaitOne();
                    Console.WriteLine("unregister " + transfer.UnRegisterRecvListener());
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /**
         * Hands each line typed, then null at the end of the input, to onLine on a background thread.
         */
        private void ReadLines(Action<String> onLine)
        {
            Thread reader = new Thread(delegate ()
            {
                String line;
                do
                {
                    // The final null is also passed to onLine before the loop stops, so each
                    // handler sees end of input once; as a background thread the reader does not
                    // keep the process alive while ReadLine blocks.
                    line = Console.ReadLine();
                    onLine(line);
                }
                while (line != null);
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public void Debug(String format)
        {
            Console.WriteLine("[DEBUG] " + format);
        }

        public void Info(String format)
        {
            Console.WriteLine("[INFO] " + format);
        }

        public void Warn(String format)
        {
            Console.WriteLine("[WARN] " + format);
        }

        public void Error(String format)
        {
            Console.WriteLine("[ERROR] " + format);
        }

        public void OnDeviceFound(BluetoothDeviceSummary deviceSummary)
        {
            Console.WriteLine("found " + deviceSummary.strDevName + " " + deviceSummary.devType + " " + deviceSummary.GetMacAddrString());
        }

        public void OnDeviceDisappeared(BluetoothDeviceSummary deviceSummary)
        {
            Console.WriteLine("lost " + deviceSummary.strDevName + " " + deviceSummary.GetMacAddrString());
        }

        public void OnStatusChange(int status, int reason)
        {
            Console.WriteLine("status " + status + " reason " + reason);
            // Any status change ends the discover wait, whatever the status or reason.
            mDone.Set();
        }

        public void NotifyProgress(uint fileIndex, uint fileCount, uint percent, uint remainTimes, uint speed)
        {
            // fileIndex counts from 0, so the first of three files prints as 1/3.
            Console.WriteLine("progress file " + (fileIndex + 1) + "/" + fileCount + " " + percent + "% " + remainTimes + " s left " + speed + " B/s");
        }

        public void NotifyStatus(int status)
        {
            Console.WriteLine("status " + status);
            // Only send waits on this callback; in receive mode statuses are printed and the wait
            // ends from the console.
            if (mCommand == "send")
            {
                mDone.Set();
            }
        }

        public bool RequestReceive(BluetoothDeviceSummary device, int fileCount, BluetoothTransFileInfo firstFileInfo)
        {
            Console.WriteLine("offer from " + device.strDevName + ": " + fileCount + " files, first " + firstFileInfo.fileName
                + " (" + firstFileInfo.size + " bytes) " + (mRefuse ? "refused" : "accepted"));
            // The answer depends on the refuse argument alone; the offer's contents never change
            // it.
            return !mRefuse;
        }

        public void NotifyFileRecieve(BluetoothDeviceSummary device, int fileIndex, int fileCount, ref BluetoothTransFileInfo fileInfo)
        {
            // Path.GetFileName keeps only the last part of the offered name, so "sub/a.txt" is
            // saved as a.txt in the receive folder.
            fileInfo.saveFilePath = Path.Combine(mReceiveDir, Path.GetFileName(fileInfo.fileName));
            Console.WriteLine("receiving " + fileInfo.fileName + " (" + fileInfo.size + " bytes) into " + fileInfo.saveFilePath);
        }
    }
}
