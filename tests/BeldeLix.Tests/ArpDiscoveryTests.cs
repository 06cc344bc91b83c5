/*
 * Tests device discovery by placing a fake arp script at the front of PATH and reading the
 * discovered array at the end of the agent's first posted report. ReportWithPath swaps PATH only
 * while the agent starts and posts that report, then restores it in finally so later tests see the
 * original.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BeldeLix.Tests
{
    public class ArpDiscoveryTests
    {
        /// <summary>
        /// Read once when the class loads, so every test restores the same original PATH.
        /// </summary>
        private static readonly string OldPath = Environment.GetEnvironmentVariable("PATH");

        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string ReportWithPath(string path)
        {
            Environment.SetEnvironmentVariable("PATH", path);
            try
            {
                using (FakePanel panel = new FakePanel())
                {
                    Agent.Start("api_url=" + panel.Url + "api.php\n");
                    return panel.WaitReport();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", OldPath);
            }
        }

        [Fact]
        public void DiscoveryKeepsOnlyValidEntries()
        {
            string dir = TempDir();
            string arp = Path.Combine(dir, "arp");
            File.WriteAllText(arp, "#!/bin/sh\ncat <<'E'\n\nInterface: 10.0.0.2 --- 0xb\n" +
                "  Internet Address      Physical Address      Type\n" +
                "  10.0.0.7              00-1a-2b-3c-4d-5e     dynamic\n" +
                "  10.0.0.8              00:1A:2B:3C:4D:5F     dynamic\n" +
                "  224.0.0.22            01-00-5e-00-00-16     static\n" +
                "  10.0.0.255            00-1a-2b-3c-4d-60     static\n" +
                "  127.0.0.5             00-1a-2b-3c-4d-61     static\n" +
                "  10.0.0.9              ff-ff-ff-ff-ff-ff     static\nE\n");
            // Without execute permission the script could not be started as arp.
            Process.Start("chmod", "+x " + arp).WaitForExit();

            string report = ReportWithPath(dir + Path.PathSeparator + OldPath);
            Assert.EndsWith("\"discovered\":[{\"ip\":\"10.0.0.7\",\"mac\":\"00:1A:2B:3C:4D:5E\"}," +
                "{\"ip\":\"10.0.0.8\",\"mac\":\"00:1A:2B:3C:4D:5F\"}]}", report);
        }

        [Fact]
        public void ReportIsPostedWhenArpCannotStart()
        {
            // An empty temp directory as PATH leaves no arp to start, yet a report is still
            // expected, with an empty discovered array.
            Assert.EndsWith("\"discovered\":[]}", ReportWithPath(TempDir()));
        }
    }
}
