/*
 * Environment variables are shared by the whole process, so the assembly attribute turns off
 * parallel tests. A test may switch BTSTANDIN_ADDRESS to act as another machine, or clear it to
 * act as one with no radio. Dispose clears both variables and deletes the folder, together with
 * every device file written into it.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynergyBTLibrary.Tests
{
    /**
     * Gives each test a fresh stand-in air folder and this process's radio at LOCAL.
     */
    public abstract class AirTest : IDisposable
    {
        protected const String LOCAL = "0000000000A1";
        protected readonly String mAir = Path.Combine(Path.GetTempPath(), "btair-" + Guid.NewGuid().ToString("N"));

        protected AirTest()
        {
            Directory.CreateDirectory(mAir);
            Environment.SetEnvironmentVariable("BTSTANDIN_DIR", mAir);
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", LOCAL);
        }

        /**
         * Writes a device nearby, as a README line shows.
         */
        protected void WriteDevice(String address, String lines)
        {
            // Semicolons become line breaks, so "name=Phone;class=20C" becomes a two-line file
            // named after the address.
            File.WriteAllText(Path.Combine(mAir, address), lines.Replace(";", "\n"));
        }

        protected static void Wait(Func<bool> done)
        {
            // This polls up to 200 times at 50 ms, about ten seconds. The final assert makes a
            // timeout fail the test.
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BTSTANDIN_DIR", null);
            Environment.SetEnvironmentVariable("BTSTANDIN_ADDRESS", null);
            Directory.Delete(mAir, true);
        }
    }
}
