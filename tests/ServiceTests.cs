/*
 * Integration tests that run the service executable under mono or mono-service from a throwaway
 * temp folder, not from the build output. Each instance copies the binaries there, starts a
 * StubServer and rewrites the copied config so the engine's server setting points at that server.
 * Tests drive the program through console input, mono-service, kill signals or the sc script. They
 * then check the log file, lock files and /proc for the outcome. Dispose must kill every process
 * recorded in a lock file before it deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs JalroNor.exe as its users do, in a copy of its folder whose config points the engine at
    /// the Safebrowsing stand-in.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Copied from the test output directory; File.Copy throws if any one is absent, so a
        /// missing file fails every test in the constructor.
        /// </summary>
        private static readonly string[] FILES = {"JalroNor.exe", "Safebrowsing.dll", "System.Data.SQLite.dll", "libe_sqlite3.so"};

        /// <summary>
        /// A new GUID-named folder per test instance keeps logs, lock files and the database from
        /// leaking between tests.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "jalronor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so the server is already listening
        /// and BaseAddress is known when the config is rewritten.
        /// </summary>
        private readonly StubServer m_Server = new StubServer("googpub-phish-shavar a 1 evil.example.com/\n", 1800);

        public ServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Folder, "sc"));
            foreach (string file in FILES)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(m_Folder, file));
            // The Replace matches only an empty SafebrowsingServer value written exactly this way;
            // any other form of that entry is copied unchanged.
            File.WriteAllText(Path.Combine(m_Folder, "JalroNor.exe.config"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalroNor.exe.config"))
                    .Replace("key=\"SafebrowsingServer\" value=\"\"", "key=\"SafebrowsingServer\" value=\"" + m_Server.BaseAddress + "\""));
        }

        public void Dispose()
        {
            // Collects the lock files under sc plus service.lock that exist, reads each as a pid
            // and sends SIGKILL. Running services would otherwise outlive the test and keep using
            // the folder deleted below.
            foreach (string lockFile in Directory.GetFiles(Path.Combine(m_Folder, "sc"), "*.lock").Concat(new[] {LockFile}).Where(File.Exists))
                Start("kill", "-KILL " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            m_Server.Dispose();
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// Returns an empty string until the service has written its log, so polling predicates can
        /// call Contains before startup.
        /// </summary>
        private string Log
        {
            get
            {
                string log = Path.Combine(m_Folder, "Logs", "Sollenix.log");
                return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
            }
        }

        private string LockFile
        {
            get { return Path.Combine(m_Folder, "service.lock"); }
        }

        /// <summary>
        /// Redirects all three streams so tests can script console mode, and points SC_HOME at the
        /// per-test sc folder. A given path replaces PATH entirely rather than extending it.
        /// </summary>
        private Process Start(string file, string arguments, string path = null)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = m_Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["SC_HOME"] = Path.Combine(m_Folder, "sc");
            if (path != null) info.EnvironmentVariables["PATH"] = path;
            return Process.Start(info);
        }

        private string Run(string file, string arguments, string path = null)
        {
            using (Process process = Start(file, arguments, path))
            {
                // Both streams are joined so a failing assertion shows everything the command
                // printed.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + " failed: " + output);
                return output;
            }
        }

        private static bool IsRunning(int pid)
        {
            // Relies on Linux /proc: a pid counts as running while its cmdline entry exists.
            return File.Exists("/proc/" + pid + "/cmdline");
        }

        [Fact]
        public void ConsoleModeRunsTheEngineUntilCloseOnAFreshLog()
        {
            // A leftover log is planted so the test can check that startup removes it.
            Directory.CreateDirectory(Path.Combine(m_Folder, "Logs"));
            File.WriteAllText(Path.Combine(m_Folder, "Logs", "stale.log"), "old");

            using (Process process = Start("mono", "JalroNor.exe /console"))
            {
                Assert.Equal("Try to run service in console mode ...", process.StandardOutput.ReadLine());
                Assert.Equal("Running.", process.StandardOutput.ReadLine());
                Assert.True(File.Exists(Path.Combine(m_Folder, "safebrowsing.db")));
                // The output after both lines must be exactly the two stop messages, so "closing"
                // must produce no output of its own.
                process.StandardInput.WriteLine("closing");
                process.StandardInput.WriteLine("close");
                Assert.Equal(new[] {"Try to stop service...", "Service has been stopped."},
                    process.StandardOutput.ReadToEnd().Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries));
                process.WaitForExit();
            }

            Assert.False(File.Exists(Path.Combine(m_Folder, "Logs", "stale.log")));
            Assert.Contains("Application version is 5.7.916.4775", Log);
            Assert.Contains("Safebrowsing API stopped.", Log);
        }

        [Fact]
        public void UnderMonoServiceDebugKeepsVerboseLoggingAndSigtermStops()
        {
            // Run returns once the mono-service launcher exits, not the service, so the log and
            // lock file are polled afterwards.
            Run("mono-service", string.Format("-d:{0} -l:{1} JalroNor.exe /debug", m_Folder, LockFile));
            SafebrowsingApiTests.WaitUntil(() => Log.Contains("Safebrowsing API started."));
            Assert.Contains("Arguments for service: {/debug}", Log);
            int pid = int.Parse(File.ReadAllText(LockFile));

            Run("kill", "-TERM " + pid);
            SafebrowsingApiTests.WaitUntil(() => !IsRunning(pid));
            Assert.Contains("Service is stopping.", Log);
            Assert.Contains("Safebrowsing API stopped.", Log);

            // Deleting the log leaves only the second run's lines for the checks. Without /debug,
            // neither the stopping message nor the engine start line may appear.
            File.Delete(Path.Combine(m_Folder, "Logs", "Sollenix.log"));
            Run("mono-service", string.Format("-d:{0} -l:{1} JalroNor.exe", m_Folder, LockFile));
            SafebrowsingApiTests.WaitUntil(() => Log.Contains("Starting service") && File.Exists(LockFile));
            pid = int.Parse(File.ReadAllText(LockFile));
            Run("kill", "-TERM " + pid);
            SafebrowsingApiTests.WaitUntil(() => !IsRunning(pid));
            Assert.DoesNotContain("Service is stopping.", Log);
            Assert.DoesNotContain("Safebrowsing API started.", Log);
        }

        [Fact]
        public void AStopWhileTheEngineStartsStillEndsTheService()
        {
            // The race between SIGTERM and engine startup depends on timing, so it is tried five
            // times.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                File.Delete(Path.Combine(m_Folder, "safebrowsing.db"));
                // A SIGTERM that comes before the host's handler ends the process and leaves its lock file.
                File.Delete(LockFile);
                Run("mono-service", string.Format("-d:{0} -l:{1} JalroNor.exe /debug", m_Folder, LockFile));
                // Waits only for the arguments line, so the signals below arrive while the engine
                // may still be starting.
                SafebrowsingApiTests.WaitUntil(() => Log.Contains("Arguments for service: {/debug}"), 1);
                int pid = int.Parse(File.ReadAllText(LockFile));
                // SIGTERM is sent until the host's handler, set up once OnStart returns, takes it.
                DateTime end = DateTime.Now.AddSeconds(10);
                // Keeps sending SIGTERM for up to ten seconds while the pid is alive.
                while (IsRunning(pid) && DateTime.Now < end)
                    Start("kill", "-TERM " + pid).WaitForExit();
                bool stopped = !IsRunning(pid);
                // SIGKILL comes before the assertion, so a failed attempt leaves no process
                // behind.
                if (!stopped) Run("kill", "-KILL " + pid);
                Assert.True(stopped, "the service kept running after SIGTERM");
                File.Delete(Path.Combine(m_Folder, "Logs", "Sollenix.log"));
            }
        }

        [Fact]
        public void RunServiceAndStopServiceGoThroughSc()
        {
            // Putting the stubs folder first on PATH lets the program's sc call resolve to the
            // script there.
            string path = Path.Combine(StubServer.ROOT, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            string lockFile = Path.Combine(m_Folder, "sc", "Sollenix_service.lock");
            Run(Path.Combine(StubServer.ROOT, "stubs", "sc"), string.Format("create \"Sollenix service\" binPath= {0}/JalroNor.exe", m_Folder), path);

            Run("mono", "JalroNor.exe /runService /debug /other", path);
            SafebrowsingApiTests.WaitUntil(() => File.Exists(lockFile) && Log.Contains("Safebrowsing API started."));
            int pid = int.Parse(File.ReadAllText(lockFile));
            // /proc cmdline is NUL-separated, so this checks that the service was started with
            // /debug as its only argument; /runService and /other were not passed on.
            Assert.EndsWith("JalroNor.exe\0/debug\0", File.ReadAllText("/proc/" + pid + "/cmdline"));
            Assert.Contains("Arguments for service: {/debug}", Log);

            Run("mono", "JalroNor.exe /stopService", path);
            // Checked right after Run returns, without polling, so /stopService must finish the
            // stop before it exits.
            Assert.False(IsRunning(pid));
            Assert.Contains("sc stop \"Sollenix service\" exited with code 0", Log);
        }

        [Fact]
        public void RunServiceWithoutScLogsTheFailureAsFatal()
        {
            // PATH is the temp folder alone, so sc cannot be found; mono is given by absolute path
            // for the same reason.
            using (Process process = Start("/usr/bin/mono", "JalroNor.exe /runService", m_Folder))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.NotEqual(0, process.ExitCode);
            }

            Assert.Matches("ERROR, [^\n]*Unhandled exception: System.ComponentModel.Win32Exception", Log);
        }
    }
}
