/*
 * Starts the exchange API server as a python3 process for tests, with a fresh temporary folder
 * that holds its config XML, init SQL, SQLite database and uploads folder. The constructor blocks
 * until the process prints its first line of output. Dispose kills the process and removes the
 * folder, ignoring a process that has already exited or a folder that cannot be deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using quaneLin.Tests.Web;

namespace quaneLin.Tests.DataExchange
{
    /// <summary>
    /// Runs the Streetapps API stand-in (stubs/StreetappsApi) on 127.0.0.1 on a free port, with its data in a
    /// temporary folder.
    /// </summary>
    public sealed class StreetappsApiServer : IDisposable
    {
        readonly Process process;
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "streetapps_" + Guid.NewGuid().ToString("N"));
        public string Url { get; }
        public string DbPath => Path.Combine(Folder, "server.db");
        public string Uploads => Path.Combine(Folder, "uploads");

        public StreetappsApiServer(string configXml, string initSql, string auth = "streetappsdb-token")
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "exchange.xml"), configXml);
            File.WriteAllText(Path.Combine(Folder, "init.sql"), initSql);
            // Binding to port 0 lets the operating system pick a free loopback port. The listener
            // is then stopped so that the server process can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;

            string script = Path.Combine(WebApp.Root, "stubs", "StreetappsApi", "streetapps_api.py");
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{script}\" {port} --db \"{DbPath}\" --config \"{Path.Combine(Folder, "exchange.xml")}\" " +
                $"--init \"{Path.Combine(Folder, "init.sql")}\" --uploads \"{Uploads}\" --auth {auth}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // the stand-in prints one line once it listens
            string line = process.StandardOutput.ReadLine();
            // A null line means standard output closed before any line was printed, so the process
            // ended; its error output goes into the exception.
            if (line == null)
                throw new InvalidOperationException("stand-in did not start: " + process.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // is caught here. WaitForExit waits at most 5000 ms.
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
