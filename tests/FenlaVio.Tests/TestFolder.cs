/*
 * Base class that gives each test a fresh temporary folder with a unique name, a helper to write
 * files into it, and a free-port probe. xUnit calls Dispose after each test, which deletes the
 * folder and everything in it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FenlaVio.Tests
{
    /// <summary>A temporary folder for one test, removed afterwards.</summary>
    public class TestFolder : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenlavio-" + Guid.NewGuid().ToString("N"))).FullName;

        protected string WriteFile(string name, string text)
        {
            var path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port, which is read back and
        /// released for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public virtual void Dispose() => Directory.Delete(Dir, true);
    }
}
