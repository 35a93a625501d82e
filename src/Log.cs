/*
 * Routes System.Diagnostics trace output to a caller-supplied ILog and logs the application
 * domain's unhandled exceptions.
 */
using System;
using System.IO;
using System.Security;
using System.Runtime.ExceptionServices;

namespace SynergyBTLibrary
{
    public class Log
    {
        private ILog mLogImp;
        public void SetLogImp(ILog logImp)
        {
            if (logImp != null)
            {
                mLogImp = logImp;
                System.Diagnostics.Trace.Listeners.Add(new InfoTraceListener(logImp));
            }
            // The unhandled-exception handler is attached on every call, even with a null logger,
            // and each call with a logger adds another listener, so calling twice duplicates
            // output.
            InitialException();
        }

        private void InitialException()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }


        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            if (mLogImp != null)
            {
                mLogImp.Error("Bluetooth File Transfer UnhandledException!!");
                mLogImp.Error(ex.ToString());
            }
            else
            {
                // Without a logger the exception goes to Trace and is flushed at once.
                System.Diagnostics.Trace.TraceError(ex.ToString());
                System.Diagnostics.Trace.Flush();
            }
        }
    }

}
