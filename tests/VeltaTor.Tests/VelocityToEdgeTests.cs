/*
 * Exercises the VelocityToEdge bridge the way SDServer loads it, mostly beside a RunningService.
 * NewBridge subscribes to every typed event and queues each raised argument under the event's
 * name. WaitForRaised then polls that queue by name and MessageId, so events are matched whatever
 * order they arrive in. WithListeningBridge wraps a test body between StartListening and
 * StopListening. Together the tests cover the service-start notice, the mapping of event types
 * from Edge_EventDefinitions to typed events, raw and split socket messages, batch submission, the
 * debug log level and the notice for a stopped service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace VeltaTor.Tests
{
    /// <summary>
    /// VelocityToEdge as the SDServer loads it, beside the running service
    /// </summary>
    public class VelocityToEdgeTests
    {
        /// <summary>
        /// Handlers may run on the bridge's threads while the test thread reads, hence a concurrent
        /// queue. xUnit creates a new class instance for each test, so each test starts with an
        /// empty queue.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<string, dynamic>> _lstRaised = new ConcurrentQueue<Tuple<string, dynamic>>();

        private VelocityToEdge.VelocityToEdge NewBridge()
        {
            var objBridge = new VelocityToEdge.VelocityToEdge();
            // Storing the args as dynamic lets WaitForRaised and the asserts read MessageId,
            // Message and the other fields without naming their types.
            objBridge.UnhandledExceptionsEvent += e => Record("UnhandledExceptions", e);
            objBridge.HandledExceptionsEvent += e => Record("HandledExceptions", e);
            objBridge.UserTransactionsEvent += e => Record("UserTransactions", e);
            objBridge.IdentificationTasksEvent += e => Record("IdentificationTasks", e);
            objBridge.AccessTasksEvent += e => Record("AccessTasks", e);
            objBridge.EventLoggerTasksEvent += e => Record("EventLoggerTasks", e);
            objBridge.MonitorTasksEvent += e => Record("MonitorTasks", e);
            objBridge.StartTaskEvent += e => Record("StartTask", e);
            objBridge.RS485TaskEvent += e => Record("RS485Task", e);
            objBridge.IOLinkerTasksEvent += e => Record("IOLinkerTasks", e);
            objBridge.MomentaryCommandsEvent += e => Record("MomentaryCommands", e);
            return objBridge;
        }

        /// <summary>
        /// Runs the body with a listening bridge, stopping it afterwards
        /// </summary>
        private void WithListeningBridge(Action<VelocityToEdge.VelocityToEdge> body)
        {
            var objBridge = NewBridge();
            objBridge.StartListening();
            try
            {
                body(objBridge);
            }
            finally
            {
                // Stopping in finally frees port 9811 even when an assertion fails, so the next
                // test can listen on it.
                objBridge.StopListening();
            }
        }

        private void Record(string strEvent, EventArgs e)
        {
            _lstRaised.Enqueue(new Tuple<string, dynamic>(strEvent, e));
        }

        private dynamic WaitForRaised(string strEvent, int intMessageId)
        {
            Tuple<string, dynamic> objRaised = null;
            // The assignment inside the predicate keeps the match; the assert after it lists
            // everything raised if none was found.
            Helpers.WaitUntil(() => (objRaised = _lstRaised.FirstOrDefault(x => x.Item1 == strEvent && x.Item2.MessageId == intMessageId)) != null);
            Assert.True(objRaised != null, strEvent + " " + intMessageId + " not raised among " + string.Join(", ", _lstRaised.Select(x => x.Item1 + " " + x.Item2.MessageId)));
            return objRaised.Item2;
        }

        [Fact]
        public void ServiceStartIsRaisedAndAccepted()
        {
            using (var objService = new Helpers.RunningService())
            {
                WithListeningBridge(objBridge =>
                {
                    // 85026 is the started notice the service sends once the bridge is listening.
                    var objStarted = WaitForRaised("MonitorTasks", 85026);
                    Assert.Equal("The Velocity Edge service has started", objStarted.Message);
                    Assert.Equal(@"\\Edge.001", objStarted.VelocityAddress);
                    // The SDServer log shows the bridge's acceptance reply to the service.
                    Assert.True(Helpers.WaitUntil(() => System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EdgeLogs", "EdgeService-SDService",
                        "EdgeService-SDService-" + DateTime.Now.ToString("ddMMMyyyy") + ".log")).Contains("Received command(Accepted) from SDServer")));
                });
            }
        }

        /// <summary>
        /// Each row gives the event type stored in the definition, how many parameters to send and
        /// the typed event expected; an unknown type such as "Mystery" falls to HandledExceptions.
        /// </summary>
        [Theory]
        [InlineData("User Transactions", 6, "UserTransactions")]
        [InlineData("Identification Task", 11, "IdentificationTasks")]
        [InlineData("Access Task", 10, "AccessTasks")]
        [InlineData("EventLogger", 12, "EventLoggerTasks")]
        [InlineData("Monitor", 6, "MonitorTasks")]
        [InlineData("StartTask", 3, "StartTask")]
        [InlineData("rs485", 4, "RS485Task")]
        [InlineData("IOLinkerTasks", 10, "IOLinkerTasks")]
        [InlineData("MomentaryCommand", 3, "MomentaryCommands")]
        [InlineData("Unhandled Exceptions", 6, "UnhandledExceptions")]
        [InlineData("Handled Exceptions", 6, "HandledExceptions")]
        [InlineData("Mystery", 6, "HandledExceptions")]
        public void EachEventTypeIsRaisedAsItsTypedEvent(string strEventType, int intParameters, string strEvent)
        {
            Helpers.ResetDatabase();
            // Definition 9900 maps to event 99900, and its {CN} placeholder expands to the
            // controller name.
            Helpers.Query("INSERT INTO Edge_EventDefinitions (EED_EdgeMessageIdentifier, EED_MessageExpression, EED_VelocityEventID, EED_EdgeEventType, EED_AddressType, EED_VelocityEventType) VALUES (9900, 'Test event on {CN}', 99900, '" + strEventType + "', 'Controller', 'Test')");
            using (var objService = new Helpers.RunningService())
            {
                WithListeningBridge(objBridge =>
                {
                    // Waiting for the start notice ensures the service and bridge are connected
                    // before the event is sent.
                    WaitForRaised("MonitorTasks", 85026);

                    // The parameters are controller id "1" padded with empty strings, e.g. six
                    // parameters are "1" followed by five empty strings.
                    objService.MiriVel.NotifySdServer(null, 9900, new List<string> { "1" }.Concat(Enumerable.Repeat("", intParameters - 1)).ToList());

                    if (strEventType == "Mystery")
                    {
                        // An unknown type raises a separate 85153 notice instead of the 99900
                        // event.
                        Assert.Equal("Uncategorized event type Mystery received", WaitForRaised(strEvent, 85153).Message);
                    }
                    else
                    {
                        var objRaised = WaitForRaised(strEvent, 99900);
                        Assert.Equal("Test event on Front Door", objRaised.Message);
                        Assert.Equal(strEventType, objRaised.MessageType);
                        Assert.Equal("1", objRaised.ControllerId);
                        Assert.Equal("Front Door", objRaised.ControllerName);
                        Assert.Equal("1.1.1", objRaised.VelocityAddress);
                    }
                });
            }
        }

        [Fact]
        public void AMessageWithoutFieldsOrInSeveralReadsIsRaised()
        {
            WithListeningBridge(objBridge =>
            {
                using (var objService = new TcpClient("127.0.0.1", 9811))
                {
                    // This MiriVel only provides EncryptMessage; the test itself plays the
                    // service's side of the socket.
                    var objMiriVel = Helpers.NewMiriVel();
                    // A message with no commas is raised as HandledExceptions, with its whole text
                    // as Message.
                    objService.Client.Send(Encoding.ASCII.GetBytes(objMiriVel.EncryptMessage("Edge service message").PadRight(1000, ' ')));
                    Assert.True(Helpers.WaitUntil(() => _lstRaised.Any(x => x.Item1 == "HandledExceptions" && x.Item2.Message == "Edge service message")));

                    // The fields are comma-separated: message, event id, type, time, address and
                    // the rest.
                    var byteMessage = Encoding.ASCII.GetBytes(objMiriVel.EncryptMessage("Split event,99900,Handled Exceptions,2026-12-11 10:00:00,1.1.1,False,1,1,Front Door,,,,,Test,1").PadRight(1000, ' '));
                    // Sending the two 500-byte halves with a pause between them makes the bridge
                    // join two reads into one message.
                    objService.Client.Send(byteMessage, 0, 500, SocketFlags.None);
                    Thread.Sleep(300);
                    objService.Client.Send(byteMessage, 500, 500, SocketFlags.None);
                    Assert.Equal("Split event", WaitForRaised("HandledExceptions", 99900).Message);
                }
            });
        }

        [Fact]
        public void SubmittedBatchesRaiseTypedEventsAndTheConfigurationIsReloaded()
        {
            Helpers.ResetDatabase();
            using (var objService = new Helpers.RunningService())
            {
                WithListeningBridge(objBridge =>
                {
                    WaitForRaised("MonitorTasks", 85026);
                    // Raising the level in the database first makes the reload after batch 5
                    // visible on the bridge's own MiriVel.
                    Helpers.Query("UPDATE Edge_Configurations SET EC_DebugLoggingLevel = 4");

                    objBridge.SubmitBatch("5");

                    Assert.Equal("Edge configuration 1 has been applied", WaitForRaised("UserTransactions", 85119).Message);
                    Assert.True(Helpers.WaitUntil(() => Helpers.Query("SELECT EBM_Status FROM Edge_BatchMaster WHERE EBM_BatchID = 5") == "Complete"));
                    // The bridge's private MiriVel is read by reflection to see its
                    // ConfiguredLoggingLevel.
                    var objBridgeMiriVel = (MiriVel)typeof(VelocityToEdge.VelocityToEdge).GetField("_objMiriVel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objBridge);
                    Assert.True(Helpers.WaitUntil(() => objBridgeMiriVel.ConfiguredLoggingLevel == 4));

                    // Batch 2 queues credential commands and raises 85101.
                    objBridge.SubmitBatch("2");

                    Assert.Equal("Commands queued to add or modify credential 1002", WaitForRaised("UserTransactions", 85101).Message);
                });
            }
            // The database is reset again because the test changed the configuration and the batch
            // statuses.
            Helpers.ResetDatabase();
        }

        [Fact]
        public void DebugLogLevelIsSetInTheDatabase()
        {
            Helpers.ResetDatabase();
            // No listening is needed; the level goes straight to the database.
            new VelocityToEdge.VelocityToEdge().SetDebugLogLevel("3");

            Assert.Equal("3", Helpers.Query("SELECT EC_DebugLoggingLevel FROM Edge_Configurations"));
            Helpers.ResetDatabase();
        }

        [Fact]
        public void StopListeningClosesTheListenerAndAStoppedServiceIsReported()
        {
            // With no service running, the bridge raises 85141 as a handled exception.
            WithListeningBridge(objBridge => Assert.Equal("The Velocity Edge service is not running", WaitForRaised("HandledExceptions", 85141).Message));

            // After StopListening nothing accepts on port 9811, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9811));
        }
    }
}
