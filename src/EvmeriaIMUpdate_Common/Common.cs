/*
 * Reads the host's registry values, checks the release in an XML config, controls Windows services
 * through sc, ends processes, edits INI and appSettings files, copies updates, downloads files and
 * runs SQL on SQL Server and PostgreSQL, reporting the run to the IMKeyDelivery web service.
 * Public members return a LoggingObjCollection, or a Tuple pairing a value with one, built by the
 * private helpers logged and run so that an exception becomes a failed entry and never escapes.
 * The config XDocument from readXMLconfig and the release type from checkVersion are what
 * getWebReference, downloadFiles, updateRegulatorConfig*, runCustomSQLFromXML and
 * runDownloadedPGSQLFiles filter on, so those two are read first. Values such as NatCode,
 * ClinSysID and InstallPath come from HKLM\SOFTWARE\Evmeria through hostValue, which throws when a
 * value is absent.
 */
using EvmeriaIMInstallerLte.IMKeyDeliveryAWS;
using Microsoft.Win32;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace EvmeriaIMUpdate_Common
{
    /// <summary>
    /// The steps that the updater runs. Every member catches its own exceptions and hands them
    /// back as a failed entry, named after the member, for the form to log.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// One log entry: the event name, its message, whether the step succeeded and the
        /// ReturnToDash flag given by the caller; every failure built by logged or run sets that
        /// flag from its own argument or to true.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            public bool Success { get; set; }
            public bool ReturnToDash { get; set; }
        }

        public class LoggingObjCollection : List<LoggingObj>
        {
            /// <summary>
            /// Shorthand used throughout so callers build an entry in one call; the base
            /// List.Add(LoggingObj) is still there for whole objects.
            /// </summary>
            public void Add(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash });
            }
        }

        /// <summary>
        /// Reads a value that the installed host keeps under HKLM\SOFTWARE\Evmeria; throws when it is missing.
        /// </summary>
        private static object hostValue(string name, string subKey = "")
        {
            // A missing subkey gives a null key, and the ?. below turns that into a null value, so
            // a missing key and a missing value both end in the same exception.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evmeria" + subKey))
            {
                object value = key?.GetValue(name);
                if (value == null)
                {
                    // The message names the full path and the value, and it becomes the failed
                    // entry's text in logged or run.
                    throw new Exception(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evmeria" + subKey + " has no " + name);
                }
                return value;
            }
        }

        /// <summary>
        /// Reads one value and logs it (or what describe makes of it), or logs the error and hands
        /// back the fallback.
        /// </summary>
        private static Tuple<T, LoggingObjCollection> logged<T>(string eventStr, Func<T> read, T fallback, bool returnToDash = true, Func<T, string> describe = null)
        {
            // A fresh collection per call, so each result carries only its own entry.
            LoggingObjCollection log = new LoggingObjCollection();
            try
            {
                T value = read();
                // A read that returns null makes value.ToString() throw, which the catch below
                // turns into a failed entry with the fallback, as if the read itself had failed.
                log.Add(eventStr, describe == null ? value.ToString() : describe(value), true, returnToDash);
                return Tuple.Create(value, log);
            }
            catch (Exception ex)
            {
                log.Add(eventStr, ex.Message, false, returnToDash);
                // The fallback (for example "unknown", 0 or an empty XDocument) lets the caller go
                // on; callers tell failure from success only by the entry's Success flag or by
                // comparing with that fallback.
                return Tuple.Create(fallback, log);
            }
        }

        /// <summary>
        /// Runs one command; an exception becomes a failed entry on the dashboard.
        /// </summary>
        private static LoggingObjCollection run(string eventStr, Action<LoggingObjCollection> body)
        {
            // The body adds its own success entries to log; on an exception the entries added
            // before the throw stay, followed by the failure.
            LoggingObjCollection log = new LoggingObjCollection();
            try
            {
                body(log);
            }
            catch (Exception ex)
            {
                // Every exception in a command is logged with returnToDash true, whatever the body
                // would have used.
                log.Add(eventStr, ex.Message, false, true);
            }
            return log;
        }

        /// <summary>
        /// The entries of a config section that belong to this release type.
        /// </summary>
        private static IEnumerable<XElement> entries(XDocument config, string section, string element, string releaseType)
        {
            // Only the argument is lowered, so a config's releasetype attribute matches only when
            // written in lower case; with releaseType "QA" an entry must say releasetype="qa".
            return config.Descendants(section).Elements(element).Where(el => (string)el.Attribute("releasetype") == releaseType.ToLower());
        }

        public static Tuple<string, LoggingObjCollection> getNatCode(bool returnToDash)
        {
            // NatCode must be stored as a string value; a DWORD makes the cast throw and the
            // result is "unknown".
            return logged("getNatCode", () => (string)hostValue("NatCode"), "unknown", returnToDash);
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID(bool returnToDash)
        {
            // Convert.ToInt32 accepts a DWORD or a numeric string; anything else fails and gives
            // 0, which callers then pass to getClinSysName and forClinSys as is.
            return logged("getClinSysID", () => Convert.ToInt32(hostValue("ClinSysID")), 0, returnToDash);
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            // Reads Name under ClinicalSystems\<id>, so ID 3 reads
            // HKLM\SOFTWARE\Evmeria\ClinicalSystems\3.
            return logged("getClinSysName", () => (string)hostValue("Name", @"\ClinicalSystems\" + clinSysID), "unknown");
        }

        public static Tuple<string, LoggingObjCollection> getClinSysShortName(int clinSysID)
        {
            return logged("getClinSysShortName", () => (string)hostValue("ShortName", @"\ClinicalSystems\" + clinSysID), "unknown");
        }

        public static Tuple<string, LoggingObjCollection> getOperatingSystem()
        {
            return logged("getOperatingSystem", () => Environment.OSVersion.VersionString, "unknown");
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            return logged("getUserName", () => Environment.UserName, "unknown");
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            return logged("getMachineName", () => Environment.MachineName, "unknown");
        }

        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            // The Windows session of this process, as a string, so that it is logged like the
            // other values.
            return logged("LogLMISessionID", () => Process.GetCurrentProcess().SessionId.ToString(), "unknown");
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            // ranAsAdminNoLogging never throws, so this entry is always a success; its message is
            // "True" or "False".
            return logged("ranAsAdmin", ranAsAdminNoLogging, false);
        }

        public static bool ranAsAdminNoLogging()
        {
            try
            {
                // IsInRole is true only while the token is elevated, so an administrator running
                // without elevation gets false.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // Any failure to read the identity counts as not an administrator.
                return false;
            }
        }

        /// <summary>
        /// Every run appends to the log; one that has grown past 5 MB is deleted.
        /// </summary>
        public static void removeLogFile(string folder)
        {
            try
            {
                // Only *.log files directly in folder are checked; subfolders are not searched.
                foreach (string logFile in Directory.GetFiles(folder, "*.log"))
                {
                    // 5 * 1024 * 1024 is 5,242,880 bytes; a file of exactly that size stays.
                    if (new FileInfo(logFile).Length > 5 * 1024 * 1024)
                    {
                        File.Delete(logFile);
                    }
                }
            }
            catch
            {
                //The log stays
            }
        }

        /// <summary>
        /// Loads configName.xml from the program's folder; an empty document when it can't.
        /// </summary>
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string configName)
        {
            // The config sits beside the executable: configName "update" loads update.xml from
            // AppDomain's BaseDirectory, whatever the working folder is.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configName + ".xml");
            // The empty XDocument fallback has no elements, so every later Descendants query on it
            // finds nothing; returnToDash is false for this entry.
            return logged("readXMLconfig", () => XDocument.Load(path), new XDocument(), false, config => productName + " read " + path);
        }

        /// <summary>
        /// The release type of the config's version entry whose number is this product's.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> checkVersion(string productVersion, XDocument config, bool qa)
        {
            return logged("checkVersion", () =>
            {
                // Versions are compared as whole strings, so "1.2" does not match "1.2.0".
                XElement version = config.Descendants("versions").Elements("version").FirstOrDefault(el => (string)el.Attribute("number") == productVersion);
                if (version != null)
                {
                    // A version entry without a releasetype attribute gives null here and the
                    // ToLower throws, making the result "" with a failed entry.
                    return ((string)version.Attribute("releasetype")).ToLower();
                }
                if (qa)
                {
                    // A QA run of an unlisted version is treated as release type "qa" instead of
                    // failing.
                    return "qa";
                }
                // The fallback "" then matches no entries in the later config queries.
                throw new Exception("Version " + productVersion + " is not listed in the config");
            }, "", false, type => productVersion + " runs as a " + type + " release");
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string releaseType)
        {
            // The first webreference of the release type wins; an entry without url is treated
            // like none and throws.
            return logged("getWebReference", () => (string)entries(config, "webreferences", "webreference", releaseType).FirstOrDefault()?.Attribute("url")
                ?? throw new Exception("No webreference for release type " + releaseType), "");
        }

        /// <summary>
        /// Reports the run to IMKeyDelivery, at webReference when that is an absolute URL.
        /// </summary>
        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference)
        {
            return logged("IMKeyDeliverySuccess", () =>
            {
                using (IMKeyDeliveryService service = new IMKeyDeliveryService())
                {
                    // An empty or relative webReference leaves the proxy's default URL from its
                    // constructor in place.
                    if (Uri.IsWellFormedUriString(webReference, UriKind.Absolute))
                    {
                        service.Url = webReference;
                    }
                    // The service answers with a bool; false is turned into an exception so that
                    // the run is logged as failed and the result is false.
                    if (!service.InstallResult(natCode, clinSysID, installerVersion, message, result))
                    {
                        throw new Exception(service.Url + " did not accept the report");
                    }
                    return true;
                }
            }, false, false);
        }

        /// <summary>
        /// Runs Windows' sc with these arguments and hands back what it printed.
        /// </summary>
        private static string sc(string arguments)
        {
            // Output is redirected so that it can be parsed; without UseShellExecute false the
            // redirect is not allowed.
            ProcessStartInfo start = new ProcessStartInfo("sc", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps sc from blocking on a full output
                // pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs an sc command that answers SUCCESS, and logs its answer.
        /// </summary>
        private static void scCommand(string eventStr, string arguments, LoggingObjCollection log)
        {
            string output = sc(arguments);
            // Success is judged only by the word SUCCESS in sc's text, so the whole output becomes
            // the message either way.
            log.Add(eventStr, output, output.Contains("SUCCESS"), true);
        }

        /// <summary>
        /// The word on the STATE line of sc query; MISSING when sc answers 1060 (no such service).
        /// </summary>
        private static string serviceState(string name)
        {
            string output = sc("query \"" + name + "\"");
            // For output "STATE : 4 RUNNING" the group is RUNNING; output with no STATE line gives
            // "", which equals no state that callers wait for.
            return output.Contains("FAILED 1060") ? "MISSING" : Regex.Match(output, @"STATE\s+:\s+\d+\s+(\w+)").Groups[1].Value;
        }

        /// <summary>
        /// Polls the service each second, up to seconds, until it is in that state.
        /// </summary>
        private static bool waitForState(string name, string state, int seconds)
        {
            // The state is checked before any sleep, so with seconds 0 it is queried once; with
            // seconds 3 it is queried up to four times over about three seconds.
            for (int waited = 0; serviceState(name) != state; waited++)
            {
                if (waited >= seconds)
                {
                    return false;
                }
                Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Stops the service and waits up to seconds for it, then pauses; a missing or stopped one is left.
        /// </summary>
        public static LoggingObjCollection StopService(string name, int seconds, int pauseMs)
        {
            return run("StopService", log =>
            {
                // Both checks test serviceState's words exactly, so any other answer, including
                // "", goes on to the stop.
                string state = serviceState(name);
                if (state == "MISSING" || state == "STOPPED")
                {
                    log.Add("StopService", name + (state == "MISSING" ? " does not exist" : " is already stopped"), true, true);
                    return;
                }
                // The stop's output is only kept for the exception message, since the wait below
                // decides success.
                string output = sc("stop \"" + name + "\"");
                if (!waitForState(name, "STOPPED", seconds))
                {
                    throw new Exception(name + " did not stop within " + seconds + " seconds: " + output);
                }
                // pauseMs gives time after STOPPED before the caller goes on; UninstallService and
                // restartPostGres pass 0.
                Thread.Sleep(pauseMs);
                log.Add("StopService", name + " stopped", true, true);
            });
        }

        /// <summary>
        /// Lets a stop under way finish, starts the service and waits up to startWaitSeconds for it.
        /// </summary>
        public static LoggingObjCollection StartService(string name, int stopWaitSeconds, int startWaitSeconds)
        {
            return run("StartService", log =>
            {
                // Starting a service that is still stopping fails, so the stop is allowed to
                // finish first; if it doesn't within stopWaitSeconds the start is tried anyway.
                if (serviceState(name) == "STOP_PENDING")
                {
                    waitForState(name, "STOPPED", stopWaitSeconds);
                }
                string output = sc("start \"" + name + "\"");
                if (!waitForState(name, "RUNNING", startWaitSeconds))
                {
                    throw new Exception(name + " did not start within " + startWaitSeconds + " seconds: " + output);
                }
                log.Add("StartService", name + " is running", true, true);
            });
        }

        public static LoggingObjCollection checkServiceStatus(string name, int seconds)
        {
            return run("checkServiceStatus", log =>
            {
                // Only waits; a service that isn't running is logged as a failure and never
                // started here.
                bool running = waitForState(name, "RUNNING", seconds);
                log.Add("checkServiceStatus", name + (running ? " is running" : " is not running after " + seconds + " seconds"), running, true);
            });
        }

        /// <summary>
        /// Waits up to seconds for the service to run; when it doesn't, starts it and waits startWaitMs more.
        /// </summary>
        private static LoggingObjCollection ensureRunning(string eventStr, string name, int seconds, int startWaitMs)
        {
            return run(eventStr, log =>
            {
                string started = "";
                // With seconds 0 this is a single check, as checkA3Status uses it.
                if (!waitForState(name, "RUNNING", seconds))
                {
                    started = sc("start \"" + name + "\"");
                }
                // startWaitMs is turned into whole seconds by integer division, so 60000 gives 60
                // and anything under 1000 gives 0, one single check.
                bool running = waitForState(name, "RUNNING", startWaitMs / 1000);
                // For a service that had to be started and came up, the message reads "<name> was
                // started and is running"; on failure it carries sc's start output.
                log.Add(eventStr, name + (started == "" ? "" : " was started and") + (running ? " is running" : " did not start: " + started), running, true);
            });
        }

        public static LoggingObjCollection checkServiceStatusFinal(string name, int seconds, int startWaitMs)
        {
            return ensureRunning("checkServiceStatusFinal", name, seconds, startWaitMs);
        }

        /// <summary>
        /// The A3 service must run: it is started when it doesn't and has 60 s to come up.
        /// </summary>
        public static LoggingObjCollection checkA3Status()
        {
            // A3's state is checked once, then it is started and polled for up to 60 seconds.
            return ensureRunning("checkA3Status", "A3", 0, 60000);
        }

        public static LoggingObjCollection disableService(string name)
        {
            // In sc's syntax the space after "start=" is required, as are those after binPath= in
            // InstallService.
            return run("disableService", log => scCommand("disableService", "config \"" + name + "\" start= disabled", log));
        }

        public static LoggingObjCollection UninstallService(string name)
        {
            return run("UninstallService", log =>
            {
                // The stop's entries come first; a service that does not stop in 30 seconds throws
                // and the delete is not attempted.
                log.AddRange(StopService(name, 30, 0));
                // sc delete only marks a service for deletion, so the name may stay registered
                // while something still holds it open.
                scCommand("UninstallService", "delete \"" + name + "\"", log);
            });
        }

        /// <summary>
        /// "true" or "false", or the error's message when sc can't be asked.
        /// </summary>
        public static string checkServiceExists(string name)
        {
            try
            {
                // Any sc answer other than the 1060 error counts as existing, including one whose
                // state can't be parsed.
                return (serviceState(name) != "MISSING").ToString().ToLower();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static LoggingObjCollection InstallService(string name, string exePath)
        {
            // The service is created to start automatically; the exe path is quoted so that paths
            // with spaces work.
            return run("InstallService", log => scCommand("InstallService", "create \"" + name + "\" binPath= \"" + exePath + "\" start= auto", log));
        }

        /// <summary>
        /// Stops and starts again the service whose name starts with postgresql.
        /// </summary>
        public static LoggingObjCollection restartPostGres()
        {
            return run("restartPostGres", log =>
            {
                // The first service whose name starts with postgresql in sc's list is used, in any
                // case, running or not; with two versions installed only that first one is
                // restarted.
                Match service = Regex.Match(sc("query state= all"), @"SERVICE_NAME:\s*(postgresql\S*)", RegexOptions.IgnoreCase);
                if (!service.Success)
                {
                    throw new Exception("No postgresql service is installed");
                }
                // Each stop and start gets 60 seconds; a stop that times out throws and the start
                // is not attempted.
                log.AddRange(StopService(service.Groups[1].Value, 60, 0));
                log.AddRange(StartService(service.Groups[1].Value, 60, 60));
            });
        }

        /// <summary>
        /// Ends the processes of that name: at once with onlyKill 1; with 0 they are asked to close
        /// first, and what is left after 10 s is killed.
        /// </summary>
        public static LoggingObjCollection KillProcess(string name, int onlyKill)
        {
            return run("KillProcess", log =>
            {
                // The array is taken once, so processes started after this call are neither asked
                // nor killed.
                Process[] processes = Process.GetProcessesByName(name);
                if (onlyKill == 0)
                {
                    // One deadline for all processes: with three processes they share the 10
                    // seconds rather than getting 10 each.
                    DateTime deadline = DateTime.Now.AddSeconds(10);
                    foreach (Process process in processes)
                    {
                        // CloseMainWindow only posts a close request, and does nothing for a
                        // process without a main window, which then is killed after the wait.
                        process.CloseMainWindow();
                    }
                    foreach (Process process in processes)
                    {
                        // Math.Max keeps the timeout from going negative once the deadline has
                        // passed, so later processes are waited on for 0 ms and then killed below.
                        process.WaitForExit(Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds));
                    }
                }
                // Processes that closed on request are skipped; any other onlyKill value than 0
                // goes straight to this kill.
                foreach (Process process in processes.Where(process => !process.HasExited))
                {
                    process.Kill();
                }
                // The count includes processes that closed themselves, not only those killed.
                log.Add("KillProcess", processes.Length == 0 ? name + " is not running" : "Ended " + processes.Length + " " + name + " process(es)", true, true);
            });
        }

        /// <summary>
        /// Sets entry (key=value) in [section] of the INI file; a key that isn't there is added
        /// (with its section) only when addIfMissing is "1".
        /// </summary>
        public static LoggingObjCollection ModifyINI(string path, string addIfMissing, string section, string entry)
        {
            return run("ModifyINI", log =>
            {
                // A missing file starts as an empty list, so with addIfMissing "1" it is created
                // holding just the section and entry.
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // The key is the text before the first =, so entry "Port = 5432" updates a line
                // "port=1" because keys compare case-insensitively.
                string key = entry.Split('=')[0].Trim();
                // Headers match case-insensitively and the first one wins when a section appears
                // twice.
                int start = lines.FindIndex(line => line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                // The section ends at the next line starting with [ or at the end of the file.
                int end = start < 0 ? lines.Count : lines.FindIndex(start + 1, line => line.TrimStart().StartsWith("["));
                end = end < 0 ? lines.Count : end;
                // Trailing blank lines are stepped over so an added entry goes right after the
                // section's last line: for ["[A]","x=1","","[B]"], end goes from 3 to 2 and "y=2"
                // lands before the blank line.
                while (end > start + 1 && lines[end - 1].Trim() == "")
                {
                    end--;
                }
                // Only the lines between the header and end are searched, so the same key in
                // another section is not touched; the count is 0 when the section is empty.
                int found = start < 0 ? -1 : lines.FindIndex(start + 1, end - start - 1, line => line.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (found >= 0)
                {
                    lines[found] = entry;
                }
                else if (addIfMissing == "1")
                {
                    if (start < 0)
                    {
                        // A new section is appended at the end of the file, and end moves past its
                        // header so the entry follows it.
                        lines.Add("[" + section + "]");
                        end = lines.Count;
                    }
                    lines.Insert(end, entry);
                }
                else
                {
                    // With addIfMissing anything but "1" a missing key is logged as a success and
                    // the file is not rewritten.
                    log.Add("ModifyINI", key + " is not in [" + section + "] of " + path + ", left as it is", true, true);
                    return;
                }
                // The whole file is rewritten, with the system's default line endings and
                // encoding.
                File.WriteAllLines(path, lines);
                log.Add("ModifyINI", (found >= 0 ? "Set " : "Added ") + entry + " in [" + section + "] of " + path, true, true);
            });
        }

        public static LoggingObjCollection DeleteFile(string folder, string file)
        {
            return run("DeleteFile", log =>
            {
                string path = Path.Combine(folder, file);
                bool existed = File.Exists(path);
                // File.Delete does not throw for a missing file, so a file that isn't there is
                // still a success.
                File.Delete(path);
                log.Add("DeleteFile", path + (existed ? " deleted" : " does not exist"), true, true);
            });
        }

        /// <summary>
        /// Starts the program with both parameters, then sleeps sleepMs.
        /// </summary>
        public static LoggingObjCollection executeExecutable(string path, string param1, string param2, int sleepMs)
        {
            return run("executeExecutable", log =>
            {
                // Trim drops the space left when either parameter is empty, so "" and "/s" give
                // "/s".
                string arguments = (param1 + " " + param2).Trim();
                // The process is not waited on; sleepMs is the only time it gets before the next
                // step, and the entry says only that it was started.
                Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false }).Dispose();
                Thread.Sleep(sleepMs);
                log.Add("executeExecutable", "Started " + path + " " + arguments, true, true);
            });
        }

        /// <summary>
        /// Fetches each download of the release that is for every system or for this one.
        /// </summary>
        public static LoggingObjCollection downloadFiles(XDocument config, string releaseType, string system)
        {
            LoggingObjCollection log = new LoggingObjCollection();
            foreach (XElement download in entries(config, "downloads", "download", releaseType))
            {
                // Every download is expected to have url and destination; a missing destination
                // makes that download's run fail.
                string url = (string)download.Attribute("url");
                string destination = (string)download.Attribute("destination");
                string only = (string)download.Attribute("system") ?? "";
                if (only != "" && !only.Equals(system, StringComparison.OrdinalIgnoreCase))
                {
                    // Skipped downloads are successes with returnToDash false.
                    log.Add("downloadFiles", "Skipped " + url + ", it is for " + only, true, false);
                    continue;
                }
                // Each download runs on its own, so one failure is logged and the next download is
                // still fetched.
                log.AddRange(run("downloadFiles", downloaded =>
                {
                    // The destination's folder is created first, as DownloadFile does not create
                    // folders.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, destination);
                    }
                    downloaded.Add("downloadFiles", "Downloaded " + url + " to " + destination, true, true);
                }));
            }
            return log;
        }

        /// <summary>
        /// Sets the config's settings, NATCODE replaced by code, in the appSettings of each
        /// regulator .exe.config of that type.
        /// </summary>
        private static LoggingObjCollection updateRegulatorConfig(string eventStr, string type, XDocument config, string releaseType, string code)
        {
            return run(eventStr, log =>
            {
                // type picks between the regulator and lte entries, as the two public wrappers
                // below pass.
                List<XElement> regulators = entries(config, "regulatorconfigs", "regulatorconfig", releaseType).Where(el => (string)el.Attribute("type") == type).ToList();
                if (regulators.Count == 0)
                {
                    throw new Exception("No " + type + " regulatorconfig for release type " + releaseType);
                }
                foreach (XElement regulator in regulators)
                {
                    string path = (string)regulator.Attribute("path");
                    // Each regulator file is loaded and saved whole; one that fails to load stops
                    // the files after it.
                    XDocument regulatorConfig = XDocument.Load(path);
                    XElement appSettings = regulatorConfig.Root.Element("appSettings");
                    if (appSettings == null)
                    {
                        appSettings = new XElement("appSettings");
                        regulatorConfig.Root.Add(appSettings);
                    }
                    foreach (XElement setting in regulator.Elements("setting"))
                    {
                        string key = (string)setting.Attribute("key");
                        // An existing add element with that key is updated in place; otherwise a
                        // new one is appended.
                        XElement add = appSettings.Elements("add").FirstOrDefault(el => (string)el.Attribute("key") == key);
                        if (add == null)
                        {
                            add = new XElement("add", new XAttribute("key", key));
                            appSettings.Add(add);
                        }
                        add.SetAttributeValue("value", ((string)setting.Attribute("value")).Replace("NATCODE", code));
                    }
                    // The file is saved after all settings of its entry are set.
                    regulatorConfig.Save(path);
                    log.Add(eventStr, "Updated " + path, true, true);
                }
            });
        }

        public static LoggingObjCollection updateRegulatorLteConfigAWS(XDocument config, string releaseType, string code)
        {
            return updateRegulatorConfig("updateRegulatorLteConfigAWS", "lte", config, releaseType, code);
        }

        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument config, string releaseType, string code)
        {
            return updateRegulatorConfig("updateRegulatorConfigAWS", "regulator", config, releaseType, code);
        }

        /// <summary>
        /// Copies every file of InstallPath/Updates/releaseType/component over InstallPath/component.
        /// </summary>
        private static LoggingObjCollection installComponent(string eventStr, string component, string releaseType)
        {
            return run(eventStr, log =>
            {
                // InstallPath is read on each call, so a missing value fails the component before
                // any file is copied.
                string installPath = (string)hostValue("InstallPath");
                string source = Path.Combine(installPath, "Updates", releaseType, component);
                string target = Path.Combine(installPath, component);
                // Only the top-level files are copied; subfolders of the source are left out, and
                // a missing source throws here before target is created.
                string[] files = Directory.GetFiles(source);
                Directory.CreateDirectory(target);
                foreach (string file in files)
                {
                    // Existing files of the same name are overwritten; files in target that the
                    // update doesn't have stay.
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }
                log.Add(eventStr, "Copied " + files.Length + " files from " + source + " to " + target, true, true);
            });
        }

        public static LoggingObjCollection evmeriaADC(string releaseType)
        {
            return installComponent("evmeriaADC", "ADC", releaseType);
        }

        public static LoggingObjCollection evmeriaGuardian(string releaseType)
        {
            return installComponent("evmeriaGuardian", "Guardian", releaseType);
        }

        /// <summary>
        /// Whether a customsql or pgsqlfile entry is for every clinical system or for this one.
        /// </summary>
        private static bool forClinSys(XElement entry, int clinSysID)
        {
            string only = (string)entry.Attribute("clinsysid") ?? "";
            // IDs compare as strings, so clinsysid="03" does not match ID 3.
            return only == "" || only == clinSysID.ToString();
        }

        /// <summary>
        /// The host's SQL Server connection string, opened once to prove its login; "" when it fails.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            return logged("checkSQLLogin", () =>
            {
                string connectionString = (string)hostValue("SQLConnectionString");
                // The connection is only opened and closed to prove the login; callers open their
                // own.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                }
                return connectionString;
            }, "", true, connectionString => "Logged in to " + new SqlConnectionStringBuilder(connectionString).DataSource);
        }

        /// <summary>
        /// Runs, in order, the customsql entries of the release with that name for this clinical system.
        /// </summary>
        public static LoggingObjCollection runCustomSQLFromXML(XDocument config, string releaseType, string name, int clinSysID)
        {
            return run("runCustomSQLFromXML", log =>
            {
                // Entries run in document order, as filtered here.
                List<XElement> sqls = entries(config, "customsql", "sql", releaseType).Where(el => (string)el.Attribute("name") == name && forClinSys(el, clinSysID)).ToList();
                if (sqls.Count == 0)
                {
                    throw new Exception("No customsql named " + name + " for release type " + releaseType + " and ClinSysID " + clinSysID);
                }
                Tuple<string, LoggingObjCollection> login = checkSQLLogin();
                log.AddRange(login.Item2);
                // A failed login has already added its failed entry above, so the run just returns
                // without throwing another.
                if (login.Item1 == "")
                {
                    return;
                }
                using (SqlConnection connection = new SqlConnection(login.Item1))
                {
                    connection.Open();
                    foreach (XElement sql in sqls)
                    {
                        using (SqlCommand command = new SqlCommand(sql.Value, connection))
                        {
                            // Each entry's text is one batch; a failing batch throws and stops
                            // those after it, while earlier ones stay applied.
                            command.ExecuteNonQuery();
                        }
                        log.Add("runCustomSQLFromXML", "Ran " + name + ": " + sql.Value, true, true);
                    }
                }
            });
        }

        /// <summary>
        /// Runs each pgsqlfile of the release for this clinical system on PostgreSQL at that port. A
        /// failing file stops the rest, except in a QA run, which goes on so that testers see every failure.
        /// </summary>
        public static LoggingObjCollection runDownloadedPGSQLFiles(XDocument config, string releaseType, string clinSysName, int clinSysID, bool qa, int port)
        {
            return run("runDownloadedPGSQLFiles", log =>
            {
                // The port argument replaces the stored connection string's port, so the same
                // login reaches a server on another port.
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder((string)hostValue("PGConnectionString")) { Port = port };
                using (NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    // Files run in document order over one connection.
                    foreach (XElement file in entries(config, "pgsqlfiles", "pgsqlfile", releaseType).Where(el => forClinSys(el, clinSysID)))
                    {
                        string path = (string)file.Attribute("path");
                        try
                        {
                            // The whole file is sent as a single command.
                            using (NpgsqlCommand command = new NpgsqlCommand(File.ReadAllText(path), connection))
                            {
                                command.ExecuteNonQuery();
                            }
                            log.Add("runDownloadedPGSQLFiles", "Ran " + path + " for " + clinSysName, true, true);
                        }
                        catch (Exception ex)
                        {
                            // A failed file is logged and, unless in QA, ends the loop; files
                            // already run are not undone.
                            log.Add("runDownloadedPGSQLFiles", path + " failed for " + clinSysName + ": " + ex.Message + (qa ? "" : ". The files after it are not run"), false, true);
                            if (!qa)
                            {
                                break;
                            }
                        }
                    }
                }
            });
        }
    }
}
