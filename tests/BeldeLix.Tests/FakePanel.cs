/*
 * Test helper: an HTTP listener on localhost that plays the web panel for the agent. It answers
 * GET with TasksJson and POST with new_devices 0, keeps the first posted agent_report body and
 * counts the reports. Agent.Start writes agent_config.ini where LoadConfig reads it and builds the
 * agent as Program does; Agent also reaches the agent's private fields and clicks its tray menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeLix.Tests
{
    internal sealed class FakePanel : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TaskCompletionSource<string> report = new TaskCompletionSource<string>();
        public readonly string Url;
        public string TasksJson = "{\"devices\":[]}";
        public int Reports;

        public FakePanel(int port = 0)
        {
            Url = "http://localhost:" + (port == 0 ? FreePort() : port) + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public bool Reported => report.Task.IsCompleted;

        public string WaitReport()
        {
            Assert.True(report.Task.Wait(60000), "agent_report gelmedi");
            return report.Task.Result;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                bool post = ctx.Request.HttpMethod == "POST";
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(post ? "{\"success\":true,\"new_devices\":0}" : TasksJson);
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
                if (!post) continue;
                Interlocked.Increment(ref Reports);
                report.TrySetResult(body);
            }
        }

        public void Dispose() => listener.Close();
    }

    internal static class Agent
    {
        public static AgentAppContext Start(string ini)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent_config.ini"), ini);
            // The test thread has no message loop to run a WinForms context's posted continuations.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            return new AgentAppContext();
        }

        /// <summary>Starts the agent against the panel and waits until its startup cycle has ended.</summary>
        public static AgentAppContext StartAndWaitCycle(FakePanel panel)
        {
            AgentAppContext agent = Start("api_url=" + panel.Url + "api.php\n");
            panel.WaitReport();
            WaitUntil(() => !Field<bool>(agent, "isScanning"), "ilk tarama bitmedi");
            return agent;
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static void Click(AgentAppContext agent, string text) =>
            Field<NotifyIcon>(agent, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

        public static void WaitUntil(Func<bool> done, string message)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), message);
        }
    }
}
