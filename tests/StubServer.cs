/*
 * Runs a Python server script per instance on a temp data file and a delay value, both passed as
 * command-line arguments. The listening port is read back from the script's first output line.
 * Dispose stops the process if it is still alive and deletes the data file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Security.Tests
{
    /// <summary>
    /// Runs stubs/safebrowsing_server.py on a data file of its own for one test.
    /// </summary>
    internal sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Four levels above the output directory; the stubs folder is resolved from here.
        /// </summary>
        internal static readonly string ROOT = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private Process m_Process;

        public StubServer(string data, int delay, int port = 0)
        {
            DataFile = Path.Combine(Path.GetTempPath(), "sb-lists-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(DataFile, data);
            Delay = delay;
            Start(port);
        }

        public string DataFile { get; private set; }

        public int Delay { get; private set; }

        public int Port { get; private set; }

        public string BaseAddress
        {
            get { return "http://127.0.0.1:" + Port + "/safebrowsing/"; }
        }

        public void Start(int port)
        {
            var info = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\" {3}",
                Path.Combine(ROOT, "stubs", "safebrowsing_server.py"), port, DataFile, Delay))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            m_Process = Process.Start(info);
            m_Process.BeginErrorReadLine();
            // Expects the first stdout line to be "listening on " followed by the port number. Any
            // other first line makes Substring or int.Parse throw. Stderr is drained
            // asynchronously so the script cannot block on it.
            Port = int.Parse(m_Process.StandardOutput.ReadLine().Substring("listening on ".Length));
        }

        public void Stop()
        {
            m_Process.Kill();
            m_Process.WaitForExit();
        }

        public void Dispose()
        {
            // The HasExited check lets Dispose follow an explicit Stop without killing a dead
            // process.
            if (!m_Process.HasExited) Stop();
            File.Delete(DataFile);
        }
    }
}
