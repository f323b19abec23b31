/*
 * End-to-end tests that run the whole program once through stubs/run, using the shared EndToEndRun
 * fixture, and then check what it left behind. They read the last-run log, reports.jsonl, the
 * files under /tmp/evmeria/host, the batches in sqlserver.jsonl, the service states read back
 * through stubs/sc, and a row in a local PostgreSQL database. Every test reaches bash through
 * Shell, which sets SC_STATE to the run's services folder so that a query sees what the run left.
 * One test runs the program a second time through a wrapper that turns on the Windows Forms
 * cross-thread check.
 */
using Npgsql;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BradaVel.Tests
{
    /// <summary>
    /// One run of the real program under Xvfb through stubs/run, the README's start command.
    /// </summary>
    public class EndToEndRun
    {
        /// <summary>
        /// The test binary's base directory sits four levels below the top, as in tests/bin/Debug
        /// and a framework folder, so climbing four parents lands on the folder that holds stubs
        /// and src.
        /// </summary>
        public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// The run's working folder; the host, downloads and services folders, reports.jsonl and
        /// sqlserver.jsonl that the tests read all live under it.
        /// </summary>
        public const string Work = "/tmp/evmeria";
        /// <summary>
        /// Log and Reports are read once, right after the run, so a later run, such as the one in
        /// the cross-thread test, does not change what the other tests see here.
        /// </summary>
        public readonly string Log;
        public readonly string Reports;

        /// <summary>
        /// xUnit builds this fixture once for the whole EndToEndTests class, so the program runs
        /// once and every test reads the same results.
        /// </summary>
        public EndToEndRun()
        {
            Shell("stubs/run");
            Log = LastRunLog();
            Reports = File.ReadAllText(Path.Combine(Work, "reports.jsonl"));
        }

        /// <summary>
        /// The program's log from the start of its last run.
        /// </summary>
        public static string LastRunLog()
        {
            string log = File.ReadAllText(Path.Combine(Top, "src/bin/Debug/net48/EvmeriaIMInstallerLte.log"));
            // Starting at the last STARTED marker drops earlier runs appended to the same file; if
            // no marker is present, LastIndexOf returns -1 and Substring throws.
            return log.Substring(log.LastIndexOf("-------------------STARTED-------------------"));
        }

        /// <summary>
        /// Runs a bash command line with the stand-ins' state of the last run, and hands back its output.
        /// </summary>
        public static string Shell(string command)
        {
            // The command goes inside double quotes for bash -c, so the commands passed here carry
            // no double quotes of their own, and any $ expansions inside are left for bash to
            // perform.
            ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Top };
            start.EnvironmentVariables["SC_STATE"] = Path.Combine(Work, "services");
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                // 600000 ms is the ten minutes the message names; if that time passes, the
                // assertion fails instead of the test hanging.
                Assert.True(process.WaitForExit(600000), command + " did not finish in 10 minutes");
                return output;
            }
        }
    }

    /// <summary>
    /// Classes in this collection run one at a time and apart from all other tests, because they
    /// share process environment variables, the registry and the folders under /tmp.
    /// </summary>
    [CollectionDefinition("stand-ins", DisableParallelization = true)]
    public class StandIns { }

    [Collection("stand-ins")]
    public class EndToEndTests : IClassFixture<EndToEndRun>
    {
        private readonly EndToEndRun run;

        public EndToEndTests(EndToEndRun run)
        {
            this.run = run;
        }

        [Fact]
        public void StartGatheringAndReport()
        {
            // Each line checks a message the run must have logged, and the last two check the
            // report file's JSON text.
            Assert.Contains("Installer: 1.0.0.0 - Evmeria Regulator TLS 1.2 Update", run.Log);
            Assert.Contains("checkVersion: 1.0.0.0 runs as a live release", run.Log);
            Assert.Contains("ClinSysID: 27", run.Log);
            Assert.Contains("getClinSysShortName: RIS", run.Log);
            Assert.Contains("LogLMISessionID: ", run.Log);
            Assert.Contains("IMKeyDeliverySuccess: True", run.Log);
            Assert.Contains("\"message\": \"NatCode: AB1 | ClinSysID: 27 | getClinSysName: Evmeria RIS | ", run.Reports);
            Assert.Contains("\"installerVersion\": \"1.0.0.0 - Evmeria Regulator TLS 1.2 Update\"", run.Reports);
        }

        /// <summary>
        /// Runs the start again with Windows Forms' cross-thread check on, which Mono leaves off: the
        /// worker's progress, title and close calls must reach the form through its own thread, or
        /// the run stops at its first progress line and never closes.
        /// </summary>
        [Fact]
        public void RunsAndClosesWithCrossThreadCheckOn()
        {
            // Builds a wrapper in its own folder. Check.cs creates an app domain based in the
            // current directory, turns on CheckForIllegalCrossThreadCalls inside it, then executes
            // the assembly named by the first argument, passing the rest as its arguments.
            string wrap = "/tmp/evmeria-check";
            Directory.CreateDirectory(wrap);
            File.WriteAllText(Path.Combine(wrap, "Check.cs"), @"using System; using System.Linq; using System.Windows.Forms;
static class Check {
    static void On() { Control.CheckForIllegalCrossThreadCalls = true; }
    static int Main(string[] args) {
        AppDomain domain = AppDomain.CreateDomain(args[0], null, new AppDomainSetup { ApplicationBase = Environment.CurrentDirectory });
        domain.DoCallBack(On);
        return domain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
    }
}");
            // The script named mono copies Check.exe into the current directory, runs it with all
            // the original arguments through /usr/bin/mono, removes the copy and passes the exit
            // code on; placed first on PATH, it catches calls to mono by name.
            File.WriteAllText(Path.Combine(wrap, "mono"), "#!/bin/sh\ncp " + wrap + "/Check.exe .\n/usr/bin/mono Check.exe \"$@\"\nrc=$?\nrm Check.exe\nexit $rc\n");
            // mcs compiles the wrapper against System.Windows.Forms, and the script is then made
            // executable.
            EndToEndRun.Shell("mcs -r:System.Windows.Forms -out:" + wrap + "/Check.exe " + wrap + "/Check.cs && chmod +x " + wrap + "/mono");

            // timeout 120 stops a run that never closes and then exits with a nonzero code, so an
            // echoed 0 means the program finished by itself within two minutes.
            Assert.Equal("0", EndToEndRun.Shell("PATH=" + wrap + ":$PATH timeout 120 stubs/run >/dev/null 2>&1; echo $?").Trim());
            // The rerun is now the last run in the log, and its closing summary line must be
            // there, reporting the overall result as failed.
            Assert.Contains("COMPLETE!: Overall result = FAILED check log", EndToEndRun.LastRunLog());
        }

        [Fact]
        public void ServiceCommands()
        {
            Assert.Contains("InstallService: [SC] CreateService SUCCESS", run.Log);
            Assert.Contains("checkServiceStatus: Evmeria.Demo is running", run.Log);
            Assert.Contains("StopService: Evmeria.Demo stopped", run.Log);
            Assert.Contains("StartService: ***FAILED*** Evmeria.Demo did not start within 2 seconds: [SC] StartService FAILED 1058", run.Log);
            Assert.Contains("UninstallService: [SC] DeleteService SUCCESS", run.Log);
            Assert.Contains("UninstallService: Evmeria.Gone service does not exist", run.Log);
            Assert.Contains("checkA3Status: A3 was started and is running", run.Log);
            Assert.Contains("StopService: postgresql-x64-15 stopped", run.Log);
            Assert.Contains("checkServiceStatusFinal: postgresql-x64-15 is running", run.Log);
            // After the run, stubs/sc must report FAILED 1060 for the demo service and state 4
            // RUNNING for A3.
            Assert.Contains("FAILED 1060", EndToEndRun.Shell("stubs/sc query Evmeria.Demo"));
            Assert.Contains("4  RUNNING", EndToEndRun.Shell("stubs/sc query A3"));
        }

        [Fact]
        public void FileProgramDownloadAndConfigCommands()
        {
            string host = Path.Combine(EndToEndRun.Work, "host");
            // The ini must match byte for byte: [Site_AB1] holds exactly these four keys and
            // [Other] is unchanged, while Legacy, absent from that section, is only logged.
            Assert.Equal("[Site_AB1]\nServer=regulator.example\nPort=80\nTls=1.2\n\n[Other]\nServer=other.example\n", File.ReadAllText(Path.Combine(host, "Evmeria.ini")));
            Assert.Contains("ModifyINI: Legacy is not in [Site_AB1]", run.Log);
            Assert.False(File.Exists(Path.Combine(host, "old.log")));
            Assert.Equal("Evmeria ADC component, release 2\n", File.ReadAllText(Path.Combine(host, "ADC/Evmeria.ADC.dll")));
            Assert.True(File.Exists(Path.Combine(host, "Guardian/Evmeria.Guardian.dll")));
            Assert.False(File.Exists(Path.Combine(host, "Updates/live/ADC/Evmeria.ADC.x86.dll")));
            // The Lte config must hold the site code with the _PRC suffix plus Tls12, while the
            // other Regulator config holds the bare site code.
            Assert.Contains("<add key=\"SiteCode\" value=\"AB1_PRC\" />", File.ReadAllText(Path.Combine(host, "Regulator/Evmeria.Orpheus.Service.Regulator.Lte.exe.config")));
            Assert.Contains("<add key=\"SecurityProtocol\" value=\"Tls12\" />", File.ReadAllText(Path.Combine(host, "Regulator/Evmeria.Orpheus.Service.Regulator.Lte.exe.config")));
            Assert.Contains("<add key=\"SiteCode\" value=\"AB1\" />", File.ReadAllText(Path.Combine(host, "Regulator/Evmeria.Orpheus.Service.Regulator.exe.config")));
            Assert.Contains("executeExecutable: Started /bin/sleep 300", run.Log);
            // The sleep process the run started must have been ended, and it must be the only one.
            Assert.Contains("KillProcess: Ended 1 sleep process(es)", run.Log);
            // bysystem.txt exists, so its step logs that it already exists, /bin/touch is skipped
            // as not required, and pacs.txt is never created.
            Assert.True(File.Exists(Path.Combine(host, "bysystem.txt")));
            Assert.Contains("executeExecutable: /tmp/evmeria/host/bysystem.txt already exists", run.Log);
            Assert.Contains("executeExecutable: Skipped /bin/touch. Not required for this system.", run.Log);
            Assert.False(File.Exists(Path.Combine(host, "pacs.txt")));
        }

        [Fact]
        public void SqlCommands()
        {
            Assert.Contains("checkSQLLogin: Logged in to 127.0.0.1,1433", run.Log);
            // sqlserver.jsonl holds the SQL batches the run sent; both settings updates must be
            // among them and nothing that mentions PacsProtocol.
            string batches = File.ReadAllText(Path.Combine(EndToEndRun.Work, "sqlserver.jsonl"));
            Assert.Contains("UPDATE Settings SET Value = 'Tls12' WHERE Name = 'SecurityProtocol'", batches);
            Assert.Contains("UPDATE Settings SET Value = 'AB1' WHERE Name = 'Site'", batches);
            Assert.DoesNotContain("PacsProtocol", batches);
            // Of the PostgreSQL files, 02_settings.sql must be logged as run, and missing.sql must
            // not appear in the log at all.
            Assert.Contains("runDownloadedPGSQLFiles: Ran /tmp/evmeria/downloads/02_settings.sql for Evmeria RIS", run.Log);
            Assert.DoesNotContain("missing.sql", run.Log);
            // Reads the setting straight from the local PostgreSQL database to confirm that the
            // file's update reached it.
            using (NpgsqlConnection connection = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=evmeria-pg;Database=postgres"))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT value FROM evmeria_regulator_settings WHERE name = 'SecurityProtocol'", connection))
            {
                connection.Open();
                Assert.Equal("Tls12", command.ExecuteScalar());
            }
        }
    }
}
