using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QUABEREL.Tests
{
    /// <summary>The printers of stubs/printers and a QUABEREL server stand-in, started once for the tests that need them.</summary>
    public class Printers : IDisposable
    {
        public readonly string ServerFolder = Path.Combine(Path.GetTempPath(), "quaberel-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Server;
        private readonly Process server;

        public Printers()
        {
            // The printers are started once, before any test of the collection runs.
            Process.Start("bash", Path.Combine(Run.Stubs, "printers", "printers.sh") + " start").WaitForExit();
            // Port 0 lets the system pick a free port, which is released so the server can bind
            // it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(ServerFolder);
            server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Run.Built, "QuaberelServer.exe") + " " + port + " " + ServerFolder) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first output line waits until the server is ready.
            server.StandardOutput.ReadLine();
            Server = "127.0.0.1:" + port;
        }

        /// <summary>
        /// A missing file reads as no lines.
        /// </summary>
        public string[] Lines(string file) => File.Exists(Path.Combine(ServerFolder, file)) ? File.ReadAllLines(Path.Combine(ServerFolder, file)) : new string[0];

        /// <summary>The decrypted text of the newest file the server kept for the agent and task.</summary>
        public string Upload(string agentId, string task)
        {
            // Takes the last matching line and skips lines containing "leftover". The third
            // space-separated field is the stored file name.
            string line = Lines("uploads.txt").LastOrDefault(l => l.StartsWith(agentId + " " + task + " ") && !l.Contains("leftover"));
            if (line == null)
                return null;
            using (StreamReader reader = QUABERELFunctions.DecryptFile(Path.Combine(ServerFolder, "uploads", line.Split(' ')[2]), "<file-encryption-key>"))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            // The server is ended only when the fixture is disposed, after every test of the
            // collection.
            server.Kill();
        }
    }

    /// <summary>
    /// Shares one Printers instance among the tests marked [Collection("Printers")].
    /// </summary>
    [CollectionDefinition("Printers")]
    public class PrintersCollection : ICollectionFixture<Printers>
    {
    }
}
