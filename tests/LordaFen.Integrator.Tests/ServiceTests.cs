/*
 * Integration tests that run Supervisor, the heartbeat, error reporting and the installer against
 * an IntegratorApiStandIn on a free loopback port. They then check what reached it through the
 * lines it logs. ServiceFixture is shared by every test in the class: it starts that listener,
 * makes a temporary log folder and the offline folder, and holds settings pointing at both. Tests
 * append paging lines to today's log file in that folder.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using LordaFen.Integrator.Business;
using LordaFen.Integrator.Stubs;
using LordaFen.Integrator.Types;
using LordaFen.Integrator.VisiplexService;
using Xunit;

// The tests share the settings file, the offline folder and Supervisor's static position.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordaFen.Integrator.Tests
{
    /// <summary>
    /// The API stand-in on a free loopback port, today's log in a folder of its own, and the
    /// settings that Supervisor keeps its position in.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly StringWriter ApiLog = new StringWriter();
        public readonly string ApiUrl = "http://127.0.0.1:" + FreePort();
        /// <summary>
        /// Ends with the directory separator because AppendLogLine builds file paths by plain
        /// concatenation.
        /// </summary>
        public readonly string LogFolder = Path.Combine(Path.GetTempPath(), "visiplex-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
        public readonly LordaFenIntegratorSettings Settings;
        private readonly IntegratorApiStandIn _api;

        public ServiceFixture()
        {
            // HttpListener prefixes must end with a slash, so one is added here; the settings keep
            // ApiUrl without it.
            _api = new IntegratorApiStandIn(ApiUrl + "/", ApiLog);
            Directory.CreateDirectory(LogFolder);
            // The offline folder is a fixed path from Utilities, not under the temporary folder,
            // so Dispose leaves it in place.
            Directory.CreateDirectory(Utilities.SaveFolderOffline);
            Settings = new LordaFenIntegratorSettings { LordaFenIntegratorAPIURL = ApiUrl, OrganizationID = 42, VisiplexLogFilePath = LogFolder };
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped so the caller can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void AppendLogLine(string message)
        {
            // Today's log is named yyMMdd.log. Each line uses the fixed columns that the ParseLine
            // test reads: address, time, day-first date, mode, type, bitrate and message.
            File.AppendAllText(LogFolder + $"{DateTime.Now:yyMMdd}.log",
                $"1234567 {DateTime.Now:HH:mm:ss} {DateTime.Now:dd-MM-yy} POCSAG12 ALPHA    512  {message}\n");
        }

        public void Dispose()
        {
            _api.Dispose();
            Directory.Delete(LogFolder, true);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ProcessLogFile_SendsNewLinesOnce_SkipsExcluded_SavesPosition()
        {
            // Snapshot of the existing offline files, so the test can check that none were added.
            var offline = Directory.GetFiles(Utilities.SaveFolderOffline, "*.ped");
            _fixture.AppendLogLine("Fire alarm building 4");
            _fixture.AppendLogLine("Drill in building 5");
            _fixture.AppendLogLine("Code blue ward 3");
            // A line too short for the columns; the saved position is still expected to count it.
            File.AppendAllText(_fixture.LogFolder + $"{DateTime.Now:yyMMdd}.log", "a line cut short\n");

            // Running twice checks that the saved position stops the second run from resending, so
            // the fire alarm line must appear exactly once.
            Supervisor.ProcessLogFile(_fixture.Settings);
            Supervisor.ProcessLogFile(_fixture.Settings);

            var sent = _fixture.ApiLog.ToString();
            Assert.Single(sent.Split('\n'), line => line.Contains("\"Message\":\"Fire alarm building 4\"") &&
                line.StartsWith("POST /Integrator/VisiplexMessage {") && line.Contains("\"OrganizationID\":42") &&
                line.Contains("\"MachineName\":\"" + Environment.MachineName + "\"") && line.Contains("\"MachineIPAddress\":\"" + Utilities.GetIPAddress() + "\""));
            Assert.Contains("\"Message\":\"Code blue ward 3\"", sent);
            Assert.DoesNotContain("Drill in building 5", sent);
            Assert.Equal(offline, Directory.GetFiles(Utilities.SaveFolderOffline, "*.ped"));

            var saved = Utilities.GetSettings();
            Assert.Equal($"{DateTime.Now:yyMMdd}", saved.LastFileDate);
            // The position must equal the file's full line count, including lines appended by
            // other tests today.
            Assert.Equal(File.ReadAllLines(_fixture.LogFolder + $"{DateTime.Now:yyMMdd}.log").Length, saved.LastLineNumber);
        }

        [Fact]
        public void LinesThatFailToSend_AreSavedOffline_AndResentByProcessMessageFile()
        {
            var before = Directory.GetFiles(Utilities.SaveFolderOffline, "*.ped");
            // Enough lines that some fail to send within the same millisecond.
            for (var k = 0; k < 100; k++) _fixture.AppendLogLine("Sent while the API is down " + k);
            // A just-freed port with nothing listening, so every send fails. The finally block
            // restores the working URL for the other tests sharing these settings.
            _fixture.Settings.LordaFenIntegratorAPIURL = "http://127.0.0.1:" + ServiceFixture.FreePort();
            try
            {
                Supervisor.ProcessLogFile(_fixture.Settings);
            }
            finally
            {
                _fixture.Settings.LordaFenIntegratorAPIURL = _fixture.ApiUrl;
            }

            var saved = Directory.GetFiles(Utilities.SaveFolderOffline, "*.ped").Except(before).ToArray();
            // One file per failed line means no two failures wrote to the same file, even within
            // one millisecond.
            Assert.Equal(100, saved.Length);
            // The saved file must not hold the message in readable form.
            Assert.DoesNotContain("Sent while the API is down", File.ReadAllText(saved[0]));
            Assert.DoesNotContain("Sent while the API is down", _fixture.ApiLog.ToString());

            foreach (var file in saved) Supervisor.ProcessMessageFile(file, _fixture.Settings);

            Assert.Contains("\"Message\":\"Sent while the API is down 99\"", _fixture.ApiLog.ToString());
            // Each file is expected to be deleted once it has been resent.
            Assert.DoesNotContain(saved, File.Exists);
        }

        [Fact]
        public void SendHeartbeatService_ReachesApiWithComputerAndOrganization()
        {
            HeartBeatManager.SendHeartbeatService("PAGING-PC", 42, _fixture.ApiUrl);

            // The heartbeat's values arrive as the query parameters computerName and
            // organizationId.
            Assert.Contains("GET /Integrator/ServiceHeartbeat computerName=PAGING-PC organizationId=42", _fixture.ApiLog.ToString());
        }

        [Fact]
        public void ReportError_SendsWithSettings_AndNothingWithout()
        {
            Exception thrown;
            try
            {
                // Thrown and caught so the exception has a stack trace, which must name this test
                // in the report.
                throw new InvalidOperationException("log unreadable");
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            // With null settings nothing must be sent, and no exception may escape, since the test
            // carries on.
            Utilities.ReportError(new InvalidOperationException("no settings"), null);
            Utilities.ReportError(thrown, _fixture.Settings);

            var sent = _fixture.ApiLog.ToString();
            Assert.Contains("POST /Integrator/ServiceError computerName=" + Environment.MachineName + " organizationId=42 \"<b>Exception</b>: log unreadable", sent);
            Assert.Contains(nameof(ReportError_SendsWithSettings_AndNothingWithout), sent);
            Assert.DoesNotContain("no settings", sent);
        }

        [Fact]
        public void ProjectInstaller_Install_WritesSettingsAndOfflineFolder()
        {
            // Removing the folder first means the final check proves that Install recreates it.
            Directory.Delete(Utilities.SaveFolderOffline, true);
            var installer = new ProjectInstaller
            {
                Context = new InstallContext(null, new[] { "TXTAPIURL=" + _fixture.ApiUrl, "TXTLOGFILE=" + _fixture.LogFolder.TrimEnd('/'), "TXTORGANIZATIONID=77" })
            };
            // Mono can't register a service with a Service Control Manager, as in stubs/InstallHost.
            installer.Installers.Remove(installer.Installers.OfType<ServiceInstaller>().Single());

            // Install alone, without Commit, is expected to write the settings and the folder.
            installer.Install(new Hashtable());

            var settings = Utilities.GetSettings();
            Assert.Equal(_fixture.ApiUrl, settings.LordaFenIntegratorAPIURL);
            // The path was passed without its trailing slash but must come back with the
            // separator.
            Assert.Equal(_fixture.LogFolder, settings.VisiplexLogFilePath);
            Assert.Equal(77, settings.OrganizationID);
            Assert.True(Directory.Exists(Utilities.SaveFolderOffline));
        }
    }
}
