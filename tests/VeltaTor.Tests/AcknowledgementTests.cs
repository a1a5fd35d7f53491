/*
 * Checks how MiriVel.GetAcknowledgementFromController settles a command for controller "7". Each
 * test sets up that controller and a batch entry with command id 41, then lets a RalveRia feed a
 * controller message about 200 ms later while the wait is running. A message of "1030;0010;" must
 * give SUCCESSFUL and add the id to PassedCommands. "9910;0015;1007;" must give neither SUCCESSFUL
 * nor TIMEOUT and must add the id to FailedCommands. No message at all must give exactly TIMEOUT.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VeltaTor.Tests
{
    public class AcknowledgementTests
    {
        private readonly MiriVel _objMiriVel = Helpers.NewMiriVel();

        public AcknowledgementTests()
        {
            // A 2000 ms limit checked every 10 ms leaves ample room for the message fed in after
            // 200 ms, so the answered tests don't end in TIMEOUT.
            _objMiriVel.ControllerResponseLoopMilliseconds = 10;
            _objMiriVel.ControllerResponseWaitMilliseconds = 2000;
            _objMiriVel.ControllerPropertiesList = new ConcurrentDictionary<string, MiriVel.ControllerProperties>();
            _objMiriVel.ControllerPropertiesList["7"] = new MiriVel.ControllerProperties { ControllerAddress = "1.1.7" };
            _objMiriVel.ControllerBatchExecutionPropertiesList = new ConcurrentDictionary<string, MiriVel.ControllerExecutionProperties>();
            _objMiriVel.ControllerBatchExecutionPropertiesList["7"] = new MiriVel.ControllerExecutionProperties
            {
                CommandId = "41",
                PassedCommands = new StringBuilder(),
                FailedCommands = new StringBuilder()
            };
        }

        private string AcknowledgementFor(string strControllerMessage)
        {
            // the controller answers after the command was sent, while the service waits for it
            if (strControllerMessage != null)
            {
                var byteMessage = Encoding.ASCII.GetBytes(strControllerMessage);
                Task.Delay(200).ContinueWith(t => new RalveRia(_objMiriVel).ProcessMessageFromController("7", byteMessage.Length, byteMessage, null));
            }
            return _objMiriVel.GetAcknowledgementFromController("7");
        }

        [Fact]
        public void AcknowledgedCommandIsSuccessful()
        {
            Assert.Contains("SUCCESSFUL", AcknowledgementFor("1030;0010;"));
            // The id is appended with a leading comma, so one passed command reads ",41".
            Assert.Equal(",41", _objMiriVel.ControllerBatchExecutionPropertiesList["7"].PassedCommands.ToString());
        }

        [Fact]
        public void RefusedCommandFails()
        {
            var strResult = AcknowledgementFor("9910;0015;1007;");

            Assert.DoesNotContain("SUCCESSFUL", strResult);
            Assert.DoesNotContain("TIMEOUT", strResult);
            Assert.Equal(",41", _objMiriVel.ControllerBatchExecutionPropertiesList["7"].FailedCommands.ToString());
        }

        [Fact]
        public void UnansweredCommandTimesOut()
        {
            // With no message scheduled, the short 100 ms limit keeps this test quick.
            _objMiriVel.ControllerResponseWaitMilliseconds = 100;

            Assert.Equal("TIMEOUT", AcknowledgementFor(null));
        }
    }
}
