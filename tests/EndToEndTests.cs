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
        public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public const string Work = "/tmp/evmeria";
        public readonly string Log;
        public readonly string Reports;

        public EndToEndRun()
        {
            using (Process run = Process.Start(new ProcessStartInfo("bash", Path.Combine(Top, "stubs/run")) { UseShellExecute = false }))
            {
                Assert.True(run.WaitForExit(600000), "stubs/run did not finish in 10 minutes");
            }
            string log = File.ReadAllText(Path.Combine(Top, "src/bin/Debug/net48/EvmeriaIMInstallerLte.log"));
            Log = log.Substring(log.LastIndexOf("-------------------STARTED-------------------"));
            Reports = File.ReadAllText(Path.Combine(Work, "reports.jsonl"));
        }
    }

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
            Assert.Contains("Installer: 1.0.0.0 - Evmeria Regulator TLS 1.2 Update", run.Log);
            Assert.Contains("checkVersion: 1.0.0.0 runs as a live release", run.Log);
            Assert.Contains("ClinSysID: 27", run.Log);
            Assert.Contains("getClinSysShortName: RIS", run.Log);
            Assert.Contains("LogLMISessionID: ", run.Log);
            Assert.Contains("IMKeyDeliverySuccess: True", run.Log);
            Assert.Contains("\"message\": \"NatCode: AB1 | ClinSysID: 27 | getClinSysName: Evmeria RIS | ", run.Reports);
            Assert.Contains("\"installerVersion\": \"1.0.0.0 - Evmeria Regulator TLS 1.2 Update\"", run.Reports);
        }
    }
}
