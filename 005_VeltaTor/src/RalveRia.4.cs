/*
 * Runs queued controller commands for each item of a batch and records how they went.
 * ExecuteBatchCommands reads the batch items from the database and, for each item, the target
 * controllers. It then works through those controllers in parallel. For each controller it builds
 * null-terminated command strings from the queue rows, sends them through
 * SendEncodedCommandToController, waits for each acknowledgement and adds to shared pass and fail
 * counters, which are then written back per item. Sending turns each character into one byte,
 * optionally encrypts the bytes with the controller's own key, and starts an asynchronous send
 * that SendEncodedCallback completes. ValidateAcknowledgementFromController relies on the
 * CommandId stored for a controller just before its command is sent, so it can record each
 * command's pass or fail status only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace VeltaTor
{
    /// <summary>
    /// Manager class for Edge Command(EXECUTEEXE & RENAMEFILE)
    ///   1. Generates a list of commands based on credential association present in particular batch
    ///   2. Executes Commands asynchronously for all Batch ItemIds
    ///   3. Validates the acknowledgement response from Controller for each command and updates its execution state 
    /// </summary>
    public partial class RalveRia
    {
        /// <summary>
        /// skip the file download controller activity for the credential for which the file already exists in the controller
        /// </summary>
        private void SkipCredentialDownload(string strCredentialId)
        {
            // The third slot carries the batch and item as "BatchId.BatchItemId", for example
            // "12.7", and the sixth slot carries the credential, so both must be set in
            // CurrentBatchId and CurrentBatchItemId before this is called.
            _lstEventParameters = new List<string> { "", "", _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId, "", "", strCredentialId };
            // Event code 186 is reported with the shared _lstEventParameters field, which this
            // call overwrites, so it must not run while another method is still building that
            // list.
            _objMiriVel.NotifySdServer(null, 186, _lstEventParameters);
            _objMiriVel.WriteLogFile("0", "No " + _objMiriVel.EdgeShortName + " download required for credential (ID " + strCredentialId + ") in Batch(" + _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId + ")", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
        }

        /// <summary>
        /// executes batch commands for all batch items in the given batch
        /// </summary>
        private void ExecuteBatchCommands(string strBatchId)
        {
            // Any exception that escapes the parallel loop arrives here, wrapped in an
            // AggregateException by Parallel.ForEach, and the count update for the current item is
            // then skipped.
            try
            {
                // The current batch is stored on the shared object first because
                // LoadBatchNamingInformation and the later logging and notifications read it from
                // there.
                _objMiriVel.CurrentBatchId = strBatchId;
                _objMiriVel.LoadBatchNamingInformation();
                // The parallel loop checks against this value, read once when the batch starts,
                // instead of reading ConnectedControllers again for every controller.
                var tempConnectedControllers = _objMiriVel.ConnectedControllers;

                //Get all distinct credential ids from CommandsQueue table for the given batchid
                _lstDbParameters = new List<Array>
                {
                    new[] {"@iBatchID", "Int", strBatchId}
                };

                // Each parameter is a string array of name, SQL type and value; the value stays a
                // string even for Int parameters.
                using (var batchItemsDataTable = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetDistinctBatchItemsInBatch", _lstDbParameters))
                {
                    // if all files already exist in controller and no file download required then skip
                    if (batchItemsDataTable.Rows.Count == 0)
                    {
                        // An empty result means no queued items for this batch, so the flag is set
                        // and nothing is executed or counted.
                        _NoDownloadRequired = true;
                        return;
                    }

                    foreach (DataRow drBatchItemId in batchItemsDataTable.Rows)
                    {
                        // The abort list is checked before each batch item, so an abort takes
                        // effect between items: items already run keep their stored counts, and
                        // the remaining items are never started.
                        if (_objMiriVel.BatchesToAbort.Contains(strBatchId))
                        {
                            _lstEventParameters = new List<string> { "", "", strBatchId, "", "", "" };
                            _objMiriVel.NotifySdServer(null, 178, _lstEventParameters);
                            _objMiriVel.WriteLogFile("0", "Batch (" + strBatchId + ") has been manually aborted.", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                            // Only the item loop is left; the method then ends normally without
                            // raising the failure event.
                            break;
                        }
                        var strBatchItemId = drBatchItemId["CQ_BatchItemID"].ToString();
                        // The current item is stored on the shared object so that later logging
                        // and SkipCredentialDownload report the right "batch.item" pair.
                        _objMiriVel.CurrentBatchItemId = strBatchItemId;

                        // Get all the distinct controller ids from CommandQueue table portaining to given batchitemid AND are present in ConnectedControllersList
                        // Once the batch item is established with all the controllers target for distribution, do not replace current set with Connected Controllers
                        _lstDbParameters = new List<Array>
                        {
                            new[] {"@iBatchItemID", "Int", strBatchItemId}
                        };

                        // Only controllers returned here for this item are worked on, and an item
                        // with no rows writes no executed count at all.
                        using (var controllersDataTable = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetDistinctControllersInBatch", _lstDbParameters))
                        {
                            if (controllersDataTable.Rows.Count > 0)
                            {
                                // start execution
                                var timer = new Stopwatch();
                                timer.Start();

                                // These counters are shared by all parallel controller iterations,
                                // which is why every change below goes through Interlocked. For
                                // example, two controllers each with three commands, one of which
                                // times out on its second command, give 5 executed, 4 passed and 1
                                // failed.
                                var intCommandsExecuted = 0;
                                var intCommandsPassed = 0;
                                var intCommandsFailed = 0;
                                var lockCommandExecution = new Object();

                                // Foreach connected controller in this commands queue table for the given batchitemid
                                Parallel.ForEach(controllersDataTable.AsEnumerable(), drControllerId =>
                                {
                                    // Each iteration handles one controller, and a return inside
                                    // this lambda only ends the work for that controller.
                                    var strControllerId = drControllerId["CQ_ControllerID"].ToString();

                                    // A controller with no batch execution entry is skipped,
                                    // because the CommandId that the acknowledgement path needs
                                    // could not be stored for it.
                                    if (!_objMiriVel.ControllerBatchExecutionPropertiesList.ContainsKey(strControllerId))
                                    {
                                        return;
                                    }

                                    // Controllers that are queued but not in the connected set are
                                    // skipped silently and add nothing to any counter.
                                    if (tempConnectedControllers.Contains(strControllerId))
                                    {
                                        Socket currentSocket = _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket;
                                        // Locking on the socket lets only one thread at a time
                                        // send on it and wait for its acknowledgement; anything
                                        // else that locks the same socket waits until this
                                        // controller's commands are done.
                                        lock (currentSocket)
                                        {
                                            _objMiriVel.WriteLogFile(strControllerId, "Executing Commands for Batch Item(" + strBatchItemId + ")", MiriVel.DebugLevel.Normal, _objMiriVel.ConfiguredLoggingLevel);
                                            // Generate List of EXECUTEEXE and RENAMEFILE commands from CommandQueue table for given batch item and controller
                                            var lstDbParameters = new List<Array>
                                            {
                                                new[] {"@iBatchItemID", "Int", strBatchItemId},
                                                new[] {"@iControllerID", "Int", strControllerId}
                                            };

                                            // This list is a local variable, because the shared
                                            // _lstDbParameters field would be overwritten by the
                                            // other controllers running in parallel.
                                            using (var commandDataTable = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetDistinctCommandsForController", lstDbParameters))
                                            {
                                                if (commandDataTable.Rows.Count == 0)
                                                {
                                                    // Setting CommandId to an empty string makes
                                                    // ValidateAcknowledgementFromController ignore any
                                                    // response from this controller, because it only
                                                    // acts on a non-empty id.
                                                    _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].CommandId = "";
                                                    return;
                                                }

                                                // for each command in the list
                                                foreach (DataRow drCommand in commandDataTable.Rows)
                                                {
                                                    // A command is counted as executed before its type
                                                    // is looked up, so a command whose type lookup
                                                    // returns no row is executed but counted as neither
                                                    // passed nor failed.
                                                    Interlocked.Increment(ref intCommandsExecuted);

                                                    string strCommand = "";
                                                    // get the command string
                                                    string strQueueState = drCommand["CQ_CommandType"].ToString();

                                                    // get the command type
                                                    lstDbParameters = new List<Array>
                                                    {
                                                        new[] {"@sCommandType", "Int", strQueueState}
                                                    };

                                                    using (var commandType = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetCommandType", lstDbParameters))
                                                    {
                                                        if (commandType.Rows.Count > 0)
                                                        {
                                                            var strCommandType = commandType.Rows[0]["CommandType"].ToString();

                                                            // Every command string is space-separated, starts
                                                            // with the type, the batch item id and the command
                                                            // id, and ends with a null terminator. For example,
                                                            // EXECUTEEXE for item 7 and command 42 becomes
                                                            // "EXECUTEEXE 7 42 <WorkingFolder>
                                                            // <CQ_Executable>\0". There is no default case: any
                                                            // other type leaves strCommand empty, and the send
                                                            // and the acknowledgement wait below still run for
                                                            // it.
                                                            switch (strCommandType)
                                                            {
                                                                case "EXECUTEEXE":
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(),
                                                                                               " ", _objMiriVel.WorkingFolder,
                                                                                               " ", drCommand["CQ_Executable"].ToString(),
                                                                                               "\0");
                                                                    break;
                                                                case "RENAMEFILE":
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(),
                                                                                               " ", _objMiriVel.WorkingFolder,
                                                                                               " ", drCommand["CQ_CurrentFileName"].ToString(),
                                                                                               " ", drCommand["CQ_NewFileName"].ToString(), "\0");
                                                                    break;
                                                                case "MOVEFILETO":
                                                                    // Unlike the other types, MOVEFILETO puts the
                                                                    // current file name before the working folder.
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(),
                                                                                               " ", drCommand["CQ_CurrentFileName"].ToString(),
                                                                                               " ", _objMiriVel.WorkingFolder,
                                                                                               "\0");
                                                                    break;
                                                                case "MOVEYEAR1SAFETY":
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(),
                                                                                               " ", _objMiriVel.WorkingFolder,
                                                                                               " ", drCommand["CQ_NewFileName"].ToString(),
                                                                                               "\0");
                                                                    break;
                                                                case "MOVEEXTERNALYEAR1":
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(), 
                                                                                               " ", _objMiriVel.WorkingFolder, 
                                                                                               " ", drCommand["CQ_CredentialID"].ToString(),
                                                                                               " ", drCommand["CQ_NewFileName"].ToString(), "\0");
                                                                    break;
                                                                case "MOVEINTERNALYEAR1":
                                                                    // Here a space comes before the terminator, so the
                                                                    // controller receives a trailing blank after the new
                                                                    // file name.
                                                                    strCommand = string.Concat(strCommandType, " ", strBatchItemId, " ",
                                                                                               drCommand["CQ_CommandID"].ToString(), 
                                                                                               " ", _objMiriVel.WorkingFolder, 
                                                                                               " ", drCommand["CQ_CredentialID"].ToString(), 
                                                                                               " ", drCommand["CQ_NewFileName"].ToString(), 
                                                                                               " \0");
                                                                    break;

                                                            }
                                                            string strResult;

                                                            //send the command         
                                                            try
                                                            {
                                                                // The command id is stored before sending so that,
                                                                // when the acknowledgement arrives,
                                                                // ValidateAcknowledgementFromController knows which
                                                                // queued command to mark passed or failed.
                                                                _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].CommandId =
                                                                    drCommand["CQ_CommandID"].ToString();
                                                                SendEncodedCommandToController(currentSocket, strCommand, strControllerId);

                                                                //wait for response until they are complete
                                                                strResult = _objMiriVel.GetAcknowledgementFromController(strControllerId);
                                                                // Only the text before the first null is kept. The
                                                                // joined words are then split apart, so for example
                                                                // "COMMANDRECEIVED SUCCESSFUL\0xyz" becomes "COMMAND
                                                                // RECEIVED SUCCESSFUL".
                                                                strResult = strResult.Split('\0')[0].Replace("AFTERFILTERING", "AFTER FILTERING").Replace("COMMANDRECEIVED", "COMMAND RECEIVED").Trim();


                                                                //check if timeout; return failed, else return success and update database appropriately
                                                                if (strResult.Contains("TIMEOUT"))
                                                                {
                                                                    var lstEventParameters = new List<string> { strControllerId, "", "", "", strCommandType + " Response for BatchItemID " + strBatchItemId + " is not received", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\" };
                                                                    _objMiriVel.NotifySdServer(null, 123, lstEventParameters);
                                                                    // On a timeout the socket reference is cleared and
                                                                    // the controller is removed from the connected set,
                                                                    // so later items and commands will not use it.
                                                                    _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                                                                    _objMiriVel.ConnectedControllers.Remove(strControllerId);
                                                                    Interlocked.Increment(ref intCommandsFailed);
                                                                    // The break leaves this controller's command loop;
                                                                    // its remaining commands are neither sent nor
                                                                    // counted as executed.
                                                                    break;
                                                                }

                                                                // Any response without TIMEOUT or SUCCESSFUL is
                                                                // counted as a failure.
                                                                if (strResult.Contains("SUCCESSFUL"))
                                                                {
                                                                    Interlocked.Increment(ref intCommandsPassed);
                                                                }
                                                                else
                                                                {
                                                                    Interlocked.Increment(ref intCommandsFailed);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Send or receive errors are handled per command:
                                                                // the controller is removed from the connected set,
                                                                // but the loop goes on with its next command.
                                                                _objMiriVel.WriteLogFile(strControllerId, string.Format("UnhandledException - Sending and receiving response from Controller for the Command ({0}) failed with error: {1}", strCommand, ex), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                                                                var lstEventParameters = new List<string> { strControllerId, "", "", "", "Send and receive " + strCommandType + "command for batch item (" + strBatchItemId + ")", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + _ControllerAddress + ")\\" };
                                                                _objMiriVel.NotifySdServer(null, 118, lstEventParameters);
                                                                _objMiriVel.ConnectedControllers.Remove(strControllerId);
                                                                Interlocked.Increment(ref intCommandsFailed);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                });


                                timer.Stop();

                                // Get the total elapsed time in milliseconds
                                long timeElapsed = timer.ElapsedTicks / (Stopwatch.Frequency / (1000L * 1000L)) / 1000L;
                                   
                                // Display the time elapsed 
                                _objMiriVel.WriteLogFile("", "Time taken to execute commands for BatchItem(" + strBatchItemId + ") is " + timeElapsed + " milliseconds", MiriVel.DebugLevel.Normal, _objMiriVel.ConfiguredLoggingLevel);
                                _lstDbParameters = new List<Array>
                                {
                                       new[] {"@iExecutedCount", "Int", intCommandsExecuted.ToString(CultureInfo.InvariantCulture)},
                                        new[] {"@iTimeElapsed", "Int", timeElapsed.ToString(CultureInfo.InvariantCulture)},
                                        new[] {"@iPassedCount", "Int", intCommandsPassed.ToString(CultureInfo.InvariantCulture)},
                                        new[] {"@iFailedCount", "Int", intCommandsFailed.ToString(CultureInfo.InvariantCulture)},
                                        new[] {"@iBatchItemID", "Int", strBatchItemId}
                                };

                                // The counts are written once per batch item, only after
                                // Parallel.ForEach has returned, so all controller iterations have
                                // finished adding to them.
                                _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCommandExecutedCount", _lstDbParameters);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("0", string.Format("Unhandled exception - Exception - Execution of Batch{0} failed in method{1} with error{2}", strBatchId, "ExecuteCommands", ex), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { "", "", strBatchId, "", "ExecuteCommands", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\" };
                _objMiriVel.NotifySdServer(null, 126, _lstEventParameters);
            }
        }

        /// <summary>
        /// validates the acknowledgement response from controller for the commandqueue storedprocedure
        ///   and subsequently updates the commandstable with appropriate status
        /// </summary>
        private void ValidateAcknowledgementFromController(string strControllerId, Boolean boolResult, string strResponseCode)
        {
            try
            {
                // Responses from controllers without a batch execution entry are ignored.
                if (_objMiriVel.ControllerBatchExecutionPropertiesList.ContainsKey(strControllerId))
                {
                    _objMiriVel.WriteLogFile(strControllerId, "Validating the response from controller for batch command", MiriVel.DebugLevel.Normal, _objMiriVel.ConfiguredLoggingLevel);
                    // This is the id stored just before the command was sent; an empty or null
                    // value means no command is waiting for a result.
                    var strCommandId = _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].CommandId;

                    if (!string.IsNullOrEmpty(strCommandId))
                    {
                        if (boolResult)
                        {
                            var strulist = _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].PassedCommands;
                            // CommandId is cleared as soon as it is read, so a second
                            // acknowledgement for the same command finds nothing to record.
                            _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].CommandId = null;

                            // The list is kept as comma-joined ids, and the status is only written
                            // if the id is not already in it. For example, with ",12,15", command
                            // 15 is ignored and command 20 makes it ",12,15,20". When the passed
                            // list is null, nothing is recorded.
                            if ((strulist != null) && (!strulist.ToString().Split(',').Contains(strCommandId)))
                            {
                                strulist.Append("," + strCommandId);
                                _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].PassedCommands = strulist;
                      
                                _lstDbParameters = new List<Array>
                                {
                                    new[] {"@sStatus", "NVarChar", _objMiriVel.StatusPassed},
                                    new[] {"@sCommandID", "Int", strCommandId},
                                    new[] {"@iReason", "NVarChar", strResponseCode}
                                };

                                // The response code goes in as the reason, together with the
                                // configured passed status text.
                                _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCommandExecutionStatus", _lstDbParameters);
                            }
                        }
                        else
                        {
                            var strulist = _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].FailedCommands;
                            _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].CommandId = null;

                            // The failed list works the same way, so each command id writes a
                            // failed status at most once per controller.
                            if (!strulist.ToString().Split(',').Contains(strCommandId))
                            {
                                strulist.Append("," + strCommandId);
                                _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId].FailedCommands = strulist;
                            
                                _lstDbParameters = new List<Array>
                                {
                                    new[] {"@sStatus", "NVarChar", _objMiriVel.StatusFailed},
                                    new[] {"@sCommandID", "Int", strCommandId},
                                    new[] {"@iReason", "NVarChar", strResponseCode}
                                };

                                _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCommandExecutionStatus", _lstDbParameters);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error here, including a failed database update, is logged and reported as
                // event code 121; it is not passed back to the caller.
                _objMiriVel.WriteLogFile(strControllerId,
                    String.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "ValidateAcknowledgement", "RalveRia", ex),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", "", "Validating response from Controller", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + _ControllerAddress + ")\\" };
                _objMiriVel.NotifySdServer(null, 121, _lstEventParameters);
            }
        }

        /// <summary>
        /// sends encoded command to controller
        /// </summary>
        public void SendEncodedCommandToController(Socket socketSender, string strCommand, string strControllerId)
        {
            string strControllerIp;
            if (_objMiriVel.ControllerPropertiesList.ContainsKey(strControllerId))
            {
                strControllerIp = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerAddress.Split('.')[2];
            }
            else
            {
                // An unknown controller id returns without sending or raising any event, so a
                // caller waiting for an acknowledgement gets no response to this command.
                return;
            }
            try
            {
                // A null or disconnected socket also sends nothing and raises no event.
                if (socketSender != null && socketSender.Connected)
                {
                    byte[] byteCommand;
                    if (_objMiriVel.PerformEncryption)
                    {
                        // The buffer is one byte longer than the command because another null
                        // terminator is added before encryption. A command built by
                        // ExecuteBatchCommands already ends in "\0", so its encrypted form carries
                        // two terminators.
                        var abyteCommand = new byte[strCommand.Length + 1];
                        var strCommandDelimit = strCommand + '\0';

                        for (var intCounter = 0; intCounter < strCommandDelimit.Length; intCounter++)
                        {
                            // Each character becomes one byte. A character above 255 makes
                            // Convert.ToByte throw OverflowException, which ends up in the general
                            // catch below as event code 134.
                            abyteCommand[intCounter] = Convert.ToByte(strCommandDelimit[intCounter]);
                        }

                        var abyteKey = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerEncryptionKey;

                        // The per-controller key is used, so every controller needs its own
                        // ControllerEncryptionKey entry when encryption is on.
                        byteCommand = GetEncryptedString(abyteCommand, abyteKey);
                    }
                    else
                    {
                        // The plain path adds no extra terminator and sends only the characters of
                        // the command as given.
                        var intCmdLength = strCommand.Length;
                        var byteCmd = new byte[intCmdLength];
                        for (var intCount = 0; intCount < intCmdLength; intCount++)
                        {
                            byteCmd[intCount] = Convert.ToByte(strCommand[intCount]);
                        }

                        byteCommand = byteCmd;
                    }

                    _objMiriVel.WriteLogFile(strControllerId, "Sending command(" + strCommand + ") to controller(" + strControllerId + ")", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                    // BeginSend only starts the send, so returning from here does not mean the
                    // bytes were delivered. Errors raised later in the send are handled in
                    // SendEncodedCallback, not in the catch blocks below.
                    socketSender.BeginSend(byteCommand, 0, byteCommand.Length, SocketFlags.None, SendEncodedCallback, socketSender);
                }
            }
            catch (SocketException se)
            {
                if (socketSender != null)
                {
                    // After a socket error the socket is closed, its reference is cleared and the
                    // controller leaves the connected set, so no further commands are sent to it
                    // until it is set up again.
                    socketSender.Close();
                }

                _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                _objMiriVel.WriteLogFile(strControllerId, String.Format("SocketException - Sending command{0} to controller{1} has failed with error: {2}", strCommand, strControllerId, se), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _objMiriVel.WriteLogFile(strControllerId, "socket connection closed by EdgeService", MiriVel.DebugLevel.Normal, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", strCommand, "", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + strControllerIp + ")\\" };
                _objMiriVel.NotifySdServer(null, 127, _lstEventParameters);
                _objMiriVel.ConnectedControllers.Remove(strControllerId);
            }

            catch (Exception ex)
            {
                // Non-socket errors are only logged and reported as event code 134; the socket and
                // the controller's connected state are left as they are.
                _objMiriVel.WriteLogFile(strControllerId, String.Format("UnhandledException - Sending command{0} to controller{1} has failed with error: {2}", strCommand, strControllerId, ex), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", strCommand, "", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + strControllerIp + ")\\" };
                _objMiriVel.NotifySdServer(null, 134, _lstEventParameters);
            }
        }

        /// <summary>
        /// Sends the Encoded File contents as EXECUTEEXE command to the Server
        /// </summary>
        private void SendEncodedFileToController(Socket socketSender, byte[] byteFileContent, string strCommandName, string strControllerId)
        {
            string strControllerIp;
            // Unlike command sending, this method requires the controller to be in the connected
            // set, not just to have properties stored.
            if (_objMiriVel.ConnectedControllers.Contains(strControllerId))
            {
                strControllerIp = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerAddress.Split('.')[2];
            }
            else
            {
                return;
            }
            try
            {
                if (_objMiriVel.PerformEncryption)
                {
                    var abKey = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerEncryptionKey;
                    // The content is copied into a buffer one byte longer so that a null
                    // terminator can go after the file bytes before encryption. Without encryption
                    // the content is sent as given, with no terminator.
                    var byteArrayToSend = new byte[byteFileContent.Length + 1];
                    byteFileContent.CopyTo(byteArrayToSend, 0);
                    byteArrayToSend[byteArrayToSend.Length - 1] = Convert.ToByte('\0');

                    // The parameter is replaced by the encrypted bytes, so the send below uses the
                    // same variable on both paths.
                    byteFileContent = GetEncryptedString(byteArrayToSend, abKey);
                }

                _objMiriVel.WriteLogFile(strControllerId, "Sending command(" + strCommandName + ") to controller(" + strControllerId + ")", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                // Like command sending, this only starts the asynchronous send, and
                // SendEncodedCallback completes it.
                socketSender.BeginSend(byteFileContent, 0, byteFileContent.Length, SocketFlags.None, SendEncodedCallback, socketSender);
            }
            catch (SocketException se)
            {
                // The socket is closed, its stored reference cleared and the controller removed
                // from the connected set, as in SendEncodedCommandToController.
                socketSender.Close();
                _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                _objMiriVel.WriteLogFile(strControllerId, String.Format("SocketException - Sending command{0} to controller{1} has failed with error: {2}", strCommandName, strControllerId, se), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _objMiriVel.WriteLogFile(strControllerId, "socket connection closed by EdgeService", MiriVel.DebugLevel.Normal, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", strCommandName, "", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + strControllerIp + ")\\" };
                _objMiriVel.NotifySdServer(null, 127, _lstEventParameters);
                _objMiriVel.ConnectedControllers.Remove(strControllerId);
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile(strControllerId, String.Format("UnhandledException - Sending command{0} to controller{1} has failed with error: {2}", strCommandName, strControllerId, ex), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", strCommandName, "", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + strControllerIp + ")\\" };
                _objMiriVel.NotifySdServer(null, 134, _lstEventParameters);
            }
        }

        /// <summary>
        /// Native callback for asynchronous file send to controller
        /// </summary>
        private void SendEncodedCallback(IAsyncResult ar)
        {
            // The socket comes from the state object given to BeginSend. If that state is not a
            // Socket, EndSend is not called.
            var socketSender = ar.AsyncState as Socket;
            try
            {
                // Complete sending the data to the remote device.
                if (socketSender != null) socketSender.EndSend(ar);
            }
            catch (SocketException se)
            {
                // Here the socket is closed and the error logged under controller id "0", because
                // the callback does not know which controller it belongs to. The stored
                // CurrentSocket and the connected set are left unchanged.
                socketSender.Close();
                _objMiriVel.WriteLogFile("0", String.Format("SocketException - Sending to controller has failed with error: {0}. Socket connection closed by EdgeService", se), MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
            }
            catch
            {
            }
        }
    }
}
