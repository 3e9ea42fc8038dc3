/*
 * Entry point that logs any unhandled exception, reads startup flags, clears the log directory and
 * turns on verbose file logging, then switches the current directory to the executable's folder.
 * It then picks one mode. Console mode runs ServiceLocator in-process until "close" is typed. The
 * RunService and StopService flags ask ServiceUtils to start or stop the installed service named
 * "Sollenix service". With no flag set, it hands a SollenixService to the service control manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Safebrowsing;
using Sollenix.Commons.Lang;
using Sollenix.Commons.Windows;
using Sollenix.Service;
using Sollenix.Domain;

namespace JalroNor
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Attached before anything else, so exceptions thrown during flag parsing or log setup
            // still reach the fatal log.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Must run before the mode checks below read ConsoleMode, RunService and StopService.
            StartupFlags.Initialize(args);
            
            SetLogLevel();

            using (TimeWatcher.Start("Base init: "))
            {
                // The format indexes are swapped so that the old directory ({1}) prints before the
                // new one ({0}).
                Logger.Info("Setting CurrentDir from {1} to {0}", AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory);
                Logger.Info("Application version is {0}", "5.7.916.4775");
                Logger.Flush();

                // Makes relative paths used later resolve against the executable's folder rather
                // than the directory the process was launched from.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }

            using (TimeWatcher.Start("Select working type: "))
            {
                // The checks have an order: console mode wins over RunService, which wins over
                // StopService.
                if (StartupFlags.ConsoleMode)
                {
                    GoToConsoleMode();
                    return;
                }

                if (StartupFlags.RunService)
                {
                    Logger.Info("Try start service.");
                    var runParams = GetParamsToServiceRun(args);

                    ServiceUtils.RunWindowsService("Sollenix service", runParams);

                    return;
                }

                if (StartupFlags.StopService)
                {
                    Logger.Info("Try stop service.");
                    ServiceUtils.StopWindowsService("Sollenix service");

                    return;
                }
            }

            Logger.Verbose("Run as Windows service.");

            // Blocks until the service control manager stops the service.
            ServiceBase.Run(new SollenixService());
        }

        private static void GoToConsoleMode()
        {
            try
            {
                Console.WriteLine("Try to run service in console mode ...");

                // A start failure is only printed, so the input loop still runs and Stop is still
                // attempted afterwards.
                ServiceLocator.Instance.Start();

                Console.WriteLine("Running.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // Empty loop just waits; any input other than exactly "close" is ignored. End of input
            // makes ReadLine return null, which counts as "close".
            do
            {

            } while ((Console.ReadLine() ?? "close") != "close");

            try
            {
                Console.WriteLine("Try to stop service...");

                ServiceLocator.Instance.Stop();

                Console.WriteLine("Service has been stopped.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stopping service has been failed with error:");
                Console.WriteLine(ex);
                // Keeps the console open so the error can be read before the process exits.
                Console.ReadLine();
            }
        }

        #region Private routine methods

        /// <summary>
        /// Only "/debug" is forwarded and every other argument is dropped. For example, {"/run",
        /// "/debug", "x"} yields {"/debug"}, and {"/run"} yields an empty array.
        /// </summary>
        private static string[] GetParamsToServiceRun(IEnumerable<string> args)
        {
            var parameters = new List<string>(args);

            if (!parameters.Contains("/debug"))
                return new string[0];

            return new[] {"/debug"};
        }

        /// <summary>
        /// Deletes every file in the top level of the log directory, then attaches a file listener
        /// at the log file location and sets the level to verbose.
        /// </summary>
        private static void SetLogLevel()
        {
            // Remove old log files
            var logFile = Locations.LogFileLocation;
            try
            {
                var files = Directory.GetFiles(Locations.LogDirectoryLocation, "*", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                // An exception ends the delete loop and leaves later files in place, but startup
                // continues.
                Logger.Warn("Cannot delete log file path: {0}", StringUtils.FormatException(ex));
            }

            Logger.EventLogSourceName = "Sollenix";
            Logger.AddFileListener(logFile);
            // SollenixService.OnStart later lowers this to Error unless "/debug" is among the
            // service's own start arguments.
            Logger.Level = TraceLevel.Verbose;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case the cast passes null. Flush
            // is needed because the process may end right after this handler.
            Logger.Fatal("Unhandled exception: {0}", StringUtils.FormatException(e.ExceptionObject as Exception));
            Logger.Flush();
        }

        #endregion
    }
}
