using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VeltaTor.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Runs the controller stand-in until the service refuses it
        /// </summary>
        private static string RunControllerStandInUntilRefused(string strEncryption)
        {
            var objController = Process.Start(new ProcessStartInfo("mono", Path.Combine(Helpers.RepoRoot, "stubs", "Controller", "bin", "Debug", "net48", "Controller.exe") + " 127.0.0.2 00:0E:1A:00:00:01 " + strEncryption + " EdgeSharedSeed")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            var strOutput = new StringBuilder();
            // Output lines arrive on another thread, so the builder is locked both when lines are
            // appended and when it is read.
            objController.OutputDataReceived += (sender, e) => { lock (strOutput) { strOutput.AppendLine(e.Data); } };
            objController.BeginOutputReadLine();
            Helpers.WaitUntil(() => { lock (strOutput) { return strOutput.ToString().Contains("refused by the Edge service"); } });
            // Closing standard input, then waiting up to 5 seconds, gives the process a chance to
            // exit before the collected output is returned.
            objController.StandardInput.Close();
            objController.WaitForExit(5000);
            lock (strOutput)
            {
                return strOutput.ToString();
            }
        }

        [Theory]
        [InlineData(true, "1")]
        [InlineData(false, "0")]
        public void HandshakeRunsToTheOemCheckThatRefusesTheStandIn(bool boolServiceEncryption, string strControllerEncryption)
        {
            using (var objSdServer = new Helpers.SdServerEvents())
            using (var objService = new Helpers.RunningService())
            {
                objService.MiriVel.PerformEncryption = boolServiceEncryption;
                var strOutput = RunControllerStandInUntilRefused(strControllerEncryption);

                // The handshake exchange 0079/1079 took place before the refusal.
                Assert.Contains("received 0079;0010;", strOutput);
                Assert.Contains("sent 1079;", strOutput);
                Assert.Contains("refused by the Edge service", strOutput);
                Assert.Equal("Controller Front Door is refused: its OEM certificate could not be verified", objSdServer.WaitFor("Controller Front Door is refused")[0]);
                // A refused controller is never added to ConnectedControllers.
                Assert.Empty(objService.MiriVel.ConnectedControllers);
            }
        }

        [Fact]
        public void ControllerWithOtherEncryptionSettingIsDropped()
        {
            using (var objSdServer = new Helpers.SdServerEvents())
            using (var objService = new Helpers.RunningService())
            using (var objController = new Helpers.PlainController("127.0.0.2"))
            {
                // The service loaded PerformEncryption as true, so this plain message does not
                // match its setting.
                objController.Send("1042;0010;");

                Assert.Equal("85140", objSdServer.WaitFor("The encryption setting of controller Front Door")[1]);
                // A read poll that succeeds with no bytes available means the service closed its
                // end.
                Assert.True(Helpers.WaitUntil(() => objController.Socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead) && objController.Socket.Available == 0));
            }
        }

        [Fact]
        public void CardTransactionBecomesUserEventAndLastAccess()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                // Helpers.Message fills in the length field for the body.
                objConnected.Controller.Send(Helpers.Message("1065", "0;0;1;0;2;20;0;10:15:30.123 12/11/2026;0;0;0;1001;26"));

                var arrEvent = objConnected.SdServer.WaitFor("Access granted to Ada Lovelace");
                Assert.Equal("Access granted to Ada Lovelace at Front Door-Reader 1", arrEvent[0]);
                Assert.Equal("96220", arrEvent[1]);
                // The service's acknowledgement is the first thing the controller receives.
                Assert.StartsWith("0067;0010;", objConnected.Controller.Received);
                // The message time "10:15:30.123 12/11/2026" is stored as 2026-12-11 10:15:30: day
                // first, milliseconds dropped.
                Assert.Equal("Front Door\t1.1.1.DR01\t2026-12-11 10:15:30", Helpers.Query("SELECT EC_LastAccessName, EC_LastAccessAddress, EC_LastAccessDateTime FROM Edge_Credentials WHERE EC_CredentialID = 1001"));
            }
        }

        [Fact]
        public void HeartbeatStatusAndUncategorizedData()
        {
            using (var objConnected = new Helpers.ConnectedController())
            {
                var dtBefore = DateTime.Now;
                objConnected.Controller.Send("1080;0010;");
                Assert.True(Helpers.WaitUntil(() => objConnected.Controller.Received.Contains("0080;0010;")));
                // A heartbeat updates LastHereIAmTime, so it must be at or after the moment taken
                // just before it was sent.
                Assert.True(objConnected.MiriVel.ControllerPropertiesList["1"].LastHereIAmTime >= dtBefore);

                objConnected.Controller.Send(Helpers.Message("1089", "0;1;5;"));
                // The third field of the status event is shown here as Monitor.
                Assert.Equal("Monitor", objConnected.SdServer.WaitFor("Controller Front Door status: Active")[2]);

                // a message shorter than its length field is only logged
                objConnected.Controller.Send("1069;0050;");
                // Message gives "1111;0014;odd;", which the event quotes whole.
                objConnected.Controller.Send(Helpers.Message("1111", "odd;"));
                objConnected.SdServer.WaitFor("Uncategorized data 1111;0014;odd; received from controller Front Door");
                // The second field of each event is its code; no event with code 85128 may appear.
                Assert.DoesNotContain(objConnected.SdServer.Events, x => x.Split(',')[1] == "85128");
            }
        }
    }
}
