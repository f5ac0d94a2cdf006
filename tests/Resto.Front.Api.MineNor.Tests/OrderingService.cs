/*
 * Runs the OrderingService build from the repository's stubs folder as a child dotnet process,
 * listening at the host and port of Settings.Default.client, and gathers every line it prints.
 * Tests call Mark, then Type a line into its standard input, then WaitFor a matching line printed
 * after that mark. The constructor returns once the port accepts a connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor.Tests
{
    /// <summary>
    /// The ordering-service stand-in (stubs/OrderingService) started as the README starts it, at the
    /// address of the plug-in's setting "client", with what it prints collected.
    /// </summary>
    public sealed class OrderingService : IDisposable
    {
        public const string Code = "TESTCODE";
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public OrderingService()
        {
            Till.ApplyConfig();
            // Walks up parent folders from the test binaries until one of them holds stubs.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            var client = new Uri(Settings.Default.client);
            _process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(root, "stubs", "OrderingService", "bin", "Debug", "net10.0", "OrderingService.dll")}\" --urls http://{client.Authority} --code {Code}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Null Data marks the end of the stream. Each real line is appended under the list's
            // lock, and PulseAll wakes any WaitFor that is waiting.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.BeginOutputReadLine();
            WaitUntilListening(client);
        }

        private static void WaitUntilListening(Uri client)
        {
            // Tries a TCP connection up to 100 times, 200 ms apart, which is about 20 seconds. It
            // returns at the first success and, without an error, after the last failure.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient(client.Host, client.Port))
                        return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>Types one line into the stand-in.</summary>
        public void Type(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>How many lines it has printed so far.</summary>
        public int Mark()
        {
            lock (_lines) return _lines.Count;
        }

        /// <summary>The first line printed after the mark that fits, or null after the timeout.</summary>
        public string WaitFor(int seen, Func<string, bool> fits, int seconds = 15)
        {
            // Each pass searches only lines after seen while holding the lock. Monitor.Wait
            // releases the lock for up to 200 ms or until a new line pulses, so a line that
            // arrives between passes is still found.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    var line = _lines.Skip(seen).FirstOrDefault(fits);
                    if (line != null || DateTime.UtcNow > deadline)
                        return line;
                    Monitor.Wait(_lines, TimeSpan.FromMilliseconds(200));
                }
            }
        }

        public void Dispose()
        {
            // Kills the process only while it is still running, then releases it.
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }
    }
}
