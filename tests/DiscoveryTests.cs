using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Xunit;

namespace SynergyBTLibrary.Tests
{
    public class DiscoveryTests : AirTest, IBluetoothDiscoveryListener
    {
        private List<BluetoothDeviceSummary> mFound = new List<BluetoothDeviceSummary>();
        private String mStatus;

        /// <summary>
        /// The lock is needed because callbacks arrive on the stub's discovery thread, not the test
        /// thread.
        /// </summary>
        void IBluetoothDiscoveryListener.OnDeviceFound(BluetoothDeviceSummary deviceSummary) { lock (mFound) { mFound.Add(deviceSummary); } }
        void IBluetoothDiscoveryListener.OnDeviceDisappeared(BluetoothDeviceSummary deviceSummary) { }
        /// <summary>
        /// A null status means no end has been reported; a scan that runs out its time reports
        /// "2,1".
        /// </summary>
        void IBluetoothDiscoveryListener.OnStatusChange(int status, int reason) { mStatus = status + "," + reason; }

        private List<String> Discover()
        {
            mFound.Clear();
            mStatus = null;
            // The last argument is the scan length in seconds, as
            // RestartedDiscoveryKeepsItsOwnTimeout shows.
            Assert.Equal(0, new BluetoothDiscoverer().StartDiscovery(this, 0, 1));
            Wait(() => mStatus != null);
            Assert.Equal("2,1", mStatus);
            return mFound.Select(d => d.strDevName + " " + d.devType + " " + d.GetMacAddrString()).ToList();
        }

        private static BluetoothDeviceSummary Device(String address)
        {
            BluetoothDeviceSummary device = new BluetoothDeviceSummary();
            device.ulmacAddress = BluetoothAddress.Parse(address).ToUInt64();
            return device;
        }

        [Fact]
        public void DiscoveryReportsDiscoverablePhonesAndComputersOnce()
        {
            WriteDevice("AABBCCDDEE01", "name=Phone;class=5A020C;mode=Discoverable");
            WriteDevice("AABBCCDDEE02", "name=Laptop;class=10C;mode=Discoverable");
            // The Tablet class is 0x11C, and 0x11C & 0x1F00 gives the computer major class 0x100.
            // It is still expected as PHONE, so the mapping uses more than the major class.
            WriteDevice("AABBCCDDEE03", "name=Tablet;class=11C;mode=Discoverable");
            // Headset 0x240404 & 0x1F00 gives 0x400, neither Phone nor Computer, so this device is
            // not reported.
            WriteDevice("AABBCCDDEE04", "name=Headset;class=240404;mode=Discoverable");
            // This device is discoverable and its class is a phone, but it has no name, and it is
            // expected to be left out.
            WriteDevice("AABBCCDDEE05", "class=20C;mode=Discoverable");
            // The stub only finds devices in Discoverable mode, so this Connectable device is not
            // seen.
            WriteDevice("AABBCCDDEE06", "name=Hidden;class=20C;mode=Connectable");
            // Sorting on the MAC field keeps the check independent of the order in which the files
            // are discovered.
            Assert.Equal(new String[] { "Phone PHONE AA:BB:CC:DD:EE:01", "Laptop COMPUTER AA:BB:CC:DD:EE:02", "Tablet PHONE AA:BB:CC:DD:EE:03" },
                Discover().OrderBy(d => d.Split(' ').Last()));
        }

        [Fact]
        public void StopDiscoveryStopsReportsAndNoRadioFails()
        {
            BluetoothDiscoverer discoverer = new BluetoothDiscoverer();
            WriteDevice("AABBCCDDEE01", "name=Phone;class=20C;mode=Discoverable");
            // The 60-second scan is still running when StopDiscovery is called.
            Assert.Equal(0, discoverer.StartDiscovery(this, 0, 60));
            Wait(() => mFound.Count == 1);
            discoverer.StopDiscovery();
            WriteDevice("AABBCCDDEE02", "name=Phone2;class=20C;mode=Discoverable");
            // The wait gives a running scan time to report the second device; after the stop,
            // neither a report nor a status may arrive.
            Thread.Sleep(1000);
            Assert.Single(mFound);
            Assert.Null(mStatus);
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", null);
            // 1000 is the result when this machine has no radio.
            Assert.Equal(1000, new BluetoothDiscoverer().StartDiscovery(this, 0, 1));
        }

        [Fact]
        public void RestartedDiscoveryKeepsItsOwnTimeout()
        {
            BluetoothDiscoverer discoverer = new BluetoothDiscoverer();
            Assert.Equal(0, discoverer.StartDiscovery(this, 0, 1));
            // After the restart, only the 3-second timeout counts. At 2 s the first 1-second timer
            // must not have ended the scan.
            Assert.Equal(0, discoverer.StartDiscovery(this, 0, 3));
            Thread.Sleep(2000);
            Assert.Null(mStatus);
            Wait(() => mStatus != null);
            Assert.Equal("2,1", mStatus);
        }

        [Fact]
        public void RadioNameIsKeptInTheRadio()
        {
            new BluetoothDiscoverer().RadioName = "Desk PC";
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", "0000000000B2");
            // The name is kept per address, so radio B2 does not see the name given to A1.
            Assert.NotEqual("Desk PC", new BluetoothDiscoverer().RadioName);
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", LOCAL);
            Assert.Equal("Desk PC", new BluetoothDiscoverer().RadioName);
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", null);
            Assert.Null(new BluetoothDiscoverer().RadioName);
        }

        [Fact]
        public void DiscoverableRadioIsFoundByAnotherRadio()
        {
            new BluetoothDiscoverer().RadioName = "Desk PC";
            Assert.Equal(0, new BluetoothDiscoverer().EnableDiscoverable());
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", "0000000000B2");
            // Seen from B2, A1 is expected as a COMPUTER even though the test never writes a class
            // for it.
            Assert.Equal(new String[] { "Desk PC COMPUTER 00:00:00:00:00:A1" }, Discover());
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", LOCAL);
            Assert.Equal(0, new BluetoothDiscoverer().DisableDiscoverable());
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", "0000000000B2");
            Assert.Empty(Discover());
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", null);
            Assert.Equal(1000, new BluetoothDiscoverer().DisableDiscoverable());
        }

        [Fact]
        public void PairRemembersDeviceUntilUnPair()
        {
            BluetoothDiscoverer discoverer = new BluetoothDiscoverer();
            WriteDevice("AABBCCDDEE01", "name=Phone;class=20C;mode=Connectable");
            // The stub pairs only when a registered handler confirms, so a result of 0 means the
            // discoverer answers that request itself.
            Assert.Equal(0, discoverer.Pair(Device("AABBCCDDEE01")));
            Assert.True(new BluetoothDeviceInfo(BluetoothAddress.Parse("AABBCCDDEE01")).Remembered);
            Assert.Equal(0, discoverer.UnPair(Device("AABBCCDDEE01")));
            Assert.False(new BluetoothDeviceInfo(BluetoothAddress.Parse("AABBCCDDEE01")).Remembered);
            // Unpairing a second time finds nothing to remove, and pairing a device that has no
            // file fails; both give 1000.
            Assert.Equal(1000, discoverer.UnPair(Device("AABBCCDDEE01")));
            Assert.Equal(1000, discoverer.Pair(Device("AABBCCDDEE09")));
        }
    }
}
