/*
 * Turns one stored batch into queued controller commands and then, if asked, runs them.
 * ProcessBatch reads the batch rows through the data access layer. For each batch item it builds
 * semicolon-delimited command strings, or for a full credential download a space-delimited text
 * file handed to the binary-file builder. The batch status moves from preparing to pending,
 * processing or failed, and each step is reported through numbered event notifications and log
 * lines. Generation and execution are separate phases chosen by the two flags, and an abort or
 * failure during generation turns execution off for the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;


namespace VeltaTor
{
    public partial class RalveRia
    {
        /// <summary>
        /// Runs up to two phases for the batch whose id is given as text. When boolGenerateCommands
        /// is set, each batch item is turned into queued commands. When boolExecuteCommands is set
        /// and generation neither failed nor aborted, ExecuteBatchCommands runs them. The id string
        /// is passed unchanged into both Int and NVarChar parameters. Nothing is returned and no
        /// exception leaves the method: generation errors mark the batch Failed, and anything else
        /// ends in the outer catch. Clearing boolExecuteCommands below affects only this call,
        /// since it is a by-value parameter.
        /// </summary>
        public void ProcessBatch(string strBatchId, bool boolGenerateCommands, bool boolExecuteCommands)
        {
            // Catches what the inner catch does not: errors from the two setup calls below, from
            // the execution phase, and from the inner catch's own database and notification calls.
            // It logs at Fatal level and sends event 125, but it leaves the batch status as it
            // was.
            try
            {
                // With generation off, control goes straight to the execution check. A batch whose
                // commands were generated by an earlier call can therefore be run on its own.
                if (boolGenerateCommands)
                {
                    // The batch id is stored on the shared object before
                    // LoadBatchNamingInformation is called. Later log lines, such as the
                    // no-controller deletion and the no-items case, read it back from
                    // CurrentBatchId rather than from strBatchId.
                    _objMiriVel.CurrentBatchId = strBatchId;
                    _objMiriVel.LoadBatchNamingInformation();
                    // Any exception thrown while generating ends up in the catch below, which
                    // marks the batch Failed and cancels execution. This includes the
                    // InvalidDataException for a missing credential and the FileNotFoundException
                    // when the binary files are not built. Items processed before the throw keep
                    // the commands and status updates they already received.
                    try
                    {
                        // Every database call takes a list of string triples: parameter name, SQL
                        // type name, and value as text. A fresh list is assigned to the shared
                        // field before each call instead of clearing the previous one.
                        _lstDbParameters = new List<Array>();
                        _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });

                        // The result has one row per batch item. Batch-level columns such as type
                        // and name are read from the first row only, so every row is treated as an
                        // item of the same batch. The using block disposes the table after all
                        // items are done.
                        using (DataTable objDtBatchItem = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetBatchInformation", _lstDbParameters))
                        {
                            // An empty result means the batch has no items. The else branch at the
                            // end then reports that no download is needed and makes no status
                            // change.
                            if (objDtBatchItem.Rows.Count > 0)
                            {
                                // The `as string` casts give null when a column holds DBNull. A
                                // null batch type matches no case and falls into the default
                                // branch of the switch below, for every item.
                                string batchType = objDtBatchItem.Rows[0]["EBM_BatchType"] as string;
                                string strBatchName = objDtBatchItem.Rows[0]["EBM_Name"] as string;

                                // Only these two batch types are checked for controllers.
                                // Controller and EdgeServerConfiguration batches skip the check.
                                if (batchType == "AccessConfiguration" || batchType == "Credential")
                                {
                                    // for Configuration and Credential batches make sure that there is atleast 1 Controller
                                    using (DataTable objControllers = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetAllControllers"))
                                    {
                                        // With no controllers at all, the batch is deleted rather
                                        // than failed, and event 150 is sent with six empty
                                        // parameters. The method then returns at once, so neither
                                        // the Preparing/Pending updates nor the execution phase
                                        // run.
                                        if (objControllers.Rows.Count == 0)
                                        {
                                            List<Array> lstDbParameters = new List<Array>();
                                            lstDbParameters.Add(new string[] { "@iBatchId", "NVarChar", strBatchId });
                                            List<Array> lstCommands = lstDbParameters;
                                            // The deletion goes through the DataAccessLayer
                                            // exposed by _objMiriVel, while the batch reads and
                                            // status updates use _objDataAccessLayer.
                                            _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_DeleteBatch", lstCommands);

                                            // Every notification takes a list of six strings whose
                                            // positions carry meaning. Unused positions are filled
                                            // with empty strings so the list always has six
                                            // entries.
                                            _lstEventParameters = new List<string>();
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _objMiriVel.NotifySdServer(null, 150, _lstEventParameters);

                                            _objMiriVel.WriteLogFile("0", "No controllers found so deleted Batch(" + _objMiriVel.CurrentBatchId + ")", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                                            return;
                                        }
                                    }
                                }

                                // Before any item is touched, the status becomes StatusPreparing
                                // and event 173 carries the batch id in the third position. After
                                // the loop it becomes StatusPending unless the batch was aborted,
                                // or StatusFailed through the catch if generation threw.
                                _lstDbParameters = new List<Array>();
                                _lstDbParameters.Add(new string[] { "@sStatus", "NVarChar", _objMiriVel.StatusPreparing });
                                _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                                _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateBatchStatus", _lstDbParameters);

                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(strBatchId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _objMiriVel.NotifySdServer(null, 173, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", "Updated batch status to Preparaing", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);

                                // process all batch items
                                foreach (DataRow drBatchItem in objDtBatchItem.Rows)
                                {
                                    // A DBNull item type becomes null and reaches the default case
                                    // of whichever inner switch applies. The item value uses
                                    // ToString instead, so a DBNull value becomes an empty string
                                    // rather than "0".
                                    string batchItemtype = drBatchItem["EBI_BatchItemType"] as string;
                                    string batchItemValue = drBatchItem["EBI_BatchItemValue"].ToString();
                                    // _batchItemValue is overwritten on every pass, so during an
                                    // item it holds that item's value. A value of exactly "0"
                                    // means the item targets all controllers. Any other value is
                                    // used as the single controller's id (EnableOtherAccessModes)
                                    // or sent in the first event position. For Credential items
                                    // the value is the credential id.
                                    _batchItemValue = batchItemValue;
                                    _downloadToAllControllers = batchItemValue == "0";
                                    string strBatchItemId = drBatchItem["EBI_BatchItemID"].ToString();

                                    // Set before the item is handled; the all-controllers
                                    // EnableOtherAccessModes branch reads it back for its event.
                                    _objMiriVel.CurrentBatchItemId = strBatchItemId;

                                    // The abort list is checked at the start of each item, so an
                                    // abort takes effect between items, never partway through one.
                                    // On abort, event 178 is sent, execution is turned off and the
                                    // loop ends. The check after the loop then leaves the status
                                    // as it is instead of setting Pending.
                                    if (_objMiriVel.BatchesToAbort.Contains(strBatchId))
                                    {
                                        _lstEventParameters = new List<string>();
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add(strBatchId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _objMiriVel.NotifySdServer(null, 178, _lstEventParameters);

                                        _objMiriVel.WriteLogFile("0", "Batch (" + strBatchId + ") has been manually aborted.", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                                        boolExecuteCommands = false;
                                        break;
                                    }

                                    // The stopwatch covers only the generation of this item's
                                    // commands. It is stopped before the count and status updates
                                    // at the end of the item.
                                    Stopwatch stopWatch = new Stopwatch();
                                    stopWatch.Start();

                                    // batchType comes from the first row and is the same for every
                                    // item, so each item takes the same outer branch and only
                                    // batchItemtype varies.
                                    switch (batchType)
                                    {
                                        case "AccessConfiguration":
                                            {
                                                // AccessConfiguration items pass only the item type
                                                // and the batch name; the item value is not passed
                                                // on here.
                                                CollectDataForFileCommands(batchItemtype, strBatchName);
                                            }
                                            break;
                                        case "Credential":
                                            {
                                                // For Credential batches, the item value is the
                                                // credential id. It serves as the lookup key and as
                                                // the id reported in events and logs.
                                                string credentialId = batchItemValue;

                                                switch (batchItemtype)
                                                {
                                                    // Add or modify compares the credential with the
                                                    // record last stored for it in the credentials info
                                                    // table. Where that record calls for it, a delete of
                                                    // the old match code is queued, and the record is
                                                    // then updated. An add/modify command is built from
                                                    // the credential's columns, unless the new IDF is 0,
                                                    // 1, 3 or 5, in which case the download is skipped.
                                                    case "AddModCredential":
                                                        {
                                                            _lstDbParameters = new List<Array>();
                                                            _lstDbParameters.Add(new string[] { "@iCredentialID", "Int", credentialId });
                                                            using (DataTable objDtCredential = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetAllCredentialInformation", _lstDbParameters))
                                                            {
                                                                // An empty result means the credential was not
                                                                // found. The else branch logs, sends event 147 and
                                                                // throws, which fails the whole batch through the
                                                                // inner catch.
                                                                if (objDtCredential.Rows.Count > 0)
                                                                {
                                                                    // Both values start from EC_CredentialID. matchCode
                                                                    // stays the credential id and keys every credentials
                                                                    // info call. uniqueId is replaced below by the
                                                                    // stored ECI_UniqueId, or by a random number when
                                                                    // the card number changed.
                                                                    string matchCode = objDtCredential.Rows[0]["EC_CredentialID"].ToString();
                                                                    string uniqueId = objDtCredential.Rows[0]["EC_CredentialID"].ToString();

                                                                    // cardNumber is the match code to record now. idf is
                                                                    // compared with the stored ECI_IDF to decide whether
                                                                    // the old entry must be deleted from the
                                                                    // controllers.
                                                                    string cardNumber = objDtCredential.Rows[0]["CardNumber"].ToString();
                                                                    string idf = objDtCredential.Rows[0]["IDF"].ToString();

                                                                    _lstDbParameters = new List<Array>();
                                                                    _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                    using (DataTable objDtCredential1 = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetCredentialsInfo", _lstDbParameters))
                                                                    {
                                                                        // Declared outside the branches because each delete
                                                                        // command built below and the final add/modify
                                                                        // command all reuse them.
                                                                        string rowDataToQueueInput;
                                                                        int iLength;
                                                                        string strLength;
                                                                        string rawData;

                                                                        // A row here means the credential was recorded
                                                                        // before, so its old match code, IDF and unique id
                                                                        // are available. No row means it has no record yet,
                                                                        // which the else branch handles with an insert.
                                                                        if (objDtCredential1.Rows.Count > 0)
                                                                        {
                                                                            uniqueId = objDtCredential1.Rows[0]["ECI_UniqueId"].ToString();

                                                                            string oldMatchCode = objDtCredential1.Rows[0]["ECI_MatchCode"].ToString();
                                                                            string oldIDF = objDtCredential1.Rows[0]["ECI_IDF"].ToString();

                                                                            // Only a change from a stored IDF of 2, 4, 6 or 7 to
                                                                            // a new IDF of 0, 1, 3 or 5 takes this branch. It
                                                                            // deletes the old match code from the controllers
                                                                            // and records the new IDF with Downloaded 0. The
                                                                            // break then leaves the inner switch, so no
                                                                            // add/modify command, event 101 or log line follows
                                                                            // for this item.
                                                                            if (oldIDF == "2" || oldIDF == "4" || oldIDF == "6" || oldIDF == "7")
                                                                            {
                                                                                if (idf == "0" || idf == "1" || idf == "3" || idf == "5") // if the new IDF is interlock then delete the old users
                                                                                {
                                                                                    // Delete commands have the fixed body form
                                                                                    // "0;1;<match code>;0;". For example, with
                                                                                    // oldMatchCode "12345" the body is "0;1;12345;0;",
                                                                                    // which is 12 characters long.
                                                                                    rowDataToQueueInput = "0" + ";" + "1" + ";" + oldMatchCode + ";" + "0" + ";";

                                                                                    // The 10 added covers the two four-digit fields and
                                                                                    // their two semicolons, so the length field equals
                                                                                    // the length of the whole command. Continuing the
                                                                                    // example: 12 + 10 = 22, formatted as "0022", giving
                                                                                    // "0022;0022;0;1;12345;0;", which is exactly 22
                                                                                    // characters. The custom format pads to four digits
                                                                                    // but does not truncate, so a length above 9999
                                                                                    // prints five digits.
                                                                                    iLength = rowDataToQueueInput.Length + 10;
                                                                                    strLength = string.Format("{0:0000}", iLength);

                                                                                    rawData = "0022" + ";" + strLength + ";" + rowDataToQueueInput; // this is the raw form of the command
                                                                                    GenerateCommandsForEachController(rawData, "DeleteCredential");

                                                                                    // The record keeps the old match code but takes the
                                                                                    // new IDF and the stored unique id. Downloaded is
                                                                                    // set to 0, since no add/modify command is built for
                                                                                    // this item.
                                                                                    _lstDbParameters = new List<Array>();
                                                                                    _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                                    _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", oldMatchCode });
                                                                                    _lstDbParameters.Add(new string[] { "@iIDF", "Int", idf });
                                                                                    _lstDbParameters.Add(new string[] { "@iUniqueId", "Int", uniqueId });
                                                                                    _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "0" });
                                                                                    _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCredentialsInfo", _lstDbParameters);

                                                                                    break;
                                                                                }
                                                                            }

                                                                            // This branch is reached when the new IDF is 0, 1, 3
                                                                            // or 5 but the stored IDF was not 2, 4, 6 or 7. The
                                                                            // record is updated with Downloaded 0 and the
                                                                            // download is skipped, with no delete queued. The
                                                                            // break leaves the inner switch before any
                                                                            // add/modify command is built.
                                                                            if (idf == "0" || idf == "1" || idf == "3" || idf == "5")
                                                                            {
                                                                                _lstDbParameters = new List<Array>();
                                                                                _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                                _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", oldMatchCode });
                                                                                _lstDbParameters.Add(new string[] { "@iIDF", "Int", idf });
                                                                                _lstDbParameters.Add(new string[] { "@iUniqueId", "Int", uniqueId });
                                                                                _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "0" });
                                                                                _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCredentialsInfo", _lstDbParameters);

                                                                                SkipCredentialDownload(credentialId);
                                                                                break;
                                                                            }
                                                                            else if (!String.IsNullOrEmpty(oldMatchCode))
                                                                            {
                                                                                // Reached only for a new IDF outside 0, 1, 3 and 5
                                                                                // with a non-empty stored match code. When the card
                                                                                // number differs, the old match code is deleted from
                                                                                // the controllers and a record with the old match
                                                                                // code and old IDF is inserted with Downloaded 0. A
                                                                                // new unique id is then drawn. An unchanged card
                                                                                // number keeps the stored unique id and queues no
                                                                                // delete.
                                                                                if (cardNumber != oldMatchCode)
                                                                                {
                                                                                    rowDataToQueueInput = "0" + ";" + "1" + ";" + oldMatchCode + ";" + "0" + ";";

                                                                                    iLength = rowDataToQueueInput.Length + 10;
                                                                                    strLength = string.Format("{0:0000}", iLength);

                                                                                    rawData = "0022" + ";" + strLength + ";" + rowDataToQueueInput; // this is the raw form of the command
                                                                                    GenerateCommandsForEachController(rawData, "DeleteCredential");

                                                                                    _lstDbParameters = new List<Array>();
                                                                                    _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                                    _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", oldMatchCode });
                                                                                    _lstDbParameters.Add(new string[] { "@iIDF", "Int", oldIDF });
                                                                                    _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "0" });
                                                                                    _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_InsertCredentialsInfo", _lstDbParameters);

                                                                                    // Random.Next returns a non-negative int, so the new
                                                                                    // value fits the Int parameter below. It is also the
                                                                                    // value written in place of EC_CredentialID in the
                                                                                    // add/modify command.
                                                                                    Random rand = new Random();
                                                                                    uniqueId = rand.Next().ToString();
                                                                                }
                                                                            }

                                                                            // Every path that reaches this point stores the
                                                                            // current card number, new IDF, chosen unique id and
                                                                            // Downloaded 1 before the command is built.
                                                                            _lstDbParameters = new List<Array>();
                                                                            _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                            _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", cardNumber });
                                                                            _lstDbParameters.Add(new string[] { "@iIDF", "Int", idf });
                                                                            _lstDbParameters.Add(new string[] { "@iUniqueId", "Int", uniqueId });
                                                                            _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "1" });
                                                                            _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCredentialsInfo", _lstDbParameters);
                                                                        }
                                                                        else
                                                                        {
                                                                            // A credential with no record is inserted with its
                                                                            // card number, IDF and Downloaded 1. If its IDF is
                                                                            // 0, 1, 3 or 5, the download is then skipped and the
                                                                            // break leaves the inner switch, so no add/modify
                                                                            // command is queued for it.
                                                                            _lstDbParameters = new List<Array>();
                                                                            _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                            _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", cardNumber });
                                                                            _lstDbParameters.Add(new string[] { "@iIDF", "Int", idf });
                                                                            _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "1" });
                                                                            _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_InsertCredentialsInfo", _lstDbParameters);

                                                                            if (idf == "0" || idf == "1" || idf == "3" || idf == "5")
                                                                            {
                                                                                SkipCredentialDownload(credentialId);
                                                                                break;
                                                                            }
                                                                        }

                                                                        // The add/modify body is built from the credential
                                                                        // row's columns from index 3 onward, each followed
                                                                        // by a semicolon, in the order the query returns
                                                                        // them. Columns 0 to 2 never appear in the command.
                                                                        StringBuilder rowStringBuilder = new StringBuilder();
                                                                        // Both flags are read up front from the credential
                                                                        // row, so the expiration column can use them
                                                                        // wherever it falls in the column order.
                                                                        bool hostExpirationUsed = System.Convert.ToBoolean(objDtCredential.Rows[0]["HostExpirationUsed"]);
                                                                        bool fDeactivated = System.Convert.ToBoolean(objDtCredential.Rows[0]["fDeactivated"]);

                                                                        for (int iCol = 3; iCol < objDtCredential.Columns.Count; iCol++)
                                                                        {
                                                                            // The activation date is written in the controller
                                                                            // date format rather than the default DateTime text.
                                                                            if (objDtCredential.Columns[iCol].ColumnName.Equals("HostActivationDate", StringComparison.OrdinalIgnoreCase))
                                                                            {
                                                                                DateTime actDate = System.Convert.ToDateTime(objDtCredential.Rows[0][iCol]);
                                                                                rowStringBuilder.Append(actDate.ToString(_objMiriVel.ControllerDateFormat) + ";");
                                                                            }
                                                                            else if (objDtCredential.Columns[iCol].ColumnName.Equals("HostExpirationDate", StringComparison.OrdinalIgnoreCase))
                                                                            {
                                                                                // Expiration resolves in two steps. First it takes
                                                                                // the stored date if HostExpirationUsed is true,
                                                                                // otherwise FutureDatetime. A deactivated credential
                                                                                // then gets PastDatetime regardless of either. For
                                                                                // example, a deactivated card with
                                                                                // HostExpirationUsed false is written with
                                                                                // PastDatetime, not FutureDatetime.
                                                                                DateTime expDate;
                                                                                if (hostExpirationUsed)
                                                                                {
                                                                                    expDate = System.Convert.ToDateTime(objDtCredential.Rows[0][iCol]);
                                                                                }
                                                                                else
                                                                                {
                                                                                    expDate = System.Convert.ToDateTime(_objMiriVel.FutureDatetime);
                                                                                }

                                                                                if (fDeactivated)
                                                                                {
                                                                                    rowStringBuilder.Append(System.Convert.ToDateTime(_objMiriVel.PastDatetime).ToString(_objMiriVel.ControllerDateFormat) + ";");
                                                                                }
                                                                                else
                                                                                {
                                                                                    rowStringBuilder.Append(expDate.ToString(_objMiriVel.ControllerDateFormat) + ";");
                                                                                }
                                                                            }
                                                                            else if (objDtCredential.Columns[iCol].ColumnName.Equals("PinNumber", StringComparison.OrdinalIgnoreCase))
                                                                            {
                                                                                // The PIN column is always sent as 0, whatever the
                                                                                // row holds.
                                                                                rowStringBuilder.Append("0" + ";");
                                                                            }
                                                                            else if (objDtCredential.Columns[iCol].ColumnName.Equals("EC_CredentialID", StringComparison.OrdinalIgnoreCase))
                                                                            {
                                                                                // The credential id column carries the unique id
                                                                                // chosen above rather than the database id.
                                                                                rowStringBuilder.Append(uniqueId + ";");
                                                                            }
                                                                            else
                                                                            {
                                                                                // Every other column is sent as its ToString text. A
                                                                                // DBNull value becomes an empty field between two
                                                                                // semicolons.
                                                                                string strCol = objDtCredential.Rows[0][iCol].ToString();
                                                                                rowStringBuilder.Append(strCol + ";");
                                                                            }
                                                                        }

                                                                        rowDataToQueueInput = rowStringBuilder.ToString();

                                                                        // Uses the same length rule as the delete commands:
                                                                        // body length plus 10, padded to four digits, so the
                                                                        // field equals the length of the complete command.
                                                                        iLength = rowDataToQueueInput.Length + 10;
                                                                        strLength = string.Format("{0:0000}", iLength);

                                                                        // The prefix "0024" is the code used for the command
                                                                        // queued under the AddModCredential label.
                                                                        rawData = "0024" + ";" + strLength + ";" + rowDataToQueueInput; // this is the raw form of the command

                                                                        GenerateCommandsForEachController(rawData, "AddModCredential");

                                                                        _lstEventParameters = new List<string>();
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add(strBatchItemId);
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add(credentialId);
                                                                        // Event 101 is sent only when the add/modify command
                                                                        // was queued. Every path that skipped the download
                                                                        // left the switch before reaching this point.
                                                                        _objMiriVel.NotifySdServer(null, 101, _lstEventParameters);

                                                                        _objMiriVel.WriteLogFile("0", "Added commands to Queue to Add/Modify credential(" + credentialId + ") in all controllers", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Logged at Trace level and reported as event 147.
                                                                    // The fourth position holds the batch and item ids
                                                                    // joined by a dot (for example "12.34") and the
                                                                    // fifth holds the credential id.
                                                                    _objMiriVel.WriteLogFile("0", "Credential information not found for (" + credentialId + ")", MiriVel.DebugLevel.Trace, _objMiriVel.ConfiguredLoggingLevel);

                                                                    _lstEventParameters = new List<string>();
                                                                    _lstEventParameters.Add("");
                                                                    _lstEventParameters.Add("");
                                                                    _lstEventParameters.Add("");
                                                                    _lstEventParameters.Add(strBatchId + "." + strBatchItemId);
                                                                    _lstEventParameters.Add(credentialId);
                                                                    _lstEventParameters.Add("");
                                                                    _objMiriVel.NotifySdServer(null, 147, _lstEventParameters);

                                                                    // The throw ends processing of the remaining items:
                                                                    // the inner catch sets the batch to Failed and turns
                                                                    // execution off.
                                                                    throw new InvalidDataException();
                                                                }
                                                            }
                                                        }
                                                        break;

                                                    // Delete looks up the stored record first. With a
                                                    // record, a delete by match code is queued unless
                                                    // the stored IDF is 0, 1, 3 or 5. Without one, a
                                                    // command with prefix "0104" carrying only the
                                                    // credential id is queued instead. Both queuing
                                                    // paths then send event 102 and reset the record.
                                                    case "DeleteCredential":
                                                        {
                                                            _lstDbParameters = new List<Array>();
                                                            _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", credentialId });

                                                            using (DataTable objDtCredential1 = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetCredentialsInfo", _lstDbParameters))
                                                            {
                                                                if (objDtCredential1.Rows.Count > 0)
                                                                {
                                                                    // The IDF checked here is the stored ECI_IDF from
                                                                    // the credentials info table, not a value read from
                                                                    // the credential itself.
                                                                    string idf = objDtCredential1.Rows[0]["ECI_IDF"].ToString();

                                                                    // For these IDF values no command is queued. The
                                                                    // record is reset to an empty match code, IDF 0,
                                                                    // unique id 0 and Downloaded 0, and the download is
                                                                    // skipped. The break leaves the inner switch, so
                                                                    // event 102 and the reset at the end do not run.
                                                                    if (idf == "0" || idf == "1" || idf == "3" || idf == "5")
                                                                    {
                                                                        _lstDbParameters = new List<Array>();
                                                                        _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", credentialId });
                                                                        _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", "" });
                                                                        _lstDbParameters.Add(new string[] { "@iIDF", "Int", "0" });
                                                                        _lstDbParameters.Add(new string[] { "@iUniqueId", "Int", "0" });
                                                                        _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "0" });
                                                                        _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCredentialsInfo", _lstDbParameters);

                                                                        SkipCredentialDownload(credentialId);
                                                                        break;
                                                                    }

                                                                    // The DataRow indexer returns an object, which the
                                                                    // concatenation turns into its text. The body has
                                                                    // the same "0;1;<match code>;0;" form as the deletes
                                                                    // in the add/modify path.
                                                                    string rowDataToQueueInput = "0" + ";" + "1" + ";" + objDtCredential1.Rows[0]["ECI_MatchCode"] + ";" + "0" + ";";

                                                                    int iLength = rowDataToQueueInput.Length + 10;
                                                                    string strLength = string.Format("{0:0000}", iLength);

                                                                    string rawData = "0022" + ";" + strLength + ";" + rowDataToQueueInput; // this is the raw form of the command
                                                                    GenerateCommandsForEachController(rawData, "DeleteCredential");
                                                                }
                                                                else
                                                                {
                                                                    // Without a stored record, only the credential id is
                                                                    // sent. For example, id "57" gives the body "57;" (3
                                                                    // characters), so the length is 3 + 10 = 13 and the
                                                                    // command is "0104;0013;57;", which is 13 characters
                                                                    // long.
                                                                    string rowDataToQueueInput = credentialId + ";";

                                                                    int iLength = rowDataToQueueInput.Length + 10;
                                                                    string strLength = string.Format("{0:0000}", iLength);

                                                                    string rawData = "0104" + ";" + strLength + ";" + rowDataToQueueInput; // this is the raw form of the command
                                                                    GenerateCommandsForEachController(rawData, "DeleteCredential");
                                                                }

                                                                // Event 102 and the reset below follow either queued
                                                                // command. After any delete, the record therefore
                                                                // holds an empty match code, IDF 0, unique id 0 and
                                                                // Downloaded 0.
                                                                _lstEventParameters = new List<string>();
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add(strBatchItemId);
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add(credentialId);
                                                                _objMiriVel.NotifySdServer(null, 102, _lstEventParameters);

                                                                _objMiriVel.WriteLogFile("0", "Added commands to Queue to Delete credential(" + credentialId + ") in all controllers", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);

                                                                _lstDbParameters = new List<Array>();
                                                                _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", credentialId });
                                                                _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", "" });
                                                                _lstDbParameters.Add(new string[] { "@iIDF", "Int", "0" });
                                                                _lstDbParameters.Add(new string[] { "@iUniqueId", "Int", "0" });
                                                                _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "0" });
                                                                _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCredentialsInfo", _lstDbParameters);
                                                            }
                                                        }
                                                        break;

                                                    // All credentials are written as lines of one
                                                    // temporary text file instead of one command per
                                                    // credential. BuildBinaryDbFiles is then called, and
                                                    // only when it returns true does
                                                    // GenerateCommandsForBinaryFiles(false) queue
                                                    // commands.
                                                    case "All Credentials":
                                                        {
                                                            using (DataTable objCredentials = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetAllCredentials"))
                                                            {
                                                                // Only a batch with exactly this name (an ordinal,
                                                                // case-sensitive comparison) truncates the
                                                                // credentials info table and re-records every
                                                                // credential in the loop. Any other name leaves the
                                                                // table unchanged.
                                                                if (strBatchName == "All Credentials to All Controllers")
                                                                {
                                                                    _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_TruncateCredentialInfo");
                                                                }

                                                                // The temporary file is created or emptied first, so
                                                                // lines from an earlier run are not kept. Each row
                                                                // is then appended with its own open and close of
                                                                // the file.
                                                                string dbBinaryFileName = Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.LocalTempFileName);
                                                                File.WriteAllText(dbBinaryFileName, "");

                                                                foreach (System.Data.DataRow objDrCredentials in objCredentials.Rows)
                                                                {
                                                                    // Each credential is recorded with Downloaded 1
                                                                    // before its line is built. This includes
                                                                    // credentials whose IDF later excludes them from the
                                                                    // file.
                                                                    if (strBatchName == "All Credentials to All Controllers")
                                                                    {
                                                                        string matchCode = objDrCredentials["EC_CredentialID"].ToString();

                                                                        string cardNumber = objDrCredentials["CardNumber"].ToString();
                                                                        string idf = objDrCredentials["IDF"].ToString();

                                                                        _lstDbParameters = new List<Array>();
                                                                        _lstDbParameters.Add(new string[] { "@iCredentialId", "Int", matchCode });
                                                                        _lstDbParameters.Add(new string[] { "@sMatchCode", "NVarChar", cardNumber });
                                                                        _lstDbParameters.Add(new string[] { "@iIDF", "Int", idf });
                                                                        _lstDbParameters.Add(new string[] { "@iDownloaded", "Int", "1" });
                                                                        _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_InsertCredentialsInfo", _lstDbParameters);
                                                                    }

                                                                    StringBuilder rowStringBuilder = new StringBuilder();
                                                                    // Lines start with "n " and separate fields with
                                                                    // spaces instead of semicolons. The date formats
                                                                    // used below have their dashes replaced by spaces,
                                                                    // so no dash appears in a written date.
                                                                    rowStringBuilder.Append("n ");

                                                                    // Both flags start false for every row, so values
                                                                    // never carry over from one credential to the next.
                                                                    // They are set only when their own column is met in
                                                                    // the loop. They therefore affect the expiration
                                                                    // date only if their columns come before
                                                                    // HostExpirationDate in the query result.
                                                                    bool hostExpirationUsed = false;
                                                                    bool fDeactivated = false;

                                                                    for (int iCol = 0; iCol < objCredentials.Columns.Count; iCol++)
                                                                    {
                                                                        // The flag columns are read and skipped with
                                                                        // continue, so they never appear in the line.
                                                                        if (objCredentials.Columns[iCol].ColumnName.Equals("HostExpirationUsed", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            hostExpirationUsed = System.Convert.ToBoolean(objDrCredentials["HostExpirationUsed"]);
                                                                            continue;
                                                                        }
                                                                        else if (objCredentials.Columns[iCol].ColumnName.Equals("fDeactivated", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            fDeactivated = System.Convert.ToBoolean(objDrCredentials["fDeactivated"]);
                                                                            continue;
                                                                        }
                                                                        else if (objCredentials.Columns[iCol].ColumnName.Equals("IDF", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            // The IDF column itself is never written, because
                                                                            // this branch appends nothing. For IDF 0, 1, 3 or 5
                                                                            // the builder is cleared and the column loop stops,
                                                                            // which discards the columns already appended and
                                                                            // leaves an empty line.
                                                                            string idf = objDrCredentials["IDF"].ToString();
                                                                            if (idf == "0" || idf == "1" || idf == "3" || idf == "5")
                                                                            {
                                                                                rowStringBuilder.Clear();
                                                                                break;
                                                                            }
                                                                        }
                                                                        else if (objCredentials.Columns[iCol].ColumnName.Equals("HostActivationDate", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            // Unlike the add/modify path, every column from
                                                                            // index 0 is considered here, and the credential id
                                                                            // column is written as stored.
                                                                            DateTime actDate = System.Convert.ToDateTime(objDrCredentials[iCol]);
                                                                            rowStringBuilder.Append(actDate.ToString(_objMiriVel.ControllerDateFormat.Replace("-", " ")) + " ");
                                                                        }
                                                                        else if (objCredentials.Columns[iCol].ColumnName.Equals("HostExpirationDate", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            DateTime expDate;
                                                                            if (hostExpirationUsed)
                                                                            {
                                                                                expDate = System.Convert.ToDateTime(objDrCredentials[iCol]);
                                                                            }
                                                                            else
                                                                            {
                                                                                expDate = System.Convert.ToDateTime(_objMiriVel.FutureDatetime);
                                                                            }

                                                                            if (fDeactivated)
                                                                            {
                                                                                rowStringBuilder.Append(System.Convert.ToDateTime(_objMiriVel.PastDatetime).ToString(_objMiriVel.ControllerDateFormat.Replace("-", " ")) + " ");
                                                                            }
                                                                            else
                                                                            {
                                                                                rowStringBuilder.Append(expDate.ToString(_objMiriVel.ControllerDateFormat.Replace("-", " ")) + " ");
                                                                            }
                                                                        }
                                                                        else if (objCredentials.Columns[iCol].ColumnName.Equals("PinNumber", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            rowStringBuilder.Append("0 ");
                                                                        }
                                                                        else
                                                                        {
                                                                            string strCol = objDrCredentials[iCol].ToString();
                                                                            rowStringBuilder.Append(strCol + " ");
                                                                        }
                                                                    }

                                                                    // Empty builders, from the excluded IDF values,
                                                                    // produce no line. The file therefore holds only the
                                                                    // credentials whose lines were completed.
                                                                    if (rowStringBuilder.Length > 0)
                                                                    {
                                                                        File.AppendAllText(dbBinaryFileName, rowStringBuilder + Environment.NewLine);
                                                                    }
                                                                    rowStringBuilder.Clear();
                                                                }

                                                                // A false result from BuildBinaryDbFiles throws
                                                                // FileNotFoundException, which fails the batch
                                                                // through the inner catch. A true result queues the
                                                                // file commands with the argument false.
                                                                if (BuildBinaryDbFiles())
                                                                {
                                                                    GenerateCommandsForBinaryFiles(false);

                                                                    // With the item value "0", event 157 reports all
                                                                    // controllers. Otherwise event 156 carries the item
                                                                    // value in the first position as the one controller.
                                                                    if (_downloadToAllControllers)
                                                                    {
                                                                        _lstEventParameters = new List<string>();
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add(strBatchItemId);
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _objMiriVel.NotifySdServer(null, 157, _lstEventParameters);

                                                                        _objMiriVel.WriteLogFile("0", "Added commands to Download all credentials to all controllers", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                                    }
                                                                    else
                                                                    {
                                                                        _lstEventParameters = new List<string>();
                                                                        _lstEventParameters.Add(batchItemValue);
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add(strBatchItemId);
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _lstEventParameters.Add("");
                                                                        _objMiriVel.NotifySdServer(null, 156, _lstEventParameters);

                                                                        _objMiriVel.WriteLogFile("0", "Added commands to Download all credentials in controller(" + batchItemValue + ")", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    throw new FileNotFoundException();
                                                                }
                                                            }
                                                        }
                                                        break;

                                                    case "Clear All Credentials":
                                                        {
                                                            // Clearing builds no file:
                                                            // GenerateCommandsForBinaryFiles is called with
                                                            // true. The same all-or-one controller split then
                                                            // chooses event 158 or event 159.
                                                            GenerateCommandsForBinaryFiles(true);
                                                            if (_downloadToAllControllers)
                                                            {
                                                                _lstEventParameters = new List<string>();
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add(strBatchItemId);
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _objMiriVel.NotifySdServer(null, 158, _lstEventParameters);

                                                                _objMiriVel.WriteLogFile("0", "Added commands to clear all credentials in all controllers", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                            }
                                                            else
                                                            {
                                                                _lstEventParameters = new List<string>();
                                                                _lstEventParameters.Add(batchItemValue);
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add(strBatchItemId);
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _lstEventParameters.Add("");
                                                                _objMiriVel.NotifySdServer(null, 159, _lstEventParameters);

                                                                _objMiriVel.WriteLogFile("0", "Added commands to clear all credentials in controller(" + batchItemValue + ")", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                            }
                                                        }
                                                        break;
                                                    // An unknown item type is only logged and reported
                                                    // as event 149. Nothing is thrown, so the batch
                                                    // continues with its next item, and this item still
                                                    // gets its count and status updates.
                                                    default:
                                                        {
                                                            _objMiriVel.WriteLogFile("0", "Unknown BatchItemType (" + batchItemtype + ") detected in BatchID(" + strBatchId + ")", MiriVel.DebugLevel.Trace, _objMiriVel.ConfiguredLoggingLevel);

                                                            _lstEventParameters = new List<string>();
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add(strBatchId + "." + strBatchItemId);
                                                            _lstEventParameters.Add(batchItemtype);
                                                            _lstEventParameters.Add("");
                                                            _objMiriVel.NotifySdServer(null, 149, _lstEventParameters);

                                                            break;
                                                        }
                                                }
                                            }
                                            break;
                                        case "Controller":
                                            switch (batchItemtype)
                                            {
                                                case "EnableOtherAccessModes":
                                                    {
                                                        string strControllerID;

                                                        // The three command strings are fixed. For all
                                                        // controllers they go through
                                                        // GenerateCommandsForEachController, and event 165
                                                        // carries CurrentBatchItemId. For one controller,
                                                        // AddCommandToQueue gets the item value as the
                                                        // controller id, and event 164 carries that id in
                                                        // the same position.
                                                        if (_downloadToAllControllers)
                                                        {
                                                            GenerateCommandsForEachController("0012;0013;21", "Enable Telnet");
                                                            GenerateCommandsForEachController("0012;0013;22", "Enable FTP");
                                                            GenerateCommandsForEachController("0012;0013;20", "Enable SSH");

                                                            _lstEventParameters = new List<string>();
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _objMiriVel.NotifySdServer(null, 165, _lstEventParameters);

                                                            _objMiriVel.WriteLogFile("0", string.Format("Added commands to Enable Telnet, FTP and SSH in all Controllers for Batch({0})", _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                        }
                                                        else
                                                        {
                                                            strControllerID = batchItemValue;
                                                            AddCommandToQueue("0012;0013;21", "Enable Telnet", strControllerID);
                                                            AddCommandToQueue("0012;0013;22", "Enable FTP", strControllerID);
                                                            AddCommandToQueue("0012;0013;20", "Enable SSH", strControllerID);

                                                            _lstEventParameters = new List<string>();
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add(strControllerID);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _objMiriVel.NotifySdServer(null, 164, _lstEventParameters);

                                                            _objMiriVel.WriteLogFile("0", string.Format("Added commands to Enable Telnet, FTP and SSH in Controller({0}) for Batch({1})", strControllerID, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                                        }
                                                    }
                                                    break;
                                                // Same unknown-type handling as for Credential
                                                // batches: log, event 149, and the loop goes on.
                                                default:
                                                    {
                                                        _objMiriVel.WriteLogFile("0", "Unknown BatchItemType (" + batchItemtype + ") detected in BatchID(" + strBatchId + ")", MiriVel.DebugLevel.Trace, _objMiriVel.ConfiguredLoggingLevel);

                                                        _lstEventParameters = new List<string>();
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(strBatchId + "." + strBatchItemId);
                                                        _lstEventParameters.Add(batchItemtype);
                                                        _lstEventParameters.Add("");
                                                        _objMiriVel.NotifySdServer(null, 149, _lstEventParameters);

                                                        break;
                                                    }
                                            }
                                            break;
                                        case "EdgeServerConfiguration":
                                            switch (batchItemtype)
                                            {
                                                // SaveConfiguration reloads configurations through
                                                // GetConfigurations and sends event 168 with the
                                                // item value in the third position. No command is
                                                // queued in this branch.
                                                case "SaveConfiguration":
                                                    {
                                                        string strConfigurationIndex = batchItemValue;
                                                        _objMiriVel.GetConfigurations(_objDataAccessLayer);

                                                        _objMiriVel.WriteLogFile("", "Edge Configuration has been applied", MiriVel.DebugLevel.Minimal, _objMiriVel.ConfiguredLoggingLevel);
                                                        _lstEventParameters = new List<string>() { "", "", strConfigurationIndex, "", "", "" };
                                                        _objMiriVel.NotifySdServer(null, 168, _lstEventParameters);
                                                    }
                                                    break;
                                                // Unknown configuration item types are handled the
                                                // same way: log at Trace, event 149, no exception.
                                                default:
                                                    _objMiriVel.WriteLogFile("0", "Unknown BatchItemType (" + batchItemtype + ") detected in BatchID(" + strBatchId + ")", MiriVel.DebugLevel.Trace, _objMiriVel.ConfiguredLoggingLevel);

                                                    _lstEventParameters = new List<string>();
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add(strBatchId + "." + strBatchItemId);
                                                    _lstEventParameters.Add(batchItemtype);
                                                    _lstEventParameters.Add("");
                                                    _objMiriVel.NotifySdServer(null, 149, _lstEventParameters);

                                                    break;
                                            }
                                            break;
                                        // An unknown batch type is logged and reported with event
                                        // 148 once per item, since the outer switch runs again for
                                        // every row. Generation does not fail, so the batch still
                                        // moves to Pending afterwards.
                                        default:
                                            _objMiriVel.WriteLogFile("0", "Unknown BatchType (" + batchType + ") detected in BatchID(" + strBatchId + ")", MiriVel.DebugLevel.Trace, _objMiriVel.ConfiguredLoggingLevel);

                                            _lstEventParameters = new List<string>();
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add("");
                                            _lstEventParameters.Add(strBatchId + "." + strBatchItemId);
                                            _lstEventParameters.Add(batchType);
                                            _lstEventParameters.Add("");
                                            _objMiriVel.NotifySdServer(null, 148, _lstEventParameters);

                                            break;
                                    }

                                    stopWatch.Stop();
                                    // ElapsedTicks divided by ticks per microsecond gives
                                    // microseconds, and dividing by 1000 gives milliseconds, both
                                    // with integer division. For example, with a Frequency of
                                    // 10,000,000 the divisor is 10, so 25,000,000 ticks become
                                    // 2,500,000 microseconds and then 2500 milliseconds.
                                    long ticks = stopWatch.ElapsedTicks / (Stopwatch.Frequency / (1000L * 1000L));
                                    long timeElapsed = ticks / 1000L; //convert from microseconds to milliseconds
                                    _objMiriVel.WriteLogFile("", "Time taken to generate commands for BatchItem(" + strBatchItemId + ") is " + timeElapsed + " milliseconds", MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);

                                    // once done with all commands, update commands generated in batchitems log
                                    _lstDbParameters = new List<Array>();
                                    // The counter's current value is stored for this item with
                                    // invariant formatting. It is then reset to zero so the next
                                    // item's count starts fresh.
                                    _lstDbParameters.Add(new string[] { "@iCount", "Int", _intCommandsGenerated.ToString(CultureInfo.InvariantCulture) });
                                    _lstDbParameters.Add(new string[] { "@iTimeElapsed", "Int", timeElapsed.ToString(CultureInfo.InvariantCulture) });
                                    _lstDbParameters.Add(new string[] { "@iBatchItemID", "Int", strBatchItemId });
                                    _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCommandGeneratedCount", _lstDbParameters);
                                    _intCommandsGenerated = 0;

                                    // once done with all commands, update command status for all commands of the batch item to queued
                                    _lstDbParameters = new List<Array>();
                                    // All commands of this item are moved to StatusQueued in one
                                    // call after generation. The controller id parameter is passed
                                    // as "0".
                                    _lstDbParameters.Add(new string[] { "@sStatus", "NVarChar", _objMiriVel.StatusQueued });
                                    _lstDbParameters.Add(new string[] { "@iBatchItemID", "Int", strBatchItemId });
                                    _lstDbParameters.Add(new string[] { "@iControllerID", "Int", "0" });
                                    _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateCommandStatus", _lstDbParameters);
                                }

                                // Runs once after the item loop. A batch found in the abort list
                                // keeps its current status, and only a batch not aborted is set to
                                // StatusPending.
                                if (!_objMiriVel.BatchesToAbort.Contains(strBatchId))
                                {
                                    _lstDbParameters = new List<Array>();
                                    _lstDbParameters.Add(new string[] { "@sStatus", "NVarChar", _objMiriVel.StatusPending });
                                    _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                                    _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateBatchStatus", _lstDbParameters);

                                    _objMiriVel.WriteLogFile("0", "generation of commands for Batch(" + strBatchId + ") is complete", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                                }
                            }
                            else
                            {
                                // For a batch with no item rows, event 186 is sent with the batch
                                // id and an Info line is logged. No status update is made, and
                                // execution still runs afterwards if it was requested.
                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(_objMiriVel.CurrentBatchId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _objMiriVel.NotifySdServer(null, 186, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", "No " + _objMiriVel.EdgeShortName + " download required for Batch(" + _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId + ")", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner catch sets the batch to StatusFailed, logs the exception text
                        // at Verbose level and turns execution off for this call. It then sends
                        // event 125 with the batch id and the method name.
                        _lstDbParameters = new List<Array>();
                        _lstDbParameters.Add(new string[] { "@sStatus", "NVarChar", _objMiriVel.StatusFailed });
                        _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                        _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateBatchStatus", _lstDbParameters);

                        _objMiriVel.WriteLogFile("0", "Command generation failed. Updated batch status to Failed. Error:" + ex, MiriVel.DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                        boolExecuteCommands = false;

                        _lstEventParameters = new List<string>();
                        _lstEventParameters.Add("");
                        _lstEventParameters.Add("");
                        _lstEventParameters.Add(strBatchId);
                        _lstEventParameters.Add("");
                        _lstEventParameters.Add("ProcessBatch");
                        // The verbatim literal holds two backslashes and each regular "\\" literal
                        // holds one, so the path reads \\<LogFolderName>\<EdgeandSDService>\.
                        _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\");
                        _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
                    }
                }

                // Execution also runs when generation was not requested. It is skipped after an
                // abort or a generation failure in this same call.
                if (boolExecuteCommands)
                {
                    _lstDbParameters = new List<Array>();
                    // The status becomes StatusProcessing before ExecuteBatchCommands is called
                    // for the batch.
                    _lstDbParameters.Add(new string[] { "@sStatus", "NVarChar", _objMiriVel.StatusProcessing });
                    _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                    _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateBatchStatus", _lstDbParameters);

                    _objMiriVel.WriteLogFile("0", "Execution of Batch(" + strBatchId + ") has started", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);

                    ExecuteBatchCommands(strBatchId);

                    // The abort list is checked again after execution. An aborted batch gets
                    // neither the post-execution update nor the completion event.
                    if (!_objMiriVel.BatchesToAbort.Contains(strBatchId))
                    {
                        _lstDbParameters = new List<Array>();
                        _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                        _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateBatchPostExecution", _lstDbParameters);

                        _objMiriVel.WriteLogFile("0", "Execution of Batch(" + strBatchId + ") ended. Status updated.", MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);

                        // When _NoDownloadRequired is false, the batch's commands are queried and
                        // event 172 is sent only if the query returns no rows. If any rows come
                        // back, no completion event is sent from this method.
                        if (!_NoDownloadRequired)
                        {
                            // if all the commands for the batch have completed download then send the notification at this point of time
                            _lstDbParameters = new List<Array>();
                            _lstDbParameters.Add(new string[] { "@iBatchID", "Int", strBatchId });
                            using (DataTable objDtCmds = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetBatchCommands", _lstDbParameters))
                            {
                                if (objDtCmds.Rows.Count == 0)
                                {
                                    _lstEventParameters = new List<string>();
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add(strBatchId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _objMiriVel.NotifySdServer(null, 172, _lstEventParameters);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Fatal level and reported as event 125 with the same six parameters as
                // the inner catch. The batch status is not changed here.
                _objMiriVel.WriteLogFile("0", string.Format("Unhandled exception - Generation of commands for Batch{0} failed in method{1} with error{2}", strBatchId, "ProcessBatch", ex), MiriVel.DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { "", "", strBatchId, "", "ProcessBatch", @"\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\" };
                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
            }
        }
    }
}
