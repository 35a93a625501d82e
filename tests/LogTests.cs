/*
 * These tests check that Log passes output to the ILog given to SetLogImp. Both the discoverer's
 * entry messages and Trace.TraceError text must arrive through Info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace SynergyBTLibrary.Tests
{
    public class LogTests : ILog
    {
        private List<String> mInfo = new List<String>();

        void ILog.Debug(String format) { }
        void ILog.Info(String format) { mInfo.Add(format); }
        void ILog.Warn(String format) { }
        void ILog.Error(String format) { }

        [Fact]
        public void TraceOutputReachesInfo()
        {
            new Log().SetLogImp(this);
            new BluetoothDiscoverer().StopDiscovery();
            Trace.TraceError("broken radio");
            Assert.Contains("BTDiscoverer StopDiscovery IN", mInfo);
            Assert.Contains(mInfo, line => line.Contains("broken radio"));
        }
    }
}
