/*
 * Tails today's log file, named by yyMMdd, in the configured folder. The count of lines already
 * consumed is kept both in a static field and in the settings, whose LastFileDate and
 * LastLineNumber are saved so a restart resumes where it left off. Each new non-empty line is
 * parsed into a VisiplexMessage, stamped with machine name, IP address and organization ID,
 * filtered by the regex exclusions in the IntegratorExclusionsSection config section, and
 * submitted to the API. When submission fails, the message is encrypted into a .ped file, and
 * ProcessMessageFile later decrypts it, submits it and deletes it.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using LordaFen.Integrator.Business;
using LordaFen.Integrator.Business.Integrators;
using LordaFen.Integrator.Types;
using LordaFen.Integrator.Types.Visiplex;

namespace LordaFen.Integrator.VisiplexService
{
    public static class Supervisor
    {
        private static string _lastFileDate = string.Empty;
        /// <summary>
        /// -1 means nothing has been read since the process started. Otherwise it is the number of
        /// lines of today's file already consumed, which is also the index of the next line to
        /// read.
        /// </summary>
        private static long _lastLineNumber = -1;
        private static readonly object _thisLock = new object();

        public static void ProcessLogFile(LordaFenIntegratorSettings settings)
        {
            var visiplex = new Visiplex();

            VisiplexMessage parsedLog = new VisiplexMessage();
            var bUpdateSettings = false;
            var skipped = false;

            // Read the log file to see if there's new stuff
            var currentDate = $"{DateTime.Now:yyMMdd}";

            // On the first call, if the saved date matches today, the saved count is resumed. For
            // example, with LastLineNumber 42, reading starts at index 42. A saved date from
            // another day starts at 0, and that reset is marked for saving.
            if (_lastLineNumber == -1 && settings.LastFileDate == currentDate)
            {
                _lastLineNumber = settings.LastLineNumber;
            }
            else if (_lastLineNumber == -1 && settings.LastFileDate != currentDate)
            {
                _lastLineNumber = 0;
                bUpdateSettings = true;
            }

            if (settings.LastFileDate != currentDate)
            {
                _lastFileDate = currentDate;
                _lastLineNumber = 0;
                bUpdateSettings = true;
            }

            settings.LastLineNumber = _lastLineNumber;
            settings.LastFileDate = currentDate;


            // The file is the configured folder, a backslash, the yyMMdd date and ".log".
            var filePath = settings.VisiplexLogFilePath + @"\" + currentDate + ".log";
            if (!File.Exists(filePath))
            {
                Debug.WriteLine("Today's file doesn't exist yet \"" + filePath + "\"s");
                // save settings if they have changed as no file means to exit now.
                if (bUpdateSettings) Utilities.SaveSettings(settings);
                return;
            }

            Debug.WriteLine("Reading today's file \"" + filePath + "\"s");
            var lines = File.ReadAllLines(filePath);
            // When the file has no more lines than already counted, nothing is read.
            if (lines.Length > _lastLineNumber)
            {
                var exclusionSection = ConfigurationManager.GetSection("IntegratorExclusionsSection") as NameValueCollection;

                bUpdateSettings = true;

                Debug.WriteLine("Last line number was " + _lastLineNumber);
                // For example, with a count of 10 and 13 lines in the file, indices 10 to 12 are
                // processed and the count ends at 13.
                for (var i = _lastLineNumber; i < lines.Length; i++)
                {
                    // The count advances before the line is processed, so empty, excluded and
                    // failed lines are all treated as consumed and never re-read from the log;
                    // failed lines are kept in the offline queue instead.
                    _lastLineNumber = _lastLineNumber + 1;
                    settings.LastLineNumber = _lastLineNumber;

                    if (string.IsNullOrEmpty(lines[i])) continue;
                    try
                    {
                        skipped = false;
                        parsedLog = new VisiplexMessage();

                        // Parse the log line into a message
                        parsedLog = visiplex.ParseLine(lines[i]);
                        parsedLog.MachineName = System.Environment.MachineName;
                        parsedLog.MachineIPAddress = Utilities.GetIPAddress();
                        parsedLog.OrganizationID = settings.OrganizationID;

                        Debug.WriteLine(lines[i]);

                        // Each config entry's first value is a regex tested against the message.
                        // The first match excludes the line.
                        foreach (var key in exclusionSection.AllKeys)
                        {
                            var pattern = exclusionSection.GetValues(key)[0];
                            var rg = new Regex(pattern);
                            var match = rg.Match(parsedLog.Message);
                            if (match.Success)
                            {
                                Debug.WriteLine($"Excluding line number {i}  with message \"{parsedLog.Message}\"s");
                                skipped = true;
                                break;
                            }
                        }

                        if (!skipped)
                        {
                            Debug.WriteLine("Submitting message to API: \"" + parsedLog.Message + "\"s");
                            visiplex.SubmitMessagetoAPI(parsedLog, settings.LordaFenIntegratorAPIURL);
                        }
                    }
                    catch (Exception)
                    {
                        // Reached by any exception in parsing, stamping, exclusion matching or
                        // submission.
                        EventLog.WriteEntry("VBIntegratorService", "Saving a message offline.",
                            EventLogEntryType.Warning);

                        Debug.WriteLine("Saving a message offline");

                        // A line that fails to parse leaves parsedLog empty, so nothing is queued.
                        if (!string.IsNullOrEmpty(parsedLog.Message))
                        {
                            SaveMessageToLocalDisk(parsedLog);
                        }
                    }
                }
            }
            else
            {
                Debug.WriteLine("No new rows added");
            }

            // Settings are saved once, after the whole batch. If the process ends mid-batch, the
            // next start resumes from the last saved count and re-reads those lines.
            if (bUpdateSettings) Utilities.SaveSettings(settings);
        }

        private static void SaveMessageToLocalDisk(VisiplexMessage message)
        {
            try
            {
                // The Guid keeps saves within the same millisecond apart.
                var fullPath = string.Format(Utilities.SaveFolderOffline + "Message_" +
                                             $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{Guid.NewGuid():N}" +
                                             ".ped");

                // The file name is Message_ plus a millisecond timestamp and a Guid, with a .ped
                // extension, in the offline folder that CheckForOfflineFiles scans. A save failure
                // is logged with the message as JSON, and the message is then dropped.
                SaveMessageLocally(message, fullPath);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBIntegratorService", "Error saving a message offline" + "\n\n" +
                    JsonConvert.SerializeObject(message) + "\n\n" + Utilities.FormatException(ex), EventLogEntryType.Error);
            }
        }

        private static void SaveMessageLocally(VisiplexMessage message, string fullPath)
        {
            // Always encrypts, matching ProcessMessageFile, which always decrypts.
            SaveMessageLocally(message, fullPath, true);
        }

        public static void SaveMessageLocally(VisiplexMessage message, string fullPath, bool encrypt)
        {
            var em = new EncryptionManager();

            // The lock and the existence check together mean an existing file is never
            // overwritten; the call returns without writing.
            lock (_thisLock)
            {
                var fi = new FileInfo(fullPath);
                if (fi.Exists) return;

                var contents = JsonConvert.SerializeObject(message);

                if (encrypt)
                {
                    var encryptedMessageString = em.Encrypt(contents);
                    using (var sw = new StreamWriter(fullPath, false))
                    {
                        sw.Write(encryptedMessageString);
                        sw.Close();
                    }
                }
                else
                {
                    using (var sw = new StreamWriter(fullPath, false))
                    {
                        sw.Write(contents);
                        sw.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads an offline file, decrypts it, deserializes it as JSON, submits it and deletes it.
        /// If submission or decryption throws, the error is logged and the file stays for the next
        /// tick, until the 7-day cleanup in CheckForOfflineFiles removes it.
        /// </summary>
        public static void ProcessMessageFile(string filePath, LordaFenIntegratorSettings settings)
        {
            var visiplex = new Visiplex();

            var em = new EncryptionManager();

            try
            {
                if (File.Exists(filePath))
                {
                    Debug.WriteLine("Processing offline file " + filePath);
                    using (var sr = new StreamReader(filePath))
                    {
                        var contents = sr.ReadToEnd();

                        var decryptedMessageString = em.Decrypt(contents);

                        var visiplexMsg = JsonConvert.DeserializeObject<VisiplexMessage>(decryptedMessageString);
                        // The reader is closed here so its open handle does not block the
                        // File.Delete calls below.
                        sr.Close();

                        // A file that deserializes to null, for example the text "null", is
                        // deleted without being submitted.
                        if (visiplexMsg == null)
                        {
                            Debug.WriteLine("File is null");
                            File.Delete(filePath);
                            return;
                        }

                        visiplex.SubmitMessagetoAPI(visiplexMsg, settings.LordaFenIntegratorAPIURL);
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("VBAuditorService",
                    "Error in ProcessAuditFile" + "\n\n" + Utilities.FormatException(ex) + "\n\nFile Path: " + filePath,
                    EventLogEntryType.Error);
            }
        }
    }

}
