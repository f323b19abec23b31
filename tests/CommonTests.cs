using EvmeriaIMUpdate_Common;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BradaVel.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CheckVersionListedOrQA()
        {
            XDocument config = XDocument.Parse("<config><versions><version releasetype=\"Beta\" number=\"1.0.0.0\"/></versions></config>");

            var listed = Common.checkVersion("1.0.0.0", config, false);
            Assert.Equal("beta", listed.Item1);
            Assert.True(listed.Item2.Single().Success);

            var unlisted = Common.checkVersion("2.0.0.0", config, false);
            Assert.Equal("", unlisted.Item1);
            Assert.False(unlisted.Item2.Single().Success);

            var qa = Common.checkVersion("2.0.0.0", config, true);
            Assert.Equal("qa", qa.Item1);
            Assert.True(qa.Item2.Single().Success);
        }
    }

    [Collection("stand-ins")]
    public class ServiceTests
    {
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
            Assert.True(Common.InstallService("Slow", "/bin/true").Single().Success);
            Assert.True(Common.disableService("Slow").Single().Success);
            Assert.False(Common.StartService("Slow", 1, 1).Single().Success);
            Assert.False(Common.checkServiceStatus("Slow", 1).Single().Success);
            Assert.False(Common.checkServiceStatusFinal("Slow", 0, 1000).Single().Success);
        }

        [Fact]
        public void ServiceThatDoesNotExist()
        {
            Assert.Equal("false", Common.checkServiceExists("Nope"));
            Assert.True(Common.StopService("Nope", 1, 0).Single().Success);
            Assert.False(Common.checkServiceStatus("Nope", 0).Single().Success);
        }
    }
}
