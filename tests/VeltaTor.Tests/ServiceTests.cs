/*
 * Runs the built service executable under Mono. start.sh launches it, and the test reads today's
 * EdgeService log from the build folder, looking only at text appended after the test began. It
 * then stops the service by signalling the process whose id is stored in EdgeService.lock. The
 * install test runs the install and uninstall switches and expects Mono's not-implemented message,
 * printed by the program, with exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VeltaTor.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The build output folder, relative to the repository root.
        /// </summary>
        private static readonly string BinFolder = Path.Combine(Helpers.RepoRoot, "001_VeltaTor", "bin", "Debug", "net48");

        private static string ReadEdgeServiceLog()
        {
            var strLog = Path.Combine(BinFolder, "EdgeLogs", "EdgeService-" + DateTime.Now.ToString("ddMMMyyyy") + ".log");
            // An empty string when the log does not exist yet lets the Substring offsets below
            // start at 0.
            return File.Exists(strLog) ? File.ReadAllText(strLog) : "";
        }

        private static string WaitForEdgeServiceLog(int intFrom, string strText)
        {
            // Polls up to 100 times, 100 ms apart, looking only at text written after offset
            // intFrom.
            for (var i = 0; i < 100 && !ReadEdgeServiceLog().Substring(intFrom).Contains(strText); i++)
            {
                Thread.Sleep(100);
            }
            return ReadEdgeServiceLog().Substring(intFrom);
        }

        [Fact]
        public void ServiceStartsAndStopsUnderMonoService()
        {
            Helpers.ResetDatabase();
            // The log length before start marks where this run's text begins.
            var intLogLength = ReadEdgeServiceLog().Length;

            Process.Start("bash", Path.Combine(Helpers.RepoRoot, "start.sh")).WaitForExit();
            string strLog;
            try
            {
                strLog = WaitForEdgeServiceLog(intLogLength, "Listening at 127.0.0.1:9810");
            }
            finally
            {
                // as the service control manager stops it: SIGTERM to mono-service once its start has returned
                var strStop = "-c \"kill $(cat " + Path.Combine(BinFolder, "EdgeService.lock") + ")\"";
                // The lock file holds the process id that the kill command reads, so the test
                // waits for it first.
                Helpers.WaitUntil(() => File.Exists(Path.Combine(BinFolder, "EdgeService.lock")));
                Thread.Sleep(3000);
                // Up to ten kill attempts, one second apart, until the stop line appears in this
                // run's text.
                for (var i = 0; i < 10 && !ReadEdgeServiceLog().Substring(intLogLength).Contains("Service has stopped"); i++)
                {
                    Process.Start("sh", strStop).WaitForExit();
                    Thread.Sleep(1000);
                }
            }
            Assert.Contains("All configurations fetched from Database", strLog);
            // The count comes from the controllers in the freshly reset database.
            Assert.Contains("2 controllers loaded", strLog);
            Assert.Contains("Listening at 127.0.0.1:9810", strLog);
            Assert.Contains("Service has stopped", ReadEdgeServiceLog().Substring(intLogLength));
        }

        [Theory]
        [InlineData("-install secret edgeuser")]
        [InlineData("-uninstall")]
        public void InstallRunsThroughManagedInstallerClass(string strArguments)
        {
            var objProcess = Process.Start(new ProcessStartInfo("mono", "VeltaTor.exe " + strArguments) { WorkingDirectory = BinFolder, UseShellExecute = false, RedirectStandardOutput = true });
            var strOutput = objProcess.StandardOutput.ReadToEnd();
            objProcess.WaitForExit();

            // Mono's ManagedInstallerClass has no service control manager to install into: the program prints why, as its own catch does
            Assert.Equal("The method or operation is not implemented.", strOutput.Trim());
            // Exit code 0 shows the program handled the exception itself rather than failing.
            Assert.Equal(0, objProcess.ExitCode);
        }
    }
}
