/*
 * Serves a temporary folder over HTTP on the loopback address by running python3's http.server as
 * a child process, so tests can write files with Put and have the app fetch them at Host. The
 * constructor creates the folder, picks a port, starts the server and then polls with TCP connects
 * until it accepts. Dispose kills the process tree and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MobileSMARTS.Tests
{
    // A Mobile SMARTS server's files, served as they are by python3 -m http.server on 127.0.0.1 and a free port.
    public sealed class FileServer : IDisposable
    {
        readonly Process _process;

        /// <summary>
        /// A fresh GUID per instance keeps each server's files in a folder of its own.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ms-server-" + Guid.NewGuid().ToString("N"));

        public int Port { get; }

        public string Host => "127.0.0.1:" + Port;

        public FileServer()
        {
            Directory.CreateDirectory(Folder);
            Port = FreePort();
            var info = new ProcessStartInfo("python3", $"-m http.server {Port} --bind 127.0.0.1 --directory {Folder}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            _process = Process.Start(info);
            // Output and error are read asynchronously so the server's request log cannot fill the
            // pipes and block the server.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls up to 100 times at 100 ms, about ten seconds; if the server never accepts, the
            // constructor returns anyway and later requests fail.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", Port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Binding port 0 on loopback makes the OS pick a free port, which is read back and
        /// released; tests also use it as an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Put(string relativePath, string content)
        {
            var path = Path.Combine(Folder, relativePath);
            // Subfolders in relativePath are created first, e.g. "Srv1/AppInstance.xml" creates
            // Srv1.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            try
            {
                // Kill(true) ends the whole process tree; any exception is swallowed so Dispose
                // never throws, and a failed kill skips the folder deletion.
                _process.Kill(true);
                _process.WaitForExit();
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
