using EvmeriaIMUpdate_Common;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BradaVel.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CheckVersionListedOrQA()
        {
            // A single listed version, whose release type is written "Beta", drives all three
            // cases.
            XDocument config = XDocument.Parse("<config><versions><version releasetype=\"Beta\" number=\"1.0.0.0\"/></versions></config>");

            var listed = Common.checkVersion("1.0.0.0", config, false);
            // A listed version comes back as its release type in lower case, so "Beta" becomes
            // "beta", with one successful entry.
            Assert.Equal("beta", listed.Item1);
            Assert.True(listed.Item2.Single().Success);

            // A version missing from the list yields an empty release type and one failed entry.
            var unlisted = Common.checkVersion("2.0.0.0", config, false);
            Assert.Equal("", unlisted.Item1);
            Assert.False(unlisted.Item2.Single().Success);

            // With the third argument true, the same unlisted version passes as "qa", so that flag
            // overrides the list lookup.
            var qa = Common.checkVersion("2.0.0.0", config, true);
            Assert.Equal("qa", qa.Item1);
            Assert.True(qa.Item2.Single().Success);
        }
    }

    public class FileTests
    {
        /// <summary>
        /// Every test in the class shares this one fixed folder; xUnit runs a class's tests one at
        /// a time, so no test clears it while another is using it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "evmeria-file-tests");

        /// <summary>
        /// xUnit builds a new instance for each test, so the folder is wiped and recreated before
        /// every test and nothing an earlier test left can affect the next.
        /// </summary>
        public FileTests()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
        }

        [Fact]
        public void ModifyINIReplacesAddsOrLeaves()
        {
            string ini = Path.Combine(folder, "test.ini");
            // The text uses Unix line endings, a blank line ends [Site] before [Other], and
            // [Other] also holds a key named C.
            File.WriteAllText(ini, "[Site]\nA=1\n\n[Other]\nC=1\n");

            // Traced against the expected text below: mode "0" replaces A=1 with A=2; mode "1"
            // adds C=3 as the last line of [Site] and leaves the C=1 in [Other] alone; mode "0"
            // with a key [Site] lacks leaves the file unchanged yet still reports success; mode
            // "1" with an absent section appends [New] and E=5 at the end.
            Assert.True(Common.ModifyINI(ini, "0", "Site", "A=2").Single().Success);
            Assert.True(Common.ModifyINI(ini, "1", "Site", "C=3").Single().Success);
            Assert.True(Common.ModifyINI(ini, "0", "Site", "D=4").Single().Success);
            Assert.True(Common.ModifyINI(ini, "1", "New", "E=5").Single().Success);

            Assert.Equal("[Site]\nA=2\nC=3\n\n[Other]\nC=1\n[New]\nE=5\n", File.ReadAllText(ini));
        }

        [Fact]
        public void RemoveLogFileDeletesOnlyALogPast5MB()
        {
            // The two sizes sit on either side of 5 MiB: 5,242,881 bytes is one byte over and is
            // deleted, while exactly 5,242,880 bytes is kept.
            File.WriteAllBytes(Path.Combine(folder, "big.log"), new byte[5 * 1024 * 1024 + 1]);
            File.WriteAllBytes(Path.Combine(folder, "small.log"), new byte[5 * 1024 * 1024]);

            Common.removeLogFile(folder);

            Assert.False(File.Exists(Path.Combine(folder, "big.log")));
            Assert.True(File.Exists(Path.Combine(folder, "small.log")));
        }

        [Fact]
        public void DownloadFilesKeepsToItsSystem()
        {
            string source = Path.Combine(folder, "source.txt");
            File.WriteAllText(source, "component");
            // Three entries share one release type and one source but differ in system (empty, the
            // requested one, and another). Each destination puts the system name in front of
            // all.txt, so the outcome of every entry shows up as a separate file.
            XDocument config = new XDocument(new XElement("config", new XElement("downloads",
                new[] { "", "COKE", "7UP" }.Select(system => new XElement("download", new XAttribute("releasetype", "live"), new XAttribute("system", system),
                    new XAttribute("url", new Uri(source).AbsoluteUri), new XAttribute("destination", Path.Combine(folder, "out", system + "all.txt")))))));

            // The source is a file URI, so the download needs no network.
            Assert.All(Common.downloadFiles(config, "live", "COKE"), entry => Assert.True(entry.Success));

            // An entry with an empty system is fetched for any system and the matching entry is
            // fetched, while the entry for the other system is skipped.
            Assert.True(File.Exists(Path.Combine(folder, "out", "all.txt")));
            Assert.Equal("component", File.ReadAllText(Path.Combine(folder, "out", "COKEall.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "out", "7UPall.txt")));
        }
    }

    [Collection("stand-ins")]
    public class ServiceTests
    {
        /// <summary>
        /// Runs before each test. It clears the state folder so nothing from a previous test
        /// carries over, then points SC_STATE at it. It also prepends the stubs folder to PATH with
        /// a colon, the Unix separator, so commands looked up by name resolve there first.
        /// </summary>
        public ServiceTests()
        {
            string state = Path.Combine(Path.GetTempPath(), "evmeria-sc-tests");
            if (Directory.Exists(state))
            {
                Directory.Delete(state, true);
            }
            Environment.SetEnvironmentVariable("SC_STATE", state);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(EndToEndRun.Top, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void WaitThatRunsOut()
        {
            // The service is installed and then disabled, and the start attempt and every status
            // check after it are expected to report failure.
            Assert.True(Common.InstallService("Slow", "/bin/true").Single().Success);
            Assert.True(Common.disableService("Slow").Single().Success);
            Assert.False(Common.StartService("Slow", 1, 1).Single().Success);
            Assert.False(Common.checkServiceStatus("Slow", 1).Single().Success);
            Assert.False(Common.checkServiceStatusFinal("Slow", 0, 1000).Single().Success);
        }

        [Fact]
        public void ServiceThatDoesNotExist()
        {
            // checkServiceExists answers with the string "false", not a bool.
            Assert.Equal("false", Common.checkServiceExists("Nope"));
            // Stopping a service that does not exist counts as success, while checking its status
            // does not.
            Assert.True(Common.StopService("Nope", 1, 0).Single().Success);
            Assert.False(Common.checkServiceStatus("Nope", 0).Single().Success);
        }
    }

    [Collection("stand-ins")]
    public class SqlTests
    {
        /// <summary>
        /// Writes a string value into the local machine hive, creating the key if it is absent;
        /// each test calls it just before the Common method whose outcome depends on that
        /// connection string.
        /// </summary>
        private static void HostValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evmeria"))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void FailingSqlFileStopsTheRestButNotInQA()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evmeria-sql-tests");
            Directory.CreateDirectory(folder);
            // bad.sql names a table and column that do not exist, so it fails on any database,
            // while good.sql always succeeds and is listed second.
            File.WriteAllText(Path.Combine(folder, "bad.sql"), "SELECT no_such_column FROM no_such_table;");
            File.WriteAllText(Path.Combine(folder, "good.sql"), "SELECT 1;");
            XDocument config = new XDocument(new XElement("config", new XElement("pgsqlfiles",
                new[] { "bad.sql", "good.sql" }.Select(file => new XElement("pgsqlfile", new XAttribute("releasetype", "live"), new XAttribute("path", Path.Combine(folder, file)))))));
            HostValue("PGConnectionString", "Host=127.0.0.1;Username=postgres;Password=evmeria-pg;Database=postgres");

            // Without the QA flag, the failure at bad.sql ends the run, giving one failed entry
            // and never reaching good.sql; with the flag both files run, giving false then true.
            Assert.Equal(new[] { false }, Common.runDownloadedPGSQLFiles(config, "live", "Evmeria RIS", 27, false, 5432).Select(entry => entry.Success));
            Assert.Equal(new[] { false, true }, Common.runDownloadedPGSQLFiles(config, "live", "Evmeria RIS", 27, true, 5432).Select(entry => entry.Success));
        }

        [Fact]
        public void WrongPasswordFailsTheLogin()
        {
            // The process from stubs/sqlserver is given port 14330, the same port the connection
            // string below names.
            using (Process server = Process.Start(new ProcessStartInfo(Path.Combine(EndToEndRun.Top, "stubs/sqlserver"), "14330 /dev/null evmeria right") { UseShellExecute = false }))
            {
                try
                {
                    HostValue("SQLConnectionString", "Server=127.0.0.1,14330;User ID=evmeria;Password=wrong;Database=evmeria");
                    // Gives the started process a second to begin listening before the login
                    // attempt.
                    Thread.Sleep(1000);

                    Tuple<string, Common.LoggingObjCollection> login = Common.checkSQLLogin();

                    // A failed login yields an empty first item and a failed entry that carries
                    // the server's login error.
                    Assert.Equal("", login.Item1);
                    Assert.Contains("Login failed for user 'evmeria'.", login.Item2.Single(entry => !entry.Success).MessageStr);
                }
                finally
                {
                    // The process is killed in the finally block so it never outlives the test,
                    // even when an assertion throws.
                    server.Kill();
                }
            }
        }
    }
}
