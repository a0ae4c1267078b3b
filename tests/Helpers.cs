/*
 * Helpers for the tests: a free loopback port, a wait that polls until a condition holds, and a
 * fresh temporary folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    static class Helpers
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(20);
            }
            // One last check after the deadline, so a condition that turns true during the final
            // sleep still counts.
            return condition();
        }

        public static string TempFolder()
        {
            // Each call gets its own GUID-named folder under temp/suite-tests.
            string path = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
