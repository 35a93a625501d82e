/*
 * A trace listener that forwards every Write and WriteLine message to the debug level of the
 * supplied ILog.
 */
using System.Diagnostics;

namespace SynergyBTLibrary
{
    class DebugTraceListener : TraceListener
    {
        ILog mLogImp;
        public DebugTraceListener(ILog logImp)
        {
            mLogImp = logImp;
        }

        public override void Write(string message)
        {
            mLogImp.Debug(message);
        }


        public override void WriteLine(string message)
        {
            mLogImp.Debug(message);
        }
    }
}
