/*
 * Runs as a Windows service that, once settings load in OnStart, polls every 5 seconds and sends a
 * heartbeat every minute. Each poll tick stops its own timer, has Supervisor forward new log
 * lines, replays queued offline message files when the machine is online, and then re-arms the
 * timer unless OnStop has set serviceStopping. The static _integratorSettings is set once in
 * OnStart and read by both timer handlers. Errors go to the event log, and most are also passed to
 * Utilities.ReportError.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using LordaFen.Integrator.Business;
using LordaFen.Integrator.Types;

namespace LordaFen.Integrator.VisiplexService
{
    partial class IntegrationService : ServiceBase
    {
        private Timer _heartbeatTimer = null;

        private Timer _timer;

        /// <summary>
        /// Static and volatile because System.Timers.Timer raises Elapsed on thread-pool threads
        /// that read this value after OnStart assigns it.
        /// </summary>
        private static volatile LordaFenIntegratorSettings _integratorSettings;

        /// <summary>
        /// Set by OnStop and read by _timer_Elapsed both before work and in its finally block, so
        /// the poll loop does not re-arm itself.
        /// </summary>
        private bool serviceStopping;

        private object thisLock = new object();

        private int _interval;

        public IntegrationService()
        {
            InitializeComponent();

            try
            {
                // Raises the per-host limit on concurrent HTTP connections for
                // ServicePointManager-based requests, such as API submissions and heartbeats.
                ServicePointManager.DefaultConnectionLimit = 100;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBIntegratorService", "Error In Service Constructor" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);

                // OnStart has not run yet, so this passes whatever settings are loaded, which is
                // null on first construction.
                Utilities.ReportError(ex, _integratorSettings);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                lock (thisLock)
                {
                    _integratorSettings = Utilities.GetSettings();
                }

                if (_integratorSettings == null)
                {
                    // Couldn't read settings file
                    EventLog.WriteEntry("VBIntegratorService", "Error In Service Constructor" + "\n\n" + "Settings File Not Found", EventLogEntryType.Error);
                }
                else
                {
                    // A 5000 ms poll interval; the Elapsed handler stops and restarts this timer,
                    // so the gap is measured from the end of one tick's work.
                    _interval = 5000;
                    _timer = new Timer(_interval);
                    _timer.Elapsed += _timer_Elapsed;
                    _timer.Enabled = true;
                    _timer.Start();

                    _heartbeatTimer = new Timer(60000); //1 minute
                    _heartbeatTimer.Elapsed += _HeartbeatTimer_Elapsed;
                    _heartbeatTimer.Enabled = true;
                    _heartbeatTimer.Start();
                    // Sends one heartbeat right away instead of waiting a full minute for the
                    // first Elapsed event.
                    _HeartbeatTimer_Elapsed(null, null);

                    EventLog.WriteEntry("VBIntegratorService", "Settings File Found" + "\n\n" + Utilities.SettingsFile, EventLogEntryType.Information);
                }

                // Written even when no settings were found, in which case no timers run.
                EventLog.WriteEntry("VBIntegratorService", "VBIntegratorService started.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBIntegratorService", "Error Starting Service" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);

                Utilities.ReportError(ex, _integratorSettings);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // The flag is set before the timer stops so a tick already running sees it in its
                // finally block and does not restart the timer.
                serviceStopping = true;
                if (_timer != null)
                {
                    _timer.Enabled = false;
                    _timer.Stop();
                }

                EventLog.WriteEntry("VBIntegratorService", "VBAuditorService stopped.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBIntegratorService", "Error Stopping Service" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);
            }
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Debug.WriteLine("_timer_Elapsed at " + $"{DateTime.Now:T}");

            try
            {
                if (serviceStopping) return;

                // Pausing the timer keeps a slow ProcessLogFile or replay from overlapping with
                // the next Elapsed event.
                _timer.Enabled = false;
                _timer.Stop();

                if (_integratorSettings != null)
                {
                    Supervisor.ProcessLogFile(_integratorSettings);

                    // Offline files hold messages whose submission failed earlier, so replay is
                    // only tried when the connectivity check passes.
                    if (Utilities.ConnectedToInternet() == true)
                    {
                        CheckForOfflineFiles();
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBIntegratorService", "Error Checking Log" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);

                Utilities.ReportError(ex, _integratorSettings);
            }
            finally
            {
                // Runs after an exception too, so one failing tick does not end polling.
                if (!serviceStopping)
                {
                    Debug.WriteLine("Time restarting at " + $"{DateTime.Now:T}" + ", _interval = " + _interval);
                    _timer.Enabled = true;
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// OnStart also calls this directly with null arguments, which are unused. A failed
        /// heartbeat is only logged and is retried on the next minute.
        /// </summary>
        private void _HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                HeartBeatManager.SendHeartbeatService(System.Environment.MachineName, _integratorSettings.OrganizationID,
                    _integratorSettings.LordaFenIntegratorAPIURL);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBAuditorService", "Error In _HeartbeatTimer_Elapsed" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);
            }
        }

        public void CheckForOfflineFiles()
        {
            try
            {
                // Nothing happens until both the offline folder and the settings exist.
                if (!System.IO.Directory.Exists(Utilities.SaveFolderOffline) || _integratorSettings == null) return;
                var di = new System.IO.DirectoryInfo(Utilities.SaveFolderOffline);
                // Files are taken oldest first by creation time, so queued messages are replayed
                // roughly in the order they were saved.
                var myFiles = di.GetFiles("*.ped").OrderBy(p => p.CreationTime).ToArray();
                foreach (var file in myFiles)
                {
                    // For example, a file created eight days ago is deleted unsent. Newer files go
                    // to ProcessMessageFile, which deletes each one only after its submission
                    // succeeds.
                    if (file.CreationTime < DateTime.Now.AddDays(-7))
                    {
                        // Remove files that are more than 7 days old
                        System.IO.File.Delete(file.FullName);
                        continue;
                    }

                    Supervisor.ProcessMessageFile(file.FullName, _integratorSettings);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBAuditorService", "Error in CheckForOfflineFiles" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);
            }
        }
    }
}
