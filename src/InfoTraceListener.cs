/*
 * Trace listener that forwards every Write and WriteLine message to the ILog info level;
 * Log.SetLogImp registers it.
 */
using System.Diagnostics;

namespace SynergyBTLibrary
{
    class InfoTraceListener : TraceListener
    {
        ILog mLogImp;
        public InfoTraceListener(ILog logImp)
        {
            mLogImp = logImp;
        }

        public override void Write(string message)
        {
            mLogImp.Info(message);
        }


        public override void WriteLine(string message)
        {
            mLogImp.Info(message);
        }
    }
}
