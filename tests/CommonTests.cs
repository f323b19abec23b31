using EvmeriaIMUpdate_Common;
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
}
