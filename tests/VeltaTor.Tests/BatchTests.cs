/*
 * Runs whole batches through the running service with controller 1 attached as a plain socket.
 * Each test resets the sample database, puts a batch id on the service's batch queue, and then
 * watches three things: the batch's EBM_Status row, the decrypted events that reach the SDServer
 * end, and the raw text controller 1 received. Submit, WaitForBatchStatus and Commands are the
 * shared steps. Submit enqueues the batch, WaitForBatchStatus polls until the status is final, and
 * Commands counts queue rows for one batch item, controller and status. Controller 2 stays
 * unconnected in most tests, so batches that also target it are expected to end Incomplete with
 * its commands left Queued.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VeltaTor.Tests
{
    /// <summary>
    /// Batches queued as the SDServer submits them and run by the service's worker, controller 1 connected, controller 2 not
    /// </summary>
    public class BatchTests
    {
        /// <summary>
        /// Both flags are set, so the worker is asked to write the batch's commands into
        /// Edge_CommandsQueue and also to send them. The id must match an EBM_BatchID in the seeded
        /// or inserted rows.
        /// </summary>
        private static void Submit(Helpers.ConnectedController objConnected, string strBatchId)
        {
            objConnected.MiriVel.BatchQueue.Enqueue(new MiriVel.BatchProcessingDetails { BatchId = strBatchId, GenerateCommands = true, ExecuteCommands = true });
        }

        /// <summary>
        /// Returns the last status read, not just a final one. The assignment inside the lambda
        /// keeps each value read, so after a timeout a value such as Processing comes back and the
        /// caller's Assert.Equal reports it.
        /// </summary>
        private static string WaitForBatchStatus(string strBatchId)
        {
            string strStatus = null;
            Helpers.WaitUntil(() => new[] { "Complete", "Incomplete", "Failed" }.Contains(strStatus = Helpers.Query("SELECT EBM_Status FROM Edge_BatchMaster WHERE EBM_BatchID = " + strBatchId)));
            return strStatus;
        }

        /// <summary>
        /// The count comes back as text, e.g. "2", because Helpers.Query returns the first column
        /// of the first output row. The ids are inlined as numbers and the status as a quoted
        /// literal.
        /// </summary>
        private static string Commands(string strBatchItemId, string strControllerId, string strStatus)
        {
            return Helpers.Query("SELECT COUNT(*) FROM Edge_CommandsQueue WHERE CQ_BatchItemID = " + strBatchItemId + " AND CQ_ControllerID = " + strControllerId + " AND CQ_Status = '" + strStatus + "'");
        }

        [Fact]
        public void AccessConfigurationBatch()
        {
            // Starts from the seed, so the batch, batch item and command ids and counts asserted
            // below are the seeded ones.
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                // The IO rules are read from the support files folder under the generation path.
                // Writing one rule here lets a later assertion find it, followed by G(1)=S(1), in
                // what the controller received.
                var strIoRules = Path.Combine(objConnected.MiriVel.LocalFileGenerationPath, "EdgeSupportFiles", "IOLinkerRules.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(strIoRules));
                File.WriteAllText(strIoRules, "I(1)=O(1)");

                Submit(objConnected, "1");

                // The final status is checked before the events, because WaitForBatchStatus is
                // what holds the test until the worker has finished.
                Assert.Equal("Incomplete", WaitForBatchStatus("1"));
                // WaitFor searches every collected event rather than only new ones. The events
                // therefore need not arrive in this order, but each one must arrive.
                foreach (var strEvent in new[] { "Batch Access Configurations is being prepared", "Commands queued to download door groups to controller Front Door",
                    "Commands queued to download schedules to all controllers", "Commands queued to download holidays to all controllers",
                    "Commands queued to download properties to controller Front Door", "Commands queued to download IO rules to controller Front Door",
                    "Commands queued to disable other access modes in controller Front Door" })
                {
                    objConnected.SdServer.WaitFor(strEvent);
                }
                Assert.Contains("0030;0043;/mnt/flash/TaskConfig/DoorGroups;", objConnected.Controller.Received);
                Assert.Contains("0088;0037;GMT0BST,M3.5.0/1,M10.5.0/2;", objConnected.Controller.Received);
                // Carriage returns are removed first, so the check holds whether the rules were
                // sent with CRLF or LF line ends.
                Assert.Contains("I(1)=O(1)\nG(1)=S(1)", objConnected.Controller.Received.Replace("\r", ""));
                // Query joins columns with tabs. Item 11 had 4 commands generated, 4 executed, 4
                // passed and 0 failed.
                Assert.Equal("4\t4\t4\t0", Helpers.Query("SELECT EBI_CommandsGenerated, EBI_CommandsExecuted, EBI_CommandsPassed, EBI_CommandsFailed FROM Edge_BatchItems WHERE EBI_BatchItemID = 11"));
                Assert.Equal("0", Helpers.Query("SELECT COUNT(*) FROM Edge_CommandsQueue WHERE CQ_ControllerID = 1 AND CQ_Status <> 'Passed'"));
                // Item 12 is aimed at controller 2, which never connects here, so both of its
                // commands stay Queued. This is what leaves the batch Incomplete.
                Assert.Equal("2", Commands("12", "2", "Queued"));
            }
        }

        [Fact]
        public void CredentialBatch()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                Submit(objConnected, "2");

                Assert.Equal("Incomplete", WaitForBatchStatus("2"));
                // Batch item 2.23 needed no download, so it leaves no row in the queue, as the
                // last assertion checks.
                objConnected.SdServer.WaitFor("No download required in batch 2.23");
                Assert.Contains("0024;0063;1002;67890;0;2026/01/01-00:00:00;2036/01/01-00:00:00;", objConnected.Controller.Received);
                Assert.Contains("0022;0022;0;1;12345;0;", objConnected.Controller.Received);
                // CONCAT_WS keeps empty strings, so credential 1001's empty match code shows up as
                // two spaces in the next assertion ("0", "", "0", "0" joined). Credential 1002 was
                // given its unique id, its match code, IDF 2 and Downloaded 1.
                Assert.Equal("1002 67890 2 1", Helpers.Query("SELECT CONCAT_WS(' ', ECI_UniqueId, ECI_MatchCode, ECI_IDF, ECI_Downloaded) FROM Edge_CredentialsInfo WHERE ECI_CredentialID = 1002"));
                Assert.Equal("0  0 0", Helpers.Query("SELECT CONCAT_WS(' ', ECI_UniqueId, ECI_MatchCode, ECI_IDF, ECI_Downloaded) FROM Edge_CredentialsInfo WHERE ECI_CredentialID = 1001"));
                Assert.Equal("0", Helpers.Query("SELECT COUNT(*) FROM Edge_CommandsQueue WHERE CQ_BatchItemID = 23"));
            }
        }

        [Fact]
        public void AllCredentialsAreBuiltIntoTheCardDatabaseAndCleared()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                Submit(objConnected, "3");

                Assert.Equal("Incomplete", WaitForBatchStatus("3"));
                objConnected.SdServer.WaitFor("Building the credential database has ended");
                objConnected.SdServer.WaitFor("Commands queued to download all credentials to all controllers");
                objConnected.SdServer.WaitFor("Commands queued to clear all credentials in all controllers");
                var strWorkingFolder = Path.Combine(objConnected.MiriVel.LocalFileGenerationPath, "EdgeWorkingFolder");
                // The built card database file starts with credential 1001 and its code 12345.
                Assert.StartsWith("1001 12345", File.ReadAllText(Path.Combine(strWorkingFolder, "IdentDB")));
                Assert.Contains("0030;0043;/mnt/flash/TaskConfig/NewIdentDB;", objConnected.Controller.Received);
                // The controller is sent the file's full local path, so that path appears in the
                // received text.
                Assert.Contains(Path.Combine(strWorkingFolder, "IdentDB"), objConnected.Controller.Received);
                // Clearing the credentials in the controllers leaves all three credential rows in
                // the database.
                Assert.Equal("3", Helpers.Query("SELECT COUNT(*) FROM Edge_CredentialsInfo"));
            }
        }

        [Fact]
        public void ControllerBatchThenPendingOnTheControllerThatComesBack()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                Submit(objConnected, "4");
                Assert.Equal("Incomplete", WaitForBatchStatus("4"));
                objConnected.SdServer.WaitFor("Commands queued to enable other access modes in all controllers");
                // Controller 1 receives command 21 of batch 4 at once, while controller 2's three
                // commands for item 41 wait in Queued.
                Assert.Contains("0012;0013;21", objConnected.Controller.Received);
                Assert.Equal("3", Commands("41", "2", "Queued"));

                using (var objBackDoor = new Helpers.PlainController("127.0.0.3"))
                {
                    // the state the OEM check leaves a controller that passed it, with its pending batches
                    var objBackDoorProperties = objConnected.MiriVel.ControllerPropertiesList["2"];
                    // The service sees the back door's local endpoint as the remote end, which is
                    // how AcceptedSocket finds the matching socket.
                    objBackDoorProperties.CurrentSocket = objConnected.Service.AcceptedSocket(objBackDoor.Socket.LocalEndPoint);
                    objConnected.MiriVel.ConnectedControllers.Add("2");
                    // The pending batches come from the same stored procedure the service uses.
                    // Once they are set on controller 2, the worker sends that controller its
                    // queued commands.
                    objBackDoorProperties.PendingBatchesForController = new TelmeRa(Helpers.ConnectionString).GetDataSetByCommand("Edge_SP_GetIncompleteBatches", new List<System.Array> { new[] { "@iControllerID", "Int", "2" } });

                    // The batch turns Complete only after controller 2's queued commands have been
                    // run.
                    Assert.True(Helpers.WaitUntil(() => Helpers.Query("SELECT EBM_Status FROM Edge_BatchMaster WHERE EBM_BatchID = 4") == "Complete"));
                    Assert.Contains("0012;0013;20", objBackDoor.Received);
                    // Six command rows in all for batch 4, three of them controller 2's.
                    Assert.Equal("6", Helpers.Query("SELECT COUNT(*) FROM Edge_CommandsQueue WHERE CQ_BatchID = 4"));
                    objConnected.SdServer.WaitFor("Batch Other Access Modes is complete");
                }
            }
        }

        [Fact]
        public void ExecutionRecordsPassedFailedAndUnansweredCommands()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                // A 1-second reply wait makes the unanswered third command time out quickly.
                objConnected.MiriVel.ControllerResponseWaitMilliseconds = 1000;
                // recorded commands whose ids hold the ids of the new ones, as 112 holds 12
                var intNextCommandId = int.Parse(Helpers.Query("SELECT COALESCE(MAX(CQ_CommandID), 0) + 1 FROM Edge_CommandsQueue"));
                // The next command id is one above the current maximum; with a maximum of 11 it is
                // 12, and the list gets ",112,113,…,131". Any match on parts of an id would then
                // wrongly count the new commands as passed.
                objConnected.MiriVel.ControllerBatchExecutionPropertiesList["1"].PassedCommands.Append("," + string.Join(",", Enumerable.Range(intNextCommandId, 20).Select(x => "1" + x)));
                // The three EXECUTEEXE commands are answered in turn with an acknowledgement, a
                // failure reply and no answer at all.
                objConnected.Controller.BatchAnswers.Enqueue("1030;0010;");
                objConnected.Controller.BatchAnswers.Enqueue("9910;0015;1007;");
                objConnected.Controller.BatchAnswers.Enqueue("");

                Submit(objConnected, "4");

                Assert.Equal("Incomplete", WaitForBatchStatus("4"));
                // In the queue, one command is Passed and one is Failed; the unanswered one is in
                // neither count.
                Assert.Equal("1 1", string.Join(" ", Commands("41", "1", "Passed"), Commands("41", "1", "Failed")));
                // The batch item counts the unanswered command as failed, giving 3 executed, 1
                // passed and 2 failed.
                Assert.Equal("3\t1\t2", Helpers.Query("SELECT EBI_CommandsExecuted, EBI_CommandsPassed, EBI_CommandsFailed FROM Edge_BatchItems WHERE EBI_BatchItemID = 41"));
                // The second field of an event is its code, compared as text.
                Assert.Equal("85058", objConnected.SdServer.WaitFor("EXECUTEEXE Response for BatchItemID 41 is not received")[1]);
                // A controller that does not answer is removed from ConnectedControllers.
                Assert.DoesNotContain("1", objConnected.MiriVel.ConnectedControllers);
            }
        }

        [Fact]
        public void FilesThatCannotBeWrittenAreNotSent()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                // the flat files are written through the temporary file, the card database build takes its log file from the support files
                var strTempFile = Path.Combine(objConnected.MiriVel.LocalFileGenerationPath, objConnected.MiriVel.LocalTempFileName);
                var strBuildLog = Path.Combine(objConnected.MiriVel.LocalFileGenerationPath, "EdgeSupportFiles", "BDLogFile.txt");
                // A directory in place of the temp file makes every write through it fail, while
                // the batch itself still runs.
                File.Delete(strTempFile);
                Directory.CreateDirectory(strTempFile);
                try
                {
                    Submit(objConnected, "1");
                    Assert.Equal("Complete", WaitForBatchStatus("1"));
                    // No file transfer starting 0032;0010; reaches the controller when the file
                    // could not be written.
                    Assert.DoesNotContain("0032;0010;", objConnected.Controller.Received);
                }
                finally
                {
                    // Removing the directory in finally lets later tests write the temp file
                    // again, even if an assertion failed.
                    Directory.Delete(strTempFile);
                }

                File.Delete(strBuildLog);
                // The same trick on the build log file makes the card database build fail, and
                // with it batch 3.
                Directory.CreateDirectory(strBuildLog);
                try
                {
                    Submit(objConnected, "3");
                    Assert.Equal("Failed", WaitForBatchStatus("3"));
                }
                finally
                {
                    Directory.Delete(strBuildLog);
                }
            }
        }

        [Fact]
        public void AbortFromTheSdServerStopsTheRunningBatch()
        {
            Helpers.ResetDatabase();
            using (var objConnected = new Helpers.ConnectedController())
            {
                // The first EXECUTEEXE is left unanswered, so the worker waits inside item 11
                // while the abort arrives.
                objConnected.Controller.BatchAnswers.Enqueue("");
                Submit(objConnected, "1");
                // The trailing space keeps this from matching a batch item id that merely starts
                // with 11.
                Assert.True(Helpers.WaitUntil(() => objConnected.Controller.Received.Contains("EXECUTEEXE 11 ")));

                // The abort is sent through VelocityToEdge, the same path the SDServer uses, with
                // batch 1's id.
                new VelocityToEdge.VelocityToEdge().SendMomentaryCommand(MiriVel.MomentaryCommandAbortBatch, "1");
                // The service has to record the abort before the late answer is sent, so the
                // worker sees it when it continues.
                Assert.True(Helpers.WaitUntil(() => objConnected.MiriVel.BatchesToAbort.Contains("1")));
                // This late acknowledgement releases the waiting command; the worker then stops
                // the batch instead of going on to item 12.
                objConnected.Controller.Send("1030;0010;");

                objConnected.SdServer.WaitFor("Batch Access Configurations was aborted");
                // An aborted batch keeps the Processing status, and none of item 12's commands
                // passed.
                Assert.Equal("Processing", Helpers.Query("SELECT EBM_Status FROM Edge_BatchMaster WHERE EBM_BatchID = 1"));
                Assert.Equal("0", Helpers.Query("SELECT COUNT(*) FROM Edge_CommandsQueue WHERE CQ_BatchItemID = 12 AND CQ_Status = 'Passed'"));
            }
        }

        [Fact]
        public void BatchesThatCannotRun()
        {
            Helpers.ResetDatabase();
            // Three batches that cannot run: an unknown batch type, an unknown batch item type,
            // and a credential id with no credential row.
            Helpers.Query("INSERT INTO Edge_BatchMaster (EBM_BatchID, EBM_Name, EBM_BatchType) VALUES (6, 'Odd', 'Mystery'), (7, 'Odd Item', 'Controller'), (8, 'Missing', 'Credential')");
            Helpers.Query("INSERT INTO Edge_BatchItems (EBI_BatchItemID, EBI_BatchID, EBI_BatchItemType, EBI_BatchItemValue) VALUES (61, 6, 'Door Groups', '1'), (71, 7, 'Mystery', '1'), (81, 8, 'AddModCredential', '9999')");
            using (var objConnected = new Helpers.ConnectedController())
            {
                Submit(objConnected, "6");
                Submit(objConnected, "7");
                Submit(objConnected, "8");

                // The event names the failing item as batch.item.
                objConnected.SdServer.WaitFor("Unknown batch type Mystery in batch item 6.61");
                Assert.Equal("Failed", WaitForBatchStatus("8"));
                objConnected.SdServer.WaitFor("Generating the batch commands failed");

                // With no controllers configured, a submitted batch is deleted rather than run.
                Helpers.Query("DELETE FROM Edge_ControllerMaster");
                Submit(objConnected, "2");
                objConnected.SdServer.WaitFor("No controllers are configured: the batch was deleted");
                Assert.Equal("0", Helpers.Query("SELECT COUNT(*) FROM Edge_BatchMaster WHERE EBM_BatchID = 2"));
            }
        }
    }
}
