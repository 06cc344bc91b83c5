/*
 * Checks how the agent parses agent_config.ini, using the fake panel's first report to know that
 * startup has run.
 */
using Xunit;

namespace BeldeLix.Tests
{
    public class AgentConfigTests
    {
        [Fact]
        public void ConstructorReadsAgentConfig()
        {
            using (FakePanel panel = new FakePanel())
            {
                string url = panel.Url + "api.php?anahtar=a=b";
                // The test expects commented lines to be skipped, the key matched despite case and
                // leading spaces, the value cut at its first '=' only, and 'otuz' to leave the
                // interval at 0.
                Agent.Start("# api_url=http://yorum/api.php\n; interval=99\n\n  API_URL = " + url + "\nInterval=otuz\n");
                panel.WaitReport();
                Assert.Equal(url, AgentAppContext.ApiUrl);
                Assert.Equal(0, AgentAppContext.IntervalSeconds);
            }
        }
    }
}
