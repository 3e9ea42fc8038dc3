/*
 * Sends start and stop commands for a named service to the "sc" tool, then waits for it to exit
 * and logs the command line and its exit code.
 */
using System.Diagnostics;
using System.Linq;
using Safebrowsing;

namespace Sollenix.Commons.Windows
{
    /// <summary>
    /// Starts and stops an installed service through the service control tool "sc".
    /// </summary>
    public static class ServiceUtils
    {
        public static void RunWindowsService(string serviceName, string[] args)
        {
            // The service name is quoted and each extra argument follows after one space,
            // unquoted, so name X with args {"/a"} gives: start "X" /a. A null args array throws
            // in Select.
            RunServiceControl(string.Format("start \"{0}\"", serviceName) + string.Concat(args.Select(arg => " " + arg)));
        }

        public static void StopWindowsService(string serviceName)
        {
            RunServiceControl(string.Format("stop \"{0}\"", serviceName));
        }

        private static void RunServiceControl(string arguments)
        {
            Logger.Info("Running sc {0}", arguments);
            using (Process process = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false }))
            {
                // Waiting makes the call block until sc ends, so the exit code can be read and
                // logged and the log flushed before returning.
                process.WaitForExit();
                Logger.Info("sc {0} exited with code {1}", arguments, process.ExitCode);
                Logger.Flush();
            }
        }
    }
}
