/*
 * Runs the example as a second process that joins a host on the given port, and talks to it
 * through its standard input and output. Output lines are read in the background and queued. Ask
 * sends a command followed by "state" and collects lines until the client's state answer appears.
 * Until repeats Ask while driving host frames. Dispose asks the process to quit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SignalInterference.Tests
{
    /// <summary>
    /// The example run as a second PC that joins the test's host, in a folder of its own; each
    /// line it is given is followed by "state", whose client answer marks the end of the reply.
    /// </summary>
    public sealed class ClientProcess : IDisposable
    {
        private const string End = "TodayState: (empty: not the host)";
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped again so
            // the caller's host can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public ClientProcess(int port)
        {
            // A new folder for each client, so its working directory is never shared with the
            // tests or with another client.
            string folder = Path.Combine(Path.GetTempPath(), "si-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\" --join " + port)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is lost. A null Data
            // marks the end of the stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output { get; private set; } = "";

        public string Ask(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.WriteLine("state");
            var reply = new StringBuilder();
            while (_lines.TryTake(out string l, 20000) && l != End) reply.AppendLine(l);
            Output += reply;
            return reply.ToString();
        }

        /// <summary>Asks again, while the host runs its frames, until the reply holds <paramref name="expected"/>.</summary>
        public string Until(string line, string expected, Action hostFrame)
        {
            string reply = "";
            // Gives up after 10 seconds and returns the last reply, even if it never held the
            // expected text.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; Thread.Sleep(20))
            {
                hostFrame();
                reply = Ask(line);
                if (reply.Contains(expected)) break;
            }
            return reply;
        }

        public void Dispose()
        {
            try
            {
                // If the process has not exited within 10 seconds it is killed. An
                // InvalidOperationException, which Process throws once the process has exited, is
                // ignored.
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(10000)) _process.Kill();
            }
            catch (InvalidOperationException) { }
        }
    }
}
