/*
 * Windows service host that keeps the service control manager's callbacks short by running the
 * work on its own thread. The constructor builds an unstarted worker thread and an unsignaled stop
 * event. OnStart sets the log level from the arguments and starts the worker, which starts
 * ServiceLocator and then blocks on the event. OnStop and OnShutdown both call
 * StopSollenixService, which stops ServiceLocator and then signals the event so the worker can
 * finish.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Safebrowsing;
using Sollenix.Commons.Lang;
using Sollenix.Service;

namespace JalroNor
{
    public class SollenixService : ServiceBase
    {
        /// <summary>
        /// Started in OnStart; a Thread can be started only once, so each instance supports a
        /// single start.
        /// </summary>
        readonly Thread m_MainThread;
        readonly AutoResetEvent m_ServiceStopEvent;
        private IContainer components;

        public SollenixService()
        {
            Logger.Info("Initialize sollenix service");
            Logger.Flush();

            // Only constructed here, so no service work runs before the service control manager
            // calls OnStart.
            m_MainThread = new Thread(StartSollenixService);
            m_ServiceStopEvent = new AutoResetEvent(false);

            this.InitializeComponent();

            Logger.Info("Initialize sollenix service complete");
        }

        private void StartSollenixService()
        {
            Logger.Info("Service initialized");
            ServiceLocator.Instance.Start();
            Logger.Info("Service started");

            // Blocks the worker thread, not the SCM thread, until StopSollenixService signals;
            // AutoResetEvent starts unsignaled, so the thread stays alive for the whole service
            // lifetime.
            m_ServiceStopEvent.WaitOne();

            Logger.Info("Service has been successfully stopped.");
        }

        private void StopSollenixService()
        {
            try
            {
                Logger.Info("Service is stopping.");
                ServiceLocator.Instance.Stop();
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on service stop: {0}.", StringUtils.FormatException(ex));
            }
            finally
            {
                // Set even when Stop throws, so the worker thread never keeps waiting.
                m_ServiceStopEvent.Set();
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                base.OnStart(args);

                Logger.Info("Starting service");

                if (args != null && args.Length > 0)
                {
                    // For example, arguments {"/debug", "a"} are logged as "{/debug}{a}".
                    Logger.Info("Arguments for service: {0}", args.Aggregate(string.Empty, (current, next) => current + "{" + next + "}"));
                    Logger.Flush();
                }

                // Runs before the worker starts, so the new level already applies to
                // ServiceLocator's startup logging.
                SetLogLevel(args);

                m_MainThread.Start();
            }
            catch (Exception ex)
            {
                Logger.Fatal("Error on service start {0}", StringUtils.FormatException(ex));
                // Rethrown after logging so the failure propagates to ServiceBase instead of being
                // swallowed.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                base.OnStop();
                StopSollenixService();
            }
            catch (Exception ex)
            {
                Logger.Fatal("Error on service stop {0}", StringUtils.FormatException(ex));
                throw;
            }
        }

        /// <summary>
        /// Called only because CanShutdown is set to true in InitializeComponent.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                base.OnShutdown();
                StopSollenixService();
            }
            catch (Exception ex)
            {
                Logger.Fatal("Error on service shutdown {0}", StringUtils.FormatException(ex));
                throw;
            }
        }

        private static void SetLogLevel(string[] args)
        {
            // Null arguments keep the verbose level set by Program. An empty array finds no
            // "/debug" (IndexOf returns -1) and sets Error.
            if (args == null)
            {
                return;
            }
            Logger.Level = Array.IndexOf(args, "/debug") >= 0 ? TraceLevel.Verbose : TraceLevel.Error;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name Program passes to ServiceUtils for starting and stopping
        /// the service.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = "Sollenix service";
            this.CanShutdown = true;
        }
    }
}
