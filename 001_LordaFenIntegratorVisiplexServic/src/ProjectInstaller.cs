/*
 * Installer that runs after the base install registers the service, then validates the TXTAPIURL,
 * TXTLOGFILE and TXTORGANIZATIONID setup parameters. On any invalid value it shows a message box,
 * rolls back and throws InstallException. Valid values are serialized, encrypted and written to
 * the settings file that the service loads in OnStart. After installation, the AfterInstall
 * handler waits 5 seconds and then starts the service.
 */
using System;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using LordaFen.Integrator.Business;
using LordaFen.Integrator.Types;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;

namespace LordaFen.Integrator.VisiplexService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            // Runs first, so the service is already registered during validation. This is why each
            // failure calls Rollback.
            base.Install(stateSaver);


            // These parameter names must match the ones the setup passes in.
            var sAPIURL = Context.Parameters["TXTAPIURL"];
            if (string.IsNullOrEmpty(sAPIURL))
            {
                MessageBox.Show(@"Invalid API URL. Please obtain a valid URL and try again.", @"VBIntegrator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Rollback does not end Install; the exception does, and reports the failure.
                Rollback(stateSaver);
                throw new InstallException("Invalid API URL.");
            }

            var sLogFile = Context.Parameters["TXTLOGFILE"];
            // The folder must already exist on the installing machine. A missing or empty value
            // fails the same way.
            if (string.IsNullOrEmpty(sLogFile) || !System.IO.Directory.Exists(sLogFile))
            {
                MessageBox.Show(@"Invalid Visiple Log File Location. Please ensure the folder exists.", @"VBIntegrator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Rollback(stateSaver);
                throw new InstallException("Invalid Visiplex log file location.");
            }
            else
            {
                // Normalized with Utilities.PathAddBackslash before it is saved as
                // VisiplexLogFilePath.
                sLogFile = Utilities.PathAddBackslash(sLogFile);
            }

            // TryParse fails on an empty, non-numeric or out-of-range value, for example "12a".
            if (!int.TryParse(Context.Parameters["TXTORGANIZATIONID"], out var iOrganizationID))
            {
                MessageBox.Show(@"Invalid Organization ID. Please use a valid organization ID and try again.", @"VBIntegrator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Rollback(stateSaver);
                throw new InstallException("Invalid Organization ID.");
            }


            SaveSettings(sAPIURL, sLogFile, iOrganizationID);
        }


        /// <summary>
        /// Builds the settings object from the three validated values and serializes it with
        /// JavaScriptSerializer. It then ensures the offline folder exists, replaces any existing
        /// settings file, and writes the encrypted text. A failure is logged and rethrown, so the
        /// install fails.
        /// </summary>
        private void SaveSettings(string apiUrl, string visiplexLogFile, int organizationID)
        {
            var em = new EncryptionManager();
            var settings = new LordaFenIntegratorSettings();

            // Starts empty so the catch block can log it even when serialization throws.
            var contents = String.Empty;
            try
            {
                settings.LordaFenIntegratorAPIURL = apiUrl;
                settings.OrganizationID = organizationID;
                settings.VisiplexLogFilePath = visiplexLogFile;

                var scriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                contents = scriptSerializer.Serialize(settings);

                if (!System.IO.Directory.Exists(Utilities.SaveFolderOffline))
                {
                    System.IO.Directory.CreateDirectory(Utilities.SaveFolderOffline);
                }

                if (System.IO.File.Exists(Utilities.SettingsFile))
                {
                    System.IO.File.Delete(Utilities.SettingsFile);
                }

                var encryptedSettingsString = em.Encrypt(contents);

                using (var sw = new System.IO.StreamWriter(Utilities.SettingsFile, false))
                {
                    sw.Write(encryptedSettingsString);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(serviceInstaller1.ServiceName,
                    "Error saving settings file to " + Utilities.SettingsFile + "\n\nContents\n\n" + contents + "\n\n" +
                    Utilities.FormatException(ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Waits 5 seconds and then asks the Service Control Manager to start the service. A start
        /// failure is only logged and does not undo the install.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                Thread.Sleep(5000);

                using (var serviceController = new ServiceController(serviceInstaller1.ServiceName))
                    serviceController.Start();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(serviceInstaller1.ServiceName,
                    "Error Starting Service From Installer" + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);
            }
        }
    }
}
