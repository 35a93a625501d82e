/*
 * Logging sink with four severity levels; the trace listeners and Log forward text to it.
 */
using System;
using System.Diagnostics;

namespace SynergyBTLibrary
{
    public interface ILog
    {
        void Debug(String format);
        void Info(String format);
        void Warn(String format);
        void Error(String format);
    }
}
