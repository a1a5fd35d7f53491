/*
 * Checks, against a running service, that WriteLogFile writes to a per-controller log chosen by
 * its first argument, with "0" going to the SDServer log, and leaves out an entry at the Low
 * level. A fresh GUID marker keeps this run's lines apart from earlier text in the same daily
 * file.
 */
using System;
using System.IO;
using Xunit;

namespace VeltaTor.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void EachControllerAndTheSdServerHaveTheirLogAboveTheConfiguredLevel()
        {
            using (var objService = new Helpers.RunningService())
            {
                var objMiriVel = objService.MiriVel;
                // Logs sit under the test's base directory, one folder per target, with today's
                // date in ddMMMyyyy form in each file name.
                var strLogs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EdgeLogs");
                var strDate = DateTime.Now.ToString("ddMMMyyyy");
                var strMarker = Guid.NewGuid().ToString("N");

                objMiriVel.WriteLogFile("2", strMarker + " to controller 2", MiriVel.DebugLevel.High, 2);
                objMiriVel.WriteLogFile("0", strMarker + " to the SDServer", MiriVel.DebugLevel.Critical, 2);
                objMiriVel.WriteLogFile("2", strMarker + " below the level", MiriVel.DebugLevel.Low, 2);

                var strControllerLog = File.ReadAllText(Path.Combine(strLogs, "EdgeService-Controller(2)", "EdgeService-Controller(2)-" + strDate + ".log"));
                Assert.StartsWith("Description: Logs related to communication between Edge EVO Controller(2)", strControllerLog);
                Assert.Contains(strMarker + " to controller 2", strControllerLog);
                Assert.DoesNotContain(strMarker + " below the level", strControllerLog);
                // SDServer log lines carry the level in parentheses before the text.
                Assert.Contains("- (Critical) : " + strMarker + " to the SDServer", File.ReadAllText(Path.Combine(strLogs, "EdgeService-SDService", "EdgeService-SDService-" + strDate + ".log")));
            }
        }
    }
}
