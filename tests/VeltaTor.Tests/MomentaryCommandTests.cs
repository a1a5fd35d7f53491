/*
 * Sends momentary commands the way SDServer does, through a fresh VelocityToEdge bridge, to a
 * ConnectedController helper that holds a fake controller and a fake SDServer. Each test checks
 * the text the controller receives, replies as a controller would, and waits for the service's
 * report to the SDServer. The commands covered are unlock, set time, file extraction, reboot, an
 * unknown command and a command to a controller that is not connected. One test calls RalveRia's
 * private members by reflection to check that an encrypted file payload is saved unchanged.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace VeltaTor.Tests
{
    /// <summary>
    /// Momentary commands typed at the SDServer reach the controller through VelocityToEdge and the service
    /// </summary>
    public class MomentaryCommandTests
    {
        /// <summary>
        /// Each command gets its own bridge, kept open for 300 ms before it is disposed, so tests
        /// share no bridge state.
        /// </summary>
        private static void SendFromSdServer(string strCommand, string strControllerId)
        {
            using (var objBridge = new VelocityToEdge.VelocityToEdge())
            {
                objBridge.SendMomentaryCommand(strCommand, strControllerId);
                System.Threading.Thread.Sleep(300);
            }
        }

        [Fact]
        public void UnlockReachesTheControllerAndItsAnswerTheSdServer()
        {
            using (var objConnected = new Helpers.ConnectedController())
            {
                SendFromSdServer(MiriVel.MomentaryCommandUnlock, "1");

                // The exact text is compared; the second argument prints what did arrive when the
                // wait runs out.
                Assert.True(Helpers.WaitUntil(() => objConnected.Controller.Received == "0094;0016;0;0;1;0094;0016;0;2;1;"), objConnected.Controller.Received);
                // The controller's 1094 reply is what lets the service report the command as done;
                // field 2 of that report is the event type.
                objConnected.Controller.Send(Helpers.Message("1094", "0;0012;0;"));
                Assert.Equal("MomentaryCommand", objConnected.SdServer.WaitFor("Momentary command Unlock-Door done on controller Front Door")[2]);
            }
        }

        [Fact]
        public void SetTimeRebootAndExtractFiles()
        {
            using (var objConnected = new Helpers.ConnectedController())
            {
                SendFromSdServer(MiriVel.MomentaryCommandSetCurrentTime, "1");
                Assert.True(Helpers.WaitUntil(() => objConnected.Controller.Received.StartsWith("0018;")));
                // The time reply is sent as raw text rather than through Helpers.Message.
                objConnected.Controller.Send("1018;0010;");
                objConnected.SdServer.WaitFor("Momentary command executed on controller Front Door");

                SendFromSdServer(MiriVel.MomentaryCommandExtractDbFiles, "1");
                // The extraction request names the file's path on the controller.
                Assert.True(Helpers.WaitUntil(() => objConnected.Controller.Received.Contains("/mnt/flash/TaskConfig/CardSets;")));
                objConnected.Controller.Send(Helpers.Message("1033", "schedule rows;"));
                var strSaved = Path.Combine(objConnected.MiriVel.LocalFileGenerationPath, "EdgeWorkingFolder", "1", "CardSets");
                // The file is saved under the working folder in a subfolder named after the
                // controller id.
                Assert.True(Helpers.WaitUntil(() => File.Exists(strSaved) && File.ReadAllText(strSaved).EndsWith("schedule rows")));

                SendFromSdServer(MiriVel.MomentaryCommandRebootController, "1");
                objConnected.SdServer.WaitFor("Controller Front Door was disconnected by the Edge service");
                // The reboot command is the last text the controller received before the service
                // disconnected it.
                Assert.EndsWith("0096;0013;32;", objConnected.Controller.Received);
                Assert.DoesNotContain("1", objConnected.MiriVel.ConnectedControllers);
            }
        }

        [Fact]
        public void ExtractedBinaryFileIsSavedAsTheControllerSentIt()
        {
            using (var objService = new Helpers.RunningService())
            {
                var objMiriVel = objService.MiriVel;
                // A separate RalveRia is given the same private key that is used to build the
                // message, so it can decrypt what it encrypted.
                var objRalveRia = new RalveRia(objMiriVel);
                var byteKey = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
                typeof(RalveRia).GetField("_byteEncryptionKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(objRalveRia, byteKey);
                // The file name to save under is taken from the controller's current file name.
                objMiriVel.ControllerPropertiesList["1"].ControllerCurrentFileName = objMiriVel.FileNameIdentDb;
                var byteContent = Encoding.ASCII.GetBytes("1001 12345");

                // the 1033 message of an encrypting controller: its length, then the encrypted message
                var byteMessage = (byte[])typeof(RalveRia).GetMethod("GetEncryptedString", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(objRalveRia, new object[] { Encoding.ASCII.GetBytes("1033;0020;").Concat(byteContent).ToArray(), byteKey });
                // Arguments are the encrypted bytes, an empty string, the byte count and
                // controller id "1".
                typeof(RalveRia).GetMethod("SaveFilesFromController", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objRalveRia, new object[] { byteMessage, "", byteMessage.Length, "1" });

                // The saved file holds only the content after the "1033;0020;" header, byte for
                // byte.
                Assert.Equal(byteContent, File.ReadAllBytes(Path.Combine(objMiriVel.LocalFileGenerationPath, objMiriVel.WorkingFolder, "1", objMiriVel.FileNameIdentDb)));
            }
        }

        [Fact]
        public void UnknownCommandAndDisconnectedController()
        {
            using (var objConnected = new Helpers.ConnectedController())
            {
                // "9099" matches no momentary command, so only a report to the SDServer results.
                SendFromSdServer("9099", "1");
                objConnected.SdServer.WaitFor("Unknown momentary command 9099");

                SendFromSdServer(MiriVel.MomentaryCommandLock, "2");
                objConnected.SdServer.WaitFor("Controller Back Door is not connected");
                // Controller 1 received nothing, so neither the unknown command nor the command
                // for controller 2 reached it.
                Assert.Equal("", objConnected.Controller.Received);
            }
        }
    }
}
