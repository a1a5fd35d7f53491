using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VeltaTor.Tests
{
    public class ServiceTests
    {
        private static readonly string BinFolder = Path.Combine(Helpers.RepoRoot, "001_VeltaTor", "bin", "Debug", "net48");

        private static string ReadEdgeServiceLog()
        {
            var strLog = Path.Combine(BinFolder, "EdgeLogs", "EdgeService-" + DateTime.Now.ToString("ddMMMyyyy") + ".log");
            return File.Exists(strLog) ? File.ReadAllText(strLog) : "";
        }

        [Fact]
        public void ServiceStartsAndStopsUnderMonoService()
        {
            var strLockFile = Path.Combine(BinFolder, "EdgeService.lock");
            var intLogLength = ReadEdgeServiceLog().Length;

            Process.Start("sh", Path.Combine(Helpers.RepoRoot, "start.sh")).WaitForExit();
            for (var i = 0; i < 100 && ReadEdgeServiceLog().Length == intLogLength; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(ReadEdgeServiceLog().Length > intLogLength, "the service wrote no log");

            Process.Start("sh", "-c \"kill $(cat " + strLockFile + ")\"").WaitForExit();
            for (var i = 0; i < 100 && !ReadEdgeServiceLog().Substring(intLogLength).Contains("Service has stopped"); i++)
            {
                Thread.Sleep(100);
            }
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
            Assert.Equal(0, objProcess.ExitCode);
        }
    }
}
