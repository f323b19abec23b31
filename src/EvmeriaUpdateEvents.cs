/*
 * Runs an unattended update on a background worker, driven by command elements in an XML
 * configuration, and reports the outcome. The Load handler reads command-line flags, site
 * identifiers and the configuration, then starts the worker. The worker gathers machine details,
 * runs each matching command in document order, reports to a web service with retries, shows a
 * summary and exits the application. Steps report through Logging, directly or through LoggingCol,
 * which writes a log file and, on failure, clears Result and installSuccess and raises errorCount.
 * The worker touches controls only through Invoke, via setProgress or inline delegates.
 */
using EvmeriaIMUpdate_Common;
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Services;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace BradaVel
{
    public partial class EvmeriaUpdateEvents : Form
    {

        //Global vars
        private string releaseType = "unknown";
        /// <summary>
        /// Set by Common.LogLMISessionID on the worker and stays "unknown" until then.
        /// </summary>
        private string LogLMISessionName = "unknown";
        private bool ranAsAdmin;
        /// <summary>
        /// Overall outcome: starts true, and only Logging sets it false, on any entry whose success
        /// flag is false. WebServiceUpdate passes it to the web service and picks the window title
        /// from it.
        /// </summary>
        private bool Result = true;
        /// <summary>
        /// Read in Load and then remapped there, so the worker and every command that takes an ID
        /// see the remapped value.
        /// </summary>
        private int ClinSysID;
        /// <summary>
        /// Substituted for the text NATCODE in modifyini values and suffixed with _PRC for the Lte
        /// config update.
        /// </summary>
        private string NatCode = "unknown";

        private string userName = "unknown";
        private string machineName = "unknown";
        /// <summary>
        /// Product version plus a fixed suffix, built in Load; it is sent with each delivery
        /// attempt in WebServiceUpdate.
        /// </summary>
        private string InstallerVersion = "version unknown";

        /// <summary>
        /// Dashboard text: Logging appends "event: message | " for each entry that has returnToDash
        /// set, and WebServiceUpdate sends the result.
        /// </summary>
        private string returnMessage;
        /// <summary>
        /// Gathers failed entries that Logging appends to an existing log file; the final summary
        /// writes it to the log only when Result is false.
        /// </summary>
        private string errorMessages;

        /// <summary>
        /// True when any command-line argument contains "qateam" in any case; passed to
        /// checkVersion and runDownloadedPGSQLFiles.
        /// </summary>
        private bool QA;
        /// <summary>
        /// Loaded in Load and loaded again by the worker, which overwrites it before any command
        /// runs.
        /// </summary>
        private XDocument Config;

        //Variable to hold possible clinical system names
        private string ClinSysName = "unknown";

        /// <summary>
        /// Stays "UNKNOWN" when the configuration has no root element, since getWebReference is
        /// then never called; passed to IMKeyDeliverySuccess.
        /// </summary>
        private string webReference = "UNKNOWN";
        /// <summary>
        /// Set only by a setsqlconnectionstring command.
        /// </summary>
        private string connectionString = "UNKNOWN";

        /// <summary>
        /// Number of failed entries logged this run; it appears in the final message when
        /// installSuccess is false.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Cleared together with Result in Logging; chooses between the two final progress
        /// messages.
        /// </summary>
        private bool installSuccess = true;

        private string osDetails = "UNKNOWN";

        /// <summary>
        /// Compared case-insensitively with value1 of executeexecutableifnotfoundbysystem commands
        /// to decide whether that command applies.
        /// </summary>
        private string shortSysName = "UNKNOWN";


        /// <summary>
        /// Builds the controls; all run-time work starts from the Load handler that
        /// InitializeComponent wires up.
        /// </summary>
        public EvmeriaUpdateEvents()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up flags, identifiers and release type in this order, then hands over to the
        /// worker; everything after RunWorkerAsync happens off the UI thread.
        /// </summary>
        private void EvmeriaUpdateEvents_Load(object sender, EventArgs e)
        {
            // Removes the title-bar buttons, so the window has no close button and is closed only
            // by the Application.Exit calls at the end of the run.
            ControlBox = false;

            string argsString = "";

            // GetCommandLineArgs puts the program path first, so it is checked too; an argument
            // such as "/QATeam" turns QA on.
            foreach (string commandLineArg in Environment.GetCommandLineArgs())
            {
                argsString += commandLineArg;

                if (commandLineArg.ToLower().Contains("qateam"))
                {
                    QA = true;
                    // Appended once per matching argument, so two matching arguments give " - QA -
                    // QA" in the title.
                    this.Text += " - QA";
                }

            }

            // Alpha 150 and 200 out of 255 make the panels partly see-through white over the
            // stretched background image.
            WellBeingSidePanel.BackColor = Color.FromArgb(150, 255, 255, 255);
            AutomatedInstallPanel.BackColor = Color.FromArgb(200, 255, 255, 255);

            // returnToDash is false, so this marker goes to the log file only and not into
            // returnMessage.
            Logging("Installer", "-------------------STARTED-------------------", true, false);

            InstallerVersion = Application.ProductVersion + " - Evmeria Regulator TLS 1.2 Update";
            Logging("Installer", InstallerVersion, true, false);

            //See if we ran as admin
            ranAsAdmin = Common.ranAsAdminNoLogging();

            // Each Common call returns its value together with a collection of log entries; the
            // value is stored and the entries replayed through LoggingCol, so a failure inside
            // Common counts against Result.
            Tuple<string, Common.LoggingObjCollection> retNatCode = Common.getNatCode(false);
            NatCode = retNatCode.Item1;
            LoggingCol(retNatCode.Item2);

            Tuple<int, Common.LoggingObjCollection> retClinSysID = Common.getClinSysID(false);
            ClinSysID = retClinSysID.Item1;
            LoggingCol(retClinSysID.Item2);

            //Fix issue when host is reinstalled without uninstalling
            if (ClinSysID == 20 || ClinSysID == 27)
            {
                // Worked example: an ID of 20 or 27 becomes 27; 19, 22 or 23 becomes 23; 9, 14, 26
                // or 28 becomes 28; any other ID is kept. This runs before the worker starts,
                // which logs and uses ClinSysID.
                ClinSysID = 27;
            }
            else if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23)
            {
                ClinSysID = 23;
            }
            else if (ClinSysID == 9 || ClinSysID == 14 || ClinSysID == 26 || ClinSysID == 28)
            {
                ClinSysID = 28;
            }

            //Read xml to set entitytype etc.
            Tuple<XDocument, Common.LoggingObjCollection> retDoc = Common.readXMLconfig(Application.ProductName, "BradaVel");
            // Read here so checkVersion can set releaseType before the worker starts; the worker
            // reads both again.
            Config = retDoc.Item1;
            LoggingCol(retDoc.Item2);

            //Work out if this is a live/beta/alpha/other product
            Tuple<string, Common.LoggingObjCollection> retChkVer = Common.checkVersion(Application.ProductVersion, Config, QA);
            releaseType = retChkVer.Item1;
            LoggingCol(retChkVer.Item2);

            // The handler returns right after this, leaving the UI thread free to repaint while
            // the worker does the rest.
            AutomatedInstallEventsWorker.RunWorkerAsync();

        }

        /// <summary>
        /// Refresh repaints the label at once rather than waiting for the next paint message. The
        /// worker calls this, so the label is changed on the UI thread.
        /// </summary>
        private void setProgress(string text)
        {
            // Invoke waits for the UI thread to run the delegate, so the worker does not go on
            // until the label shows the new text.
            Invoke((MethodInvoker)delegate
            {
                InstallProgressLabel.Text = text;
                InstallProgressLabel.Refresh();
            });
        }

        /// <summary>
        /// Reports the run to the key-delivery web service, then logs the overall result and sets
        /// the window title. The worker calls it once, after the commands and the timing entry.
        /// </summary>
        private void WebServiceUpdate()
        {
            bool IMKeyDeliveryResult = false;

            try
            {

                // Up to three attempts: the loop stops at the first true result or when retryCount
                // reaches zero. Each failed attempt, including the last, waits 30 seconds, so
                // three failures add 90 seconds before the summary.
                int retryCount = 3;
                while (!IMKeyDeliveryResult && retryCount > 0)
                {
                    // The message is returnMessage with apostrophes removed and line breaks turned
                    // into " | ", then " END." appended; for example "Note: it's done" becomes
                    // "Note: its done END.".
                    Tuple<bool, Common.LoggingObjCollection> retKeyDeliverySuccess = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    IMKeyDeliveryResult = retKeyDeliverySuccess.Item1;
                    LoggingCol(retKeyDeliverySuccess.Item2);

                    retryCount -= 1;
                    if (!IMKeyDeliveryResult)
                    {
                        Thread.Sleep(30000);
                    }
                }

                // The boolean text is mapped, so True is logged as "SUCCESS" and False as "FAILED
                // check log".
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);

                // The success title is always set first and replaced just below when Result is
                // false.
                Invoke((MethodInvoker)delegate { Text = Application.ProductName + " - Install completed successfully!"; });

                if (!Result)
                {

                    // Writes the gathered failures back into the log as one summary entry after
                    // the overall result.
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    Invoke((MethodInvoker)delegate { Text = "EvmeriaIMInstallerLte - completed with ERRORS!"; });


                }

            }
            catch
            {
                // Any exception in this method ends the application from the UI thread.
                Invoke((MethodInvoker)delegate
                {
                    Application.Exit();
                    Close();
                });
            }

        }

        /// <summary>
        /// Writes one entry to EvmeriaIMInstallerLte.log in the startup folder, optionally adds it
        /// to the dashboard text, and records failure state. Any exception from the file write is
        /// swallowed.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {

            try
            {

                // The file name is fixed and lives next to the executable, so every run appends to
                // the same file.
                string logFile = Application.StartupPath + "\\EvmeriaIMInstallerLte.log";

                //No log file exits, start a new one
                if (!(File.Exists(logFile)))
                {
                    // When the file is missing it is created with a start line and this entry;
                    // this branch writes the entry without the ***FAILED*** marker and does not
                    // add to errorMessages, whatever success is.
                    using (StreamWriter newLogFile = File.CreateText(logFile))
                    {
                        newLogFile.WriteLine(DateTime.Now + " - Log started");
                        newLogFile.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                }
                else
                {

                    // AppendText opens the existing file for each entry and the using block closes
                    // it again, so nothing stays open between calls.
                    using (StreamWriter w = File.AppendText(logFile))
                    {

                        if (success)
                        {
                            w.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            // A failure is also added to errorMessages, which the final summary
                            // writes out.
                            w.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);

                            // Each failure starts on a new line after a dashed separator, followed
                            // by the timestamp, event and marked message.
                            errorMessages += Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }
                    }

                }
            }
            catch
            {
                //Can't log this time
            }

            // This runs even when the file write failed, so the dashboard text, Result and the
            // error count do not depend on the log being writable.
            if (returnToDash)
            {

                // Messages over 200 characters are cut to 200 plus "...". A 250-character message
                // becomes 203 characters.
                if (messageStr.Length > 200)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }

                // The possibly shortened text is appended with a trailing " | "; for example event
                // NatCode with message ABC adds "NatCode: ABC | ".
                returnMessage += eventStr + ": " + messageStr + " | ";

                if (messageStr.Length > 3980)
                {
                    messageStr = messageStr.Substring(0, 3980);
                }

            }
            // Any failed entry clears Result and raises errorCount, whether or not it also goes to
            // the dashboard.
            if (!success)
            {
                // Result and installSuccess only ever go from true to false; nothing in the shown
                // code sets them back.
                Result = false;
                installSuccess = false;
                errorCount++;
            }


        }

        /// <summary>
        /// Replays entries collected inside Common through Logging in their stored order, so they
        /// reach the file, the dashboard text and the failure count exactly as direct calls would.
        /// </summary>
        private void LoggingCol(Common.LoggingObjCollection loggingCol)
        {


            // ToList takes a snapshot of the collection before the loop starts.
            foreach (Common.LoggingObj item in loggingCol.ToList())
            {
                Logging(item.EventStr, item.MessageStr, item.Success, item.ReturnToDash);

            }

        }

        /// <summary>
        /// Worker body: gathers and logs machine details, reloads the configuration, runs the
        /// matching commands, times them, reports to the web service, shows the summary, pauses,
        /// then exits the application.
        /// </summary>
        private void AutomatedInstallEventsWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            // Default value, replaced by 32BIT on a 32-bit OS or by 7UP when the 64-bit path below
            // exists; it is logged and passed to downloadFiles.
            string SystemString = "COKE";

            if (!(Environment.Is64BitOperatingSystem))
            {
                SystemString = "32BIT";
            }
            else if (File.Exists(@"C:\Program Files (x86)\Selvoto\EDT\Evmeria.Orpheus.Service.Regulator.Lte.exe"))
            {
                SystemString = "7UP";
            }


            // Timing is read after the commands, before the web report and the final pause, so
            // the reported minutes leave those out.
            DateTime TSStart = DateTime.Now;


            // Called with the same folder Logging writes into, before the first logged entry of
            // the worker.
            Common.removeLogFile(Application.StartupPath);


            setProgress("Gathering information...");
            // returnToDash is true, so these details go into returnMessage and from there into the
            // web report.
            Logging("NatCode", NatCode, true, true);

            Logging("ClinSysID", ClinSysID.ToString(), true, true);

            // The name and short name are looked up from the remapped ClinSysID.
            Tuple<string, Common.LoggingObjCollection> retClinSysName = Common.getClinSysName(ClinSysID);
            ClinSysName = retClinSysName.Item1;
            LoggingCol(retClinSysName.Item2);

            Tuple<string, Common.LoggingObjCollection> retClinSysShortName = Common.getClinSysShortName(ClinSysID);
            shortSysName = retClinSysShortName.Item1;
            LoggingCol(retClinSysShortName.Item2);

            Logging("64Bit", Environment.Is64BitOperatingSystem.ToString(), true, true);

            Logging("CustomCheck(SystemString)", SystemString, true, true);

            Tuple<string, Common.LoggingObjCollection> retOS = Common.getOperatingSystem();
            osDetails = retOS.Item1;
            LoggingCol(retOS.Item2);

            Tuple<string, Common.LoggingObjCollection> retUserName = Common.getUserName();
            userName = retUserName.Item1;
            LoggingCol(retUserName.Item2);

            Tuple<string, Common.LoggingObjCollection> retMachineName = Common.getMachineName();
            machineName = retMachineName.Item1;
            LoggingCol(retMachineName.Item2);

            Tuple<string, Common.LoggingObjCollection> retLogLMISession = Common.LogLMISessionID();
            LogLMISessionName = retLogLMISession.Item1;
            LoggingCol(retLogLMISession.Item2);

            // Replaces the value read in Load with a check whose entries are logged.
            Tuple<bool, Common.LoggingObjCollection> retranAsAdmin = Common.ranAsAdmin();
            ranAsAdmin = retranAsAdmin.Item1;
            LoggingCol(retranAsAdmin.Item2);

            setProgress("Reading xml data...");
            //Read xml to set entitytype etc.
            Tuple<XDocument, Common.LoggingObjCollection> retDoc = Common.readXMLconfig(Application.ProductName, "BradaVel");
            // Re-read on the worker; releaseType and webReference below come from this copy.
            Config = retDoc.Item1;
            LoggingCol(retDoc.Item2);

            // Without a root element the version check, web reference lookup and all commands are
            // skipped, but timing, reporting and exit still run.
            if (Config.Root != null)
            {

                //Work out if this is a live/beta/alpha/other product
                Tuple<string, Common.LoggingObjCollection> retChkVer = Common.checkVersion(Application.ProductVersion, Config, QA);
                releaseType = retChkVer.Item1;
                LoggingCol(retChkVer.Item2);

                //Find the correct web reference RISAdmin
                Tuple<string, Common.LoggingObjCollection> retWebRef = Common.getWebReference(Config, releaseType);
                webReference = retWebRef.Item1;
                LoggingCol(retWebRef.Item2);

                // An empty release type skips every command, while the run still reports and exits
                // normally.
                if (!(string.IsNullOrEmpty(retChkVer.Item1)))
                {

                    Logging("ConfigXml", "About to run commands using the ConfigXml. Please wait....", true, false);

                    try
                    {

                        // Create the query expression. 
                        System.Collections.Generic.IEnumerable<XElement> commands =
                        from el in Config.Descendants("customcommands").Elements("command")
                        select el;

                        // Execute the query. 
                        foreach (XElement el in commands)
                        {
                            // Per-element try: a missing attribute makes Attribute return null, so
                            // reading Value throws, and a value Int32.Parse rejects also throws;
                            // both log a failure for that element and the loop moves on.
                            try
                            {
                                // The attribute must equal the lower-cased releaseType exactly;
                                // with releaseType "Live", an element marked "live" runs and one
                                // marked "Live" is skipped silently, with no log entry.
                                if (el.Attribute("releasetype").Value == releaseType.ToLower())
                                {
                                    // All seven attributes are read before dispatch, so each
                                    // matching element needs every one of them, even when its type
                                    // uses fewer.
                                    string type = el.Attribute("type").Value;
                                    string name = el.Attribute("name").Value;
                                    string value1 = el.Attribute("value1").Value;
                                    string value2 = el.Attribute("value2").Value;
                                    string value3 = el.Attribute("value3").Value;
                                    string value4 = el.Attribute("value4").Value;
                                    string value5 = el.Attribute("value5").Value;

                                    // The type matches in any case after trimming, so "
                                    // StopService " selects this branch; commands run one at a
                                    // time in document order.
                                    if (type.ToLower().Trim() == "stopservice")
                                    {
                                        //Name = service name
                                        //Value1 = wait for * seconds for service to stop
                                        setProgress("Stopping service " + name + "...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // value1 must parse as an integer; the third argument is a
                                        // fixed value.
                                        LoggingCol(Common.StopService(name, Int32.Parse(value1), 5000));
                                    }
                                    else if (type.ToLower().Trim() == "startservice")
                                    {
                                        //Name = service name
                                        //Value1 = wait for * seconds for service to stop
                                        //Value2 = How long to wait for service to start in seconds
                                        setProgress("Starting service " + name + "...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);

                                        // Both value1 and value2 must parse as integers.
                                        LoggingCol(Common.StartService(name, Int32.Parse(value1), Int32.Parse(value2)));


                                    }
                                    else if (type.ToLower().Trim() == "checkservice")
                                    {
                                        //Name = service name
                                        //Value1 = How long to wait for service to start in seconds
                                        setProgress("Checking " + name + " service status. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.checkServiceStatus(name, Int32.Parse(value1)));

                                    }
                                    else if (type.ToLower().Trim() == "disableservice")
                                    {
                                        //Name = service name
                                        setProgress("Disabling " + name + " service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.disableService(name));

                                    }
                                    else if (type.ToLower().Trim() == "checkservicestatusfinal")
                                    {
                                        //Name = service name
                                        setProgress("Checking " + name + " service status. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // value1 is parsed here too, so this element also needs a
                                        // numeric value1.
                                        LoggingCol(Common.checkServiceStatusFinal(name, Int32.Parse(value1), 60000));
                                    }
                                    else if (type.ToLower().Trim() == "uninstallservice")
                                    {
                                        //Name = service name
                                        setProgress("Uninstalling " + name + " service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.UninstallService(name));
                                    }
                                    else if (type.ToLower().Trim() == "uninstallserviceifexists")
                                    {
                                        //Name = service name
                                        setProgress("Uninstalling " + name + " service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // Any reply other than exactly "false" counts as the
                                        // service existing and leads to the uninstall.
                                        if (Common.checkServiceExists(name) != "false")
                                        {
                                            LoggingCol(Common.UninstallService(name));
                                        }
                                        else
                                        {
                                            // A missing service is logged as a success on the
                                            // dashboard, so it does not raise errorCount.
                                            Logging("UninstallService", name + " service does not exist", true, true);
                                        }
                                    }
                                    else if (type.ToLower().Trim() == "installservice")
                                    {
                                        //Name = service name
                                        //Value1 = path to EXE
                                        setProgress("Installing " + name + " service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // value1 is passed unchanged as the executable path.
                                        LoggingCol(Common.InstallService(name, value1));
                                    }
                                    else if (type.ToLower().Trim() == "killprocess")
                                    {
                                        //Name = exe but remove the .exe suffix
                                        //Value1 = 0 or 1 only kill process
                                        setProgress("Ending process " + name + ". Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.KillProcess(name, Int32.Parse(value1)));

                                    }
                                    else if (type.ToLower().Trim() == "modifyini")
                                    {
                                        //Name = path to ini
                                        //Value1 = 0 or 1 update entry even if doesn't exist
                                        //Value2 = Section to update or create
                                        //Value3 = Entry to update or create
                                        setProgress("Modifying INI: " + name + ". Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // Only value2 and value3 are substituted; for example with
                                        // NatCode ABC, "Site_NATCODE" becomes "Site_ABC".
                                        value2 = value2.Replace("NATCODE", NatCode);
                                        value3 = value3.Replace("NATCODE", NatCode);
                                        LoggingCol(Common.ModifyINI(name, value1, value2, value3));
                                    }
                                    else if (type.ToLower().Trim() == "deletefile")
                                    {
                                        //Name = path to file
                                        //Value1 = file
                                        setProgress("Removing file: " + name + ". Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.DeleteFile(name, value1));

                                    }
                                    else if (type.ToLower().Trim() == "downloadfiles")
                                    {
                                        //Download files as per the xml <downloads></downloads> entries
                                        setProgress("Downloading required files. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // Passes SystemString, so what is downloaded can depend on
                                        // the OS and path check at the start of the worker.
                                        LoggingCol(Common.downloadFiles(Config, releaseType, SystemString));
                                    }
                                    else if (type.ToLower().Trim() == "updateregulatorlteconfigaws")
                                    {
                                        setProgress("Updating the Lte config file. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // The code passed here is NatCode with _PRC appended; for
                                        // example ABC becomes ABC_PRC.
                                        LoggingCol(Common.updateRegulatorLteConfigAWS(Config, releaseType, NatCode + "_PRC"));

                                    }
                                    else if (type.ToLower().Trim() == "runcustomsqlfromxml")
                                    {
                                        setProgress("Running SQL. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // value1 is passed as given, together with the
                                        // configuration, release type and remapped ClinSysID.
                                        LoggingCol(Common.runCustomSQLFromXML(Config, releaseType, value1, ClinSysID));
                                    }
                                    else if (type.ToLower().Trim() == "restartpostgres")
                                    {
                                        setProgress("Restarting the postgres service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.restartPostGres());
                                    }
                                    else if (type.ToLower().Trim() == "updateregulatorconfigaws")
                                    {
                                        setProgress("Updating the regulator config file. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.updateRegulatorConfigAWS(Config, releaseType, NatCode));
                                    }
                                    else if (type.ToLower().Trim() == "apolloadc")
                                    {
                                        setProgress("Installing the latest ADC components. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.evmeriaADC(releaseType));
                                    }
                                    else if (type.ToLower().Trim() == "apolloguardian")
                                    {
                                        setProgress("Installing the latest Guardian components. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.evmeriaGuardian(releaseType));
                                    }
                                    else if (type.ToLower().Trim() == "checka3status")
                                    {
                                        //Check A3 status
                                        setProgress("Checking the stauts of the A3 service. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.checkA3Status());
                                    }
                                    else if (type.ToLower().Trim() == "rundownloadedpgsqlfiles")
                                    {
                                        //Run downloaded PgSQL files
                                        setProgress("Running downloaded PgSQL files. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        LoggingCol(Common.runDownloadedPGSQLFiles(Config, releaseType, ClinSysName, ClinSysID, QA, 5432));
                                    }
                                    else if (type.ToLower().Trim() == "setsqlconnectionstring")
                                    {
                                        //Check the SQL connection string
                                        setProgress("Checking the SQL Server connection string. Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        Tuple<string, Common.LoggingObjCollection> retChkSQLLogin = Common.checkSQLLogin();
                                        // The returned connection string is only stored in the
                                        // field.
                                        connectionString = retChkSQLLogin.Item1;
                                        LoggingCol(retChkSQLLogin.Item2);
                                    }
                                    else if (type.ToLower().Trim() == "executeexecutable")
                                    {
                                        //Name = filename
                                        //value1 = param1
                                        //value2 = location
                                        //value3 = param2
                                        //value4 = sleep after execution
                                        setProgress("Executing file " + name + ". Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);
                                        // Arguments go in the order location, param1, param2,
                                        // sleep, so value2 comes first and value1 second; name is
                                        // used only in the progress and log text.
                                        LoggingCol(Common.executeExecutable(value2, value1, value3, Int32.Parse(value4)));
                                    }
                                    else if (type.ToLower().Trim() == "executeexecutableifnotfound")
                                    {
                                        //Name = filename
                                        //value1 = param1
                                        //value2 = location
                                        //value3 = param2
                                        //value4 = sleep after execution
                                        //value5 = exe to check exists
                                        setProgress("Executing file " + name + ". Please wait...");
                                        Logging("runCommandFromXML", type + " - " + name, true, false);

                                        // When the file in value5 already exists the executable is
                                        // not run, and a success entry goes to the dashboard
                                        // instead.
                                        if (!File.Exists(value5))
                                        {
                                            LoggingCol(Common.executeExecutable(value2, value1, value3, Int32.Parse(value4)));
                                        }
                                        else
                                        {
                                            Logging("executeExecutable", value5 + " already exists", true, true);
                                        }

                                    }
                                    else if (type.ToLower().Trim() == "executeexecutableifnotfoundbysystem")
                                    {
                                        //Name = filename
                                        //value1 = system
                                        //value2 = param1
                                        //value3 = param2
                                        //value4 = sleep after execution
                                        //value5 = exe to check exists

                                        if (shortSysName.ToLower() == value1.ToLower())
                                        {

                                            setProgress("Executing file " + name + ". Please wait...");
                                            Logging("runCommandFromXML", type + " - " + name, true, false);

                                            if (!File.Exists(value5))
                                            {
                                                // Here value1 holds the system, so name is the
                                                // file to run and value2 goes in the param1
                                                // position, unlike the executeexecutable branches.
                                                LoggingCol(Common.executeExecutable(name, value2, value3, Int32.Parse(value4)));
                                            }
                                            else
                                            {
                                                Logging("executeExecutable", value5 + " already exists", true, true);
                                            }
                                        }
                                        else
                                        {
                                            // When the short system name does not match value1,
                                            // nothing runs and a success entry goes to the
                                            // dashboard.
                                            Logging("executeExecutable", "Skipped " + name + ". Not required for this system.", true, true);
                                        }

                                    }

                                    else
                                    {
                                        // An unknown type is counted as a failure and reported
                                        // with its text, then the next element is processed.
                                        Logging("runCommandFromXML", "FAILED: Unknown type of '" + type + "'", false, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging("runCommandFromXML", "There was an error with this xml entry: " + ex.Message, false, true);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-element try, such as errors while
                        // enumerating the query, which end the command loop.
                        Logging("runCommandFromXML", "FAILED: " + ex.Message, false, true);
                    }

                    // Logged even when the loop ended early.
                    Logging("ConfigXml", "Running commands using the ConfigXml complete", true, false);

                }


            }

            TimeSpan ts = DateTime.Now - TSStart;

            // TotalMinutes is shown with one decimal; 95 seconds is 1.58 minutes and prints as
            // "1.6". returnToDash is true, so this line is part of the web report.
            Logging("Install", "Completed in " + ts.TotalMinutes.ToString("0.0") + " minutes", true, true);
            setProgress("Logging the installation...");
            // Runs after the timing entry so that entry is already in returnMessage when it is
            // sent.
            WebServiceUpdate();

            if (installSuccess)
            {
                setProgress("All done!" + Environment.NewLine + "Completed in " + ts.TotalMinutes.ToString("0.0") + " minutes");
            }
            else
            {
                // For example, two failed entries show "All done but there were 2 errors found!",
                // a blank line, then the time.
                setProgress("All done but there were " + errorCount + " errors found!" + Environment.NewLine + Environment.NewLine + "Completed in " + ts.TotalMinutes.ToString("0.0") + " minutes");
            }

            // Keeps the final message on screen for ten seconds before the application exits.
            Thread.Sleep(10000);
            // Exit and Close run on the UI thread because the worker cannot touch the form
            // directly.
            Invoke((MethodInvoker)delegate
            {
                Application.Exit();
                Close();
            });
        }
    }
}
