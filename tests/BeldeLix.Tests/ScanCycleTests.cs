/*
 * Tests the scan cycle against the fake panel: a reachable and an unreachable device, the interval
 * the server sends, and recovery after a cycle that fails because no panel is listening.
 */
using System.Threading.Tasks;
using Xunit;

namespace BeldeLix.Tests
{
    public class ScanCycleTests
    {
        [Fact]
        public void CycleReportsPingResultsAndTakesServerInterval()
        {
            using (FakePanel panel = new FakePanel())
            {
                panel.TasksJson = "{\"interval\":12,\"devices\":[" +
                    "{\"id\":1,\"name\":\"Yerel\",\"ip_address\":\"127.0.0.1\",\"mac_address\":\"\"}," +
                    "{\"id\":2,\"name\":\"Yok\",\"ip_address\":\"cihaz-yok.invalid\",\"mac_address\":\"\"}]}";
                AgentAppContext agent = Agent.Start("api_url=" + panel.Url + "api.php\ninterval=30\n");
                string report = panel.WaitReport();
                Assert.Matches(@"\{""id"":1,""status"":""online"",""latency"":\d+\.\d\}", report);
                Assert.Contains("{\"id\":2,\"status\":\"offline\",\"latency\":null}", report);
                // The server's interval of 12 is expected to override the ini's 30, and the timer
                // to follow it in milliseconds.
                Assert.Equal(12, AgentAppContext.IntervalSeconds);
                Agent.WaitUntil(() => Agent.Field<System.Windows.Forms.Timer>(agent, "scanTimer").Interval == 12000, "zamanlayıcı 12 sn olmadı");
            }
        }

        [Fact]
        public async Task FailedCycleDoesNotStopLaterCycles()
        {
            // Taking a free port first lets the panel start later on the very URL the agent was
            // given.
            int port = FakePanel.FreePort();
            AgentAppContext agent = Agent.Start("api_url=http://localhost:" + port + "/api.php\n");
            await Task.Delay(1000);
            // This cycle runs with nothing listening; the loop then retries until a report
            // arrives, showing that the failure did not stop later cycles.
            await agent.RunScanCycle();
            using (FakePanel panel = new FakePanel(port))
            {
                for (int i = 0; i < 50 && !panel.Reported; i++)
                {
                    await agent.RunScanCycle();
                    await Task.Delay(100);
                }
                panel.WaitReport();
            }
        }
    }
}
