/*
 * Builds controller configuration files from database query results and queues them as command
 * sequences for one controller or for every controller. CollectDataForFileCommands picks a branch
 * by batch item type, fills or renames DataTables, turns them into fixed-width text with
 * ExportDatatableToFlatFile, and passes the text to GenerateCommandsForFlatFile. That method
 * splits the text into an open command, content chunks and optional restart commands. The
 * _downloadToAllControllers field decides the target: the controller in _batchItemValue through
 * AddCommandToQueue, or each controller through GenerateCommandsForEachController. The shared
 * fields _lstDbParameters and _lstEventParameters are overwritten before each query or
 * notification, and failures are logged and reported with event 125.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VeltaTor
{
    public partial class RalveRia
    {
        #region Collects data from database and forms a flat file according to the BatchItemType COMMANDSEND (Properties, Doors etc.,)

        /// <summary>
        /// Collects data from database and forms a flat file according to the BatchItemType COMMANDSEND (Properties, Doors etc.,)
        /// </summary>
        /// <param name="strBatchItemType"></param>
        /// <param name="strBatchName"></param>
        private void CollectDataForFileCommands(string strBatchItemType, string strBatchName)
        {
            // The whole branch selection runs inside one try. Any exception ends the current case,
            // is logged and reported, and is not rethrown, so the method returns normally. Such an
            // exception can come from a query, a missing column name or a configured column list
            // that is too short. Commands queued before the failure stay queued.
            try
            {
                // The list is reset so a parameter list left by an earlier call is never passed to
                // the first query. Cases that query again replace it before their own calls.
                _lstDbParameters = new List<Array>();

                // The type is matched exactly and case-sensitively. Any other value falls to the
                // default branch, which queues no commands.
                switch (strBatchItemType)
                {
                    case "Door Groups":
                        {
                            // This is the restart code list later handed to
                            // GenerateCommandsForFlatFile. It stays empty for the "Access
                            // Configurations" batch, which means no restart commands follow the
                            // files. Any other batch name gets code "2".
                            var strCommandParams = "";

                            // This value is overwritten before each export: 6 for the door group
                            // file and 3 for the access group file.
                            var iMaxColumnLength = 3;

                            if (strBatchName != "Access Configurations")
                            {
                                strCommandParams = "2";
                            }

                            using (var dtDoorGroups = new DataTable())
                            {
                                using (var dtAccessGroups = new DataTable())
                                {
                                    // The batch item value is used as the controller id for every
                                    // query, notification and log entry in this case.
                                    string strTerminalId = _batchItemValue; 
                                    _lstDbParameters.Add(new[] {"@iControllerID", "Int", strTerminalId});

                                    // This query returns the door group ids of the controller.
                                    // Each returned row produces one row in both output tables.
                                    using (
                                        var dtDoorGroupIds = _objDataAccessLayer.GetDataSetByCommand(
                                            "Edge_SP_GetDoorGroups", _lstDbParameters))
                                    {
                                        // Column names come from configuration as one
                                        // comma-separated string. They must include "id", "Rdrs"
                                        // and enough "RdrID<n>" names for the largest door group,
                                        // because the row indexers below throw for any name that
                                        // was not added.
                                        var strColumns = _objMiriVel.ControllerFileColumnsDoorGroups;
                                        var arColumnNames = strColumns.Split(',');

                                        //Forms controller flatfile for DoorGroups: 

                                        //# id                 Rdrs               RdrID1             RdrID2          RdrID13            RdrID14            RdrID15            RdrID16
                                        //  `1             4                  `1             `2             `3             `4             `-1`-1             `-1`-1
                                        foreach (var strColumn in arColumnNames)
                                        {
                                            dtDoorGroups.Columns.Add(strColumn);
                                        }

                                        // The same rule applies to access groups. The list needs
                                        // "id" plus a "d<n>" and an "s<n>" for every reader
                                        // position that can occur.
                                        strColumns = _objMiriVel.ControllerFileColumnsAccessGroups;
                                        arColumnNames = strColumns.Split(',');


                                        //Forms controller flatfile for AccessGroups: 

                                        //# id            d1             s1             d2             s2             d3             s3
                                        //  1             1              2              2              1              3              0 
                                        foreach (var strColumn in arColumnNames)
                                        {
                                            dtAccessGroups.Columns.Add(strColumn);
                                        }

                                        foreach (DataRow dr in dtDoorGroupIds.Rows)
                                        {
                                            var strDoorGroupId = dr["EVDGR_VelocityDoorGroupID"].ToString();

                                            // A fresh parameter list is built per door group and
                                            // stored in the shared field. After the loop the field
                                            // holds the last door group's parameters.
                                            _lstDbParameters = new List<Array>
                                            {
                                                new[] {"@iControllerId", "Int", strTerminalId},
                                                new[] {"@iDoorGroupID", "Int", strDoorGroupId}
                                            };

                                            using (
                                                var dtDoorGroupInformation =
                                                    _objDataAccessLayer.GetDataSetByCommand(
                                                        "Edge_SP_GetDoorGroupInformation", _lstDbParameters))
                                            {
                                                // Rdrs is the number of reader rows returned. RdrID1
                                                // to RdrIDn are filled in result order, and
                                                // positions beyond that count stay null, so they
                                                // export as blanks.
                                                var drInsertDoorGroups = dtDoorGroups.NewRow();
                                                drInsertDoorGroups["id"] = strDoorGroupId;
                                                drInsertDoorGroups["Rdrs"] = dtDoorGroupInformation.Rows.Count;

                                                var drAccessGroups = dtAccessGroups.NewRow();
                                                drAccessGroups["id"] = strDoorGroupId;


                                                // This holds the schedule of the previous reader
                                                // row, so a d/s pair is written only where the
                                                // schedule changes. Example: readers with schedules
                                                // 1, 1, 2 set d1 to the group and s1 to 1, then d3
                                                // to the group and s3 to 2, leaving d2 and s2 empty.
                                                // Because tracking starts at an empty string, a
                                                // first row whose schedule is null (which converts
                                                // to "") writes no pair.
                                                var strScheduleId = string.Empty;
                                                for (var inti = 1; inti <= dtDoorGroupInformation.Rows.Count; inti++)
                                                {
                                                    drInsertDoorGroups["RdrID" + inti] =
                                                        dtDoorGroupInformation.Rows[inti - 1]["EVDGR_VelocityReaderID"];

                                                    if (
                                                        strScheduleId !=
                                                        dtDoorGroupInformation.Rows[inti - 1]["EVDGR_ScheduleID"].ToString()
                                                        )
                                                    {
                                                        strScheduleId =
                                                            dtDoorGroupInformation.Rows[inti - 1]["EVDGR_ScheduleID"].ToString
                                                                ();

                                                        drAccessGroups["d" + inti] = strDoorGroupId;
                                                        drAccessGroups["s" + inti] = strScheduleId;
                                                    }
                                                }

                                                // Both rows are added even for a door group with no
                                                // readers. That gives Rdrs 0 and an access row
                                                // holding only the id.
                                                dtDoorGroups.Rows.Add(drInsertDoorGroups);
                                                dtAccessGroups.Rows.Add(drAccessGroups);
                                            }
                                        }

                                        var strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameDoorGroups;

                                        // The door group file uses width 6. Values longer than the
                                        // width are not cut off; they push the following columns
                                        // to the right.
                                        iMaxColumnLength = 6;
                                        
                                        // The export disposes the table passed to it, so
                                        // dtDoorGroups must not be read after this call.
                                        var strFileContent = ExportDatatableToFlatFile(dtDoorGroups, iMaxColumnLength);

                                        //Generates commands and queues for specific controller
                                        GenerateCommandsForFlatFile(strFileContent, strRemoteFilePath, strCommandParams);

                                        // The six positional event values carry the controller id
                                        // in the first slot and the batch item id in the third;
                                        // the rest are empty. Single-controller notifications
                                        // below use the same layout, while all-controller ones
                                        // leave the first slot empty.
                                        _lstEventParameters = new List<string>();
                                        _lstEventParameters.Add(strTerminalId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");

                                        // This notification is sent once the door group file is
                                        // queued. The access group file is generated and queued
                                        // only afterwards.
                                        _objMiriVel.NotifySdServer(null, 103, _lstEventParameters);

                                        _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all associated DoorGroups to Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);

                                        // The access group file goes to the same target with the
                                        // same restart codes. Restart commands are therefore
                                        // queued twice in this case, once after each file.
                                        strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameAccessGroups;

                                        iMaxColumnLength = 3;

                                        // The access group file uses width 3, which fits short
                                        // names such as "id", "d1" and "s1".
                                        strFileContent = ExportDatatableToFlatFile(dtAccessGroups, iMaxColumnLength);

                                        //Generates commands and queues for specific controller
                                        GenerateCommandsForFlatFile(strFileContent, strRemoteFilePath, strCommandParams);
                                    }
                                }
                            }
                            break;
                        }
                    case "Properties":
                        {
                            // As in the door group case, the batch item value is taken as the
                            // controller id.
                            string strTerminalId = _batchItemValue;

                            // Both branches make the same property call with strTerminalId. They
                            // differ only in the event code and in whether the controller id fills
                            // the first event slot.
                            if (_downloadToAllControllers)
                            {
                                GenerateCommandsForSetControllerProperties(strTerminalId);

                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");

                                _objMiriVel.NotifySdServer(null, 175, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", "Added commands to download ControllerProperties in all controllers", MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                            }
                            else
                            {
                                GenerateCommandsForSetControllerProperties(strTerminalId);

                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add(strTerminalId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");

                                _objMiriVel.NotifySdServer(null, 174, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0",
                                                                  "Added commands to download ControllerProperties in Controller(" +
                                                                  strTerminalId + " } for BatchItem(" +
                                                                  _objMiriVel.CurrentBatchItemId + "))", MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                            }
                            // Readers are queried for strTerminalId even when
                            // _downloadToAllControllers is set. GenerateCommandsForFlatFile reads
                            // the same flag, so in that mode every controller is sent this one
                            // controller's reader file.
                            _lstDbParameters = new List<Array>();
                            _lstDbParameters.Add(new[] { "@iControllerID", "Int", strTerminalId });

                            using (
                                var dtReaders = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetReaders", _lstDbParameters)
                                )
                            {
                                var strColumns = _objMiriVel.ControllerFileColumnsReader;

                                var arColumnNames = strColumns.Split(',');
                                // Result columns are renamed by position from the configured list.
                                // The list needs at least as many names as the query returns
                                // columns, or the array index throws. Extra names are ignored: a
                                // three-column result with "id,a,b,c" becomes id, a, b.
                                for (var intCtr = 0; intCtr < dtReaders.Columns.Count; intCtr++)
                                {
                                    dtReaders.Columns[intCtr].ColumnName = arColumnNames[intCtr];
                                }

                                var strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameReaders;

                                // Restart codes 1 and 2 follow the reader file, except in the
                                // "Access Configurations" batch, where none are queued.
                                var strCommandParams = "";
                                if (strBatchName != "Access Configurations")
                                {
                                    strCommandParams = "1,2";
                                }

                                var iMaxColumnLength = 5;
                                var strFileContent = ExportDatatableToFlatFile(dtReaders, iMaxColumnLength);

                                GenerateCommandsForFlatFile(strFileContent, strRemoteFilePath, strCommandParams);

                                // Unlike the other cases, no server notification is sent here for
                                // the reader file, only a log entry.
                                _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all associated Readers to Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                            }

                            break;
                        }
                    case "Schedules":
                        {
                            string strTerminalId;

                            // Schedules are queried without parameters, so the file content is the
                            // same whichever controller is the target.
                            using (
                                var dtSchedules = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetSchedules", null))
                            {
                                var strColumns = _objMiriVel.ControllerFileColumnsSchedule;
                                var arColumnNames = strColumns.Split(',');
                                // Columns are renamed by position, with the same rule as for
                                // readers: the configured list must be at least as long as the
                                // result's column count.
                                for (var inti = 0; inti < dtSchedules.Columns.Count; inti++)
                                {
                                    dtSchedules.Columns[inti].ColumnName = arColumnNames[inti];
                                }

                                var iMaxColumnLength = 3;

                                var strFileContent = ExportDatatableToFlatFile(dtSchedules, iMaxColumnLength);

                                var strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameSchedules;

                                // Restart codes 2 and 5 follow the schedule file, except in the
                                // "Access Configurations" batch.
                                var strCommandParams = "";
                                if (strBatchName != "Access Configurations")
                                {
                                    strCommandParams = "2,5";
                                }

                                GenerateCommandsForFlatFile(strFileContent, strRemoteFilePath, strCommandParams);

                                // Here the flag only chooses the event code and log text. The
                                // target of the queued commands was already chosen inside
                                // GenerateCommandsForFlatFile from the same flag.
                                if (_downloadToAllControllers)
                                {
                                    _lstEventParameters = new List<string>();
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");

                                    _objMiriVel.NotifySdServer(null, 162, _lstEventParameters);

                                    _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all Schedules to all controllers for Batch({0})", _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                                }
                                else
                                {
                                    // strTerminalId is assigned only on the single-controller
                                    // path, because the all-controller notification carries no
                                    // controller id.
                                    strTerminalId = _batchItemValue;

                                    _lstEventParameters = new List<string>();
                                    _lstEventParameters.Add(strTerminalId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");

                                    _objMiriVel.NotifySdServer(null, 106, _lstEventParameters);

                                    _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all Schedules to Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                                }
                            }
                            break;
                        }
                    case "Holiday Groups":
                        {
                            string strTerminalId;

                            // This follows the same flow as Schedules, using holiday data with
                            // width 5 and restart codes 2 and 5. Only the file name, column list
                            // and event codes differ.
                            using (
                                var dtHolidays = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetHolidays", null))
                            {
                                var strColumns = _objMiriVel.ControllerFileColumnsHoliday;
                                var arColumnNames = strColumns.Split(',');
                                for (var inti = 0; inti < dtHolidays.Columns.Count; inti++)
                                {
                                    dtHolidays.Columns[inti].ColumnName = arColumnNames[inti];
                                }

                                var iMaxColumnLength = 5;
                                var strFileContent = ExportDatatableToFlatFile(dtHolidays, iMaxColumnLength);

                                var strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameHolidays;

                                var strCommandParams = "";
                                if (strBatchName != "Access Configurations")
                                {
                                    strCommandParams = "2,5";
                                }

                                GenerateCommandsForFlatFile(strFileContent, strRemoteFilePath, strCommandParams);

                                // The flag again affects only the notification and log text; the
                                // file commands were already routed above.
                                if (_downloadToAllControllers)
                                {
                                    _lstEventParameters = new List<string>();
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");

                                    _objMiriVel.NotifySdServer(null, 163, _lstEventParameters);

                                    _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all Holidays to all controllers for Batch({0})", _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                                }
                                else
                                {
                                    strTerminalId = _batchItemValue;

                                    _lstEventParameters = new List<string>();
                                    _lstEventParameters.Add(strTerminalId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");
                                    _lstEventParameters.Add("");

                                    _objMiriVel.NotifySdServer(null, 107, _lstEventParameters);

                                    _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download all Holidays to Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational,_objMiriVel.ConfiguredLoggingLevel);
                                }
                            }
                            break;
                        }

                    case "DisableOtherAccessModes":
                        {
                            // No file is sent in this case. Two fixed commands are queued, either
                            // to every controller the controller query returns or only to the
                            // batch item's controller.
                            string strTerminalId;

                            if (_downloadToAllControllers)
                            {
                                // Each call queries the controller list afresh, so the two
                                // commands are dispatched from two separate reads of that list.
                                GenerateCommandsForEachController("0013;0013;21", "Disable Telnet");
                                GenerateCommandsForEachController("0013;0013;22", "Disable FTP");

                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");

                                _objMiriVel.NotifySdServer(null, 167, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", string.Format("Added commands to disable Telnet and FTP in all controllers for Batch({0})", _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                            }
                            else
                            {
                                strTerminalId = _batchItemValue;
                                // In the single-controller path, both commands go straight to the
                                // batch item's controller in this order.
                                AddCommandToQueue("0013;0013;21", "Disable Telnet", strTerminalId);
                                AddCommandToQueue("0013;0013;22", "Disable FTP", strTerminalId);

                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add(strTerminalId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");

                                _objMiriVel.NotifySdServer(null, 166, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", string.Format("Added commands to disable Telnet and FTP in Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                            }
                            break;
                        }


                    case "IO Rules":
                        {
                            string strTerminalId;

                            // The rule text is read from a local file in the support folder with
                            // ".txt" appended. The remote file name has no extension appended.
                            var strFilePath = Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.SupportFilesFolder,
                                                           _objMiriVel.FileNameIoLinkerRules + ".txt");

                            // If the local file is missing, nothing is queued. Only an error log
                            // entry and an event with six empty values are produced.
                            if (File.Exists(strFilePath))
                            {
                                using (
                                    var strReader = new StreamReader(strFilePath)
                                    )
                                {
                                    // The whole file is read as one string, which becomes the
                                    // content sent to the controller.
                                    var strConfigData = strReader.ReadToEnd();

                                    _lstDbParameters = new List<Array>();
                                    // Controller details are looked up for the batch item's
                                    // controller, even when the file goes to every controller.
                                    _lstDbParameters.Add(new[] { "@iControllerID", "Int", _batchItemValue });

                                    using (
                                        var dtControllerVariables = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetControllerDetails",
                                                                                                _lstDbParameters)
                                        )
                                    {
                                        // A line of the form G(1)=S(<id>) is appended, using the
                                        // controller's schedule id from the first result row only.
                                        // An empty result throws and goes to the outer catch. In
                                        // all-controller mode this id comes from the batch item's
                                        // controller, yet the same text is sent to every
                                        // controller.
                                        strConfigData += Environment.NewLine + "G(1)=S(" + dtControllerVariables.Rows[0]["ECM_ScheduleID"] + ")";
                                    }

                                    var strCommandParams = "";



                                    // The usual pattern is reversed here: "5" for other batches
                                    // and "1,2,5" for "Access Configurations". This is the only
                                    // case that queues restart commands for that batch.
                                    if (strBatchName != "Access Configurations")
                                    {
                                        strCommandParams = "5";
                                    }
                                    else
                                    {
                                        strCommandParams = "1,2,5";
                                    }

                                    var strRemoteFilePath = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameIoLinkerRules;

                                    GenerateCommandsForFlatFile(strConfigData, strRemoteFilePath, strCommandParams);

                                    // The Telnet and FTP commands are queued after the file and
                                    // its restart commands, so they are issued last for this item.
                                    if (_downloadToAllControllers)
                                    {
                                        GenerateCommandsForEachController("0013;0013;21", "Disable Telnet");
                                        GenerateCommandsForEachController("0013;0013;22", "Disable FTP");

                                        _lstEventParameters = new List<string>();
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");

                                        _objMiriVel.NotifySdServer(null, 170, _lstEventParameters);

                                        _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download IOLinker File to all controllers for Batch({0})", _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                                    }
                                    else
                                    {
                                        strTerminalId = _batchItemValue;
                                        AddCommandToQueue("0013;0013;21", "Disable Telnet", strTerminalId);
                                        AddCommandToQueue("0013;0013;22", "Disable FTP", strTerminalId);

                                        _lstEventParameters = new List<string>();
                                        _lstEventParameters.Add(strTerminalId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add(_objMiriVel.CurrentBatchItemId);
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");
                                        _lstEventParameters.Add("");

                                        _objMiriVel.NotifySdServer(null, 169, _lstEventParameters);

                                        _objMiriVel.WriteLogFile("0", string.Format("Added commands to Queue to download IOLinker file to Controller({0}) for Batch({1})", strTerminalId, _objMiriVel.CurrentBatchId), MiriVel.DebugLevel.Informational, _objMiriVel.ConfiguredLoggingLevel);
                                    }
                                }
                            }
                            else
                            {
                                // This failure notification carries no controller id or batch item
                                // id, only six empty values.
                                _lstEventParameters = new List<string>();
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");
                                _lstEventParameters.Add("");

                                _objMiriVel.NotifySdServer(null, 171, _lstEventParameters);

                                _objMiriVel.WriteLogFile("0", "IOLinker File not found in TorvodorEdgeSupportFiles folder", MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                            }
                        }
                        break;

                    default:
                        {
                            // Unknown types queue nothing. They are logged at Error level together
                            // with the current batch id.
                            _objMiriVel.WriteLogFile("0", "Unknown BatchItemType (" + strBatchItemType + ") detected in BatchID(" + _objMiriVel.CurrentBatchId + ")", MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                            _lstEventParameters = new List<string>();
                            _lstEventParameters.Add("");
                            _lstEventParameters.Add("");
                            _lstEventParameters.Add("");
                            // The batch id and item id, joined by a dot, go in the fourth slot,
                            // and the unrecognised type goes in the fifth.
                            _lstEventParameters.Add(_objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId);
                            _lstEventParameters.Add(strBatchItemType);
                            _lstEventParameters.Add("");

                            _objMiriVel.NotifySdServer(null, 149, _lstEventParameters);

                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error is logged at Fatal level with the exception text. It is then reported
                // with event 125, carrying the batch and item ids joined by a dot and a log folder
                // path built from configuration.
                _objMiriVel.WriteLogFile("0", String.Format("Processing BatchID(" + _objMiriVel.CurrentBatchId + ") encountered UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateSendFileCommands", "RalveRia", ex), MiriVel.DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add(_objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId);
                _lstEventParameters.Add("");
                _lstEventParameters.Add("GenerateCommandsForEachController");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandSDService + @"\");

                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);

            }
        }

        #endregion Collects data from database and forms a flat file according to the BatchItemType COMMANDSEND (Properties, Doors etc.,)

        #region Proccess data by calling generatecammands to transfer file to controller
        /// <summary>
        /// Writes all column names as comments by padding them based on the maxlength provided as parameter.
        /// Rows are written by padding them by one character more than max allowed length to bring a better clarity on view
        /// </summary>
        /// <param name="dtContent"></param>
        /// <param name="intMaxColumnLength"></param>
        /// <returns></returns>
       private string ExportDatatableToFlatFile(DataTable dtContent, int intMaxColumnLength)
        {
            // The text is produced by writing a temporary file and reading it back. Any failure is
            // reported and then rethrown to the calling case.
            try
            {
                // The temporary file sits next to the running assembly under the configured name
                // and is overwritten on each call. If no directory can be determined, the name is
                // combined with an empty string and resolves against the current directory.
                var strAssebmbly = System.Reflection.Assembly.GetExecutingAssembly().Location;
                strAssebmbly = Path.GetDirectoryName(strAssebmbly);

                string strFileContent;
                // This using disposes the caller's table once writing ends, so callers must not
                // use that table afterwards.
                using (dtContent)
                {
                    using (var strWriter = new StreamWriter(Path.Combine(strAssebmbly ?? string.Empty, _objMiriVel.LocalTempFileName)))
                    {   
                        //Writes comment #
                        strWriter.Write("# ");

                        //Writes all column names as comments by padding them based on the maxlength provided as parameter
                        for (short intColumns = 0; intColumns < dtContent.Columns.Count; intColumns++)
                        {
                            // Each header name is padded to width+1. "# " takes two characters,
                            // which the two leading spaces of each data row match, so values line
                            // up under their names. Example at width 6: "id" becomes "id" followed
                            // by five spaces, and "RdrID1" gets one trailing space. A name of
                            // width+1 characters or more leaves no gap before the next one.
                            strWriter.Write((string) dtContent.Columns[intColumns].ColumnName.PadRight(intMaxColumnLength + 1));
                        }

                        strWriter.WriteLine();

                        //Rows are written by padding them by one character more than max allowed length to bring a better clarity on view
                        foreach (DataRow dr in dtContent.Rows)
                        {
                            // Two spaces match the "# " prefix of the header line, keeping the
                            // first column aligned.
                            strWriter.Write("  ");
                            for (short intColumns = 0; intColumns < dtContent.Columns.Count; intColumns++)
                            {
                                // Null cells become width+1 spaces so later columns keep their
                                // positions. Longer values are not truncated: at width 3, "1234"
                                // is written as is and touches the next column.
                                strWriter.Write(!dr.IsNull(intColumns) ? dr[intColumns].ToString().PadRight(intMaxColumnLength + 1) : "".PadRight(intMaxColumnLength + 1));
                            }

                            strWriter.WriteLine();
                        }
                    }
                }

                // The file is read back only after the writer's using block has closed it, so all
                // buffered output is in the file.
                using (
                    var srContent = File.OpenText(Path.Combine(strAssebmbly ?? string.Empty, _objMiriVel.LocalTempFileName))
                    )
                {
                    strFileContent = srContent.ReadToEnd();
                }

                return strFileContent;
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("0", String.Format("Processing BatchID(" + _objMiriVel.CurrentBatchId + ") encountered UnhandledException - Method {0} failed in class {1} with error: {2}", "ExportDatatableToFlatFile", "RalveRia", ex), MiriVel.DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add(_objMiriVel.CurrentBatchId + "." +
                                        _objMiriVel.CurrentBatchItemId);
                _lstEventParameters.Add("");
                _lstEventParameters.Add("ExportDatatableToFlatFile");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\" +
                                        _objMiriVel.EdgeandSDService + @"\");

                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
                // This method rethrows after reporting, so the calling case's catch also logs and
                // reports the same failure.
                throw;
            }

            return "";
        }



        /// <summary>
        /// Generates queue commands that can be queued for single controller / multiple controllers transmit file to the controller
        /// </summary>
        /// <param name="strFileContent">File content to be transmitted to controller</param>
        /// <param name="strControllerFilePath">Path of the file in controller</param>
        /// <param name="strRestartTaskCode">Whether a restart tasks required after file writing is done</param>
        private void GenerateCommandsForFlatFile(string strFileContent, string strControllerFilePath, string strRestartTaskCode)
        {
            // Each file becomes one command sequence: a start command with the remote path,
            // content chunks, then one restart command per code. Each command goes either to the
            // batch item's controller or to every controller, according to
            // _downloadToAllControllers.
            try
            {
                var strInitalCommandParams = strControllerFilePath + ";";

                // The four-digit length counts the whole command: five characters for the code and
                // its semicolon, five for the length and its semicolon, plus the parameters.
                // Example: path "/a/b" gives "/a/b;" of 5 characters, so the length is 15 and the
                // command is "0030;0015;/a/b;", which is 15 characters long.
                var intLength = strInitalCommandParams.Length + 10;
                var strCommandLength = string.Format("{0:0000}", intLength);

                var strCommand = "0030;" + strCommandLength + ";" + strInitalCommandParams;

                // 0030 is the command to open controller file.
                if (_downloadToAllControllers)
                {
                   GenerateCommandsForEachController(strCommand, "SendFileStart");
                }
                else
                {
                    AddCommandToQueue(strCommand, "SendFileStart", _batchItemValue);
                }

                // Null content throws here, after the start command has already been queued.
                var intContentLength = strFileContent.Length;
                var intPosition = 0;

                // The loop runs at least once. Empty content therefore still produces a closing
                // command "0032;0010;" with no data. Content of 2500 characters gives two
                // 1000-character 0031 chunks and a final 500-character 0032 chunk with length
                // "0510".
                do
                {
                    // Only more than 1000 remaining characters produce an intermediate chunk.
                    // Content of exactly 1000 characters goes out as a single 0032 command, and
                    // the final chunk is never empty except for empty content.
                    if (intContentLength - intPosition > 1000)
                    {
                        var strContent = strFileContent.Substring(intPosition, 1000);
                        intPosition += strContent.Length;

                        // The same +10 header rule applies. No semicolon follows the content, so
                        // the length is content plus header only.
                        var intCommandParamsLength = strContent.Length + 10;

                        strCommandLength = string.Format("{0:0000}", intCommandParamsLength);

                        strCommand = "0031;" + strCommandLength + ";" + strContent;

                        // 0031 is the command to transfer file contents.
                        if (_downloadToAllControllers)
                        {
                            GenerateCommandsForEachController(strCommand, "SendFileMore");
                        }
                        else
                        {
                            AddCommandToQueue(strCommand, "SendFileMore", _batchItemValue);
                        }
                    }
                    else
                    {
                        var strContent = strFileContent.Substring(intPosition, intContentLength - intPosition);

                        intPosition += strContent.Length;

                        var intCommandParamsLength = strContent.Length + 10;

                        strCommandLength = string.Format("{0:0000}", intCommandParamsLength);

                        strCommand = "0032;" + strCommandLength + ";" + strContent;

                        // 0032 is the command to close controller file.
                        if (_downloadToAllControllers)
                        {
                            GenerateCommandsForEachController(strCommand, "SendFileEnd");
                        }
                        else
                        {
                            AddCommandToQueue(strCommand, "SendFileEnd", _batchItemValue);
                        }
                    }

                } while (intPosition != intContentLength);

                // A null or empty code list queues no restart commands. Otherwise each
                // comma-separated code gets its own command, in list order.
                if (!string.IsNullOrEmpty(strRestartTaskCode))
                {
                    var arrStrRestartTaskCode = strRestartTaskCode.Split(',');

                    foreach (var strRestartCodes in arrStrRestartTaskCode)
                    {
                        // The +11 covers the header plus the trailing semicolon after the code.
                        // Example: "5" gives 1+11=12 and "0012;0012;5;", which is 12 characters.
                        // Codes are not trimmed, so "1, 2" would send " 2".
                        var intCommandParamsLength = strRestartCodes.Length + 11;

                        strCommandLength = string.Format("{0:0000}", intCommandParamsLength);

                        strCommand = "0012;" + strCommandLength + ";" + strRestartCodes + ";";

                        // 0012 is the command to restart task in controller.
                        if (_downloadToAllControllers)
                        {
                            GenerateCommandsForEachController(strCommand, "Restart Task");
                        }
                        else
                        {
                            AddCommandToQueue(strCommand, "Restart Task", _batchItemValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and reported but not rethrown. Commands queued before the
                // failure are not removed.
                _objMiriVel.WriteLogFile("0", String.Format("Processing BatchID(" + _objMiriVel.CurrentBatchId + ") encountered UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateCommandsForFlatFile", "RalveRia", ex), MiriVel.DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add(_objMiriVel.CurrentBatchId + "." +
                                        _objMiriVel.CurrentBatchItemId);
                _lstEventParameters.Add("");
                _lstEventParameters.Add("GenerateCommandsForFlatFile");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\" +
                                        _objMiriVel.EdgeandSDService + @"\");

                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
            }
        }

        /// <summary>
        /// Processes the command for all the available controllers
        /// </summary>
        /// <param name="strCommand"></param>
        /// <param name="strCommandName"></param>
        private void GenerateCommandsForEachController(string strCommand, string strCommandName)
        {
            // The variable is declared before the try, and the using below both assigns and
            // disposes it.
            DataTable dtControllers = null;
            try
            {
                // Controllers are queried on every call. Sending one file to all controllers
                // therefore runs this query once for the start command, once per chunk and once
                // per restart code.
                using (dtControllers = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetAllControllers", null))
                {
                    // With no controllers, nothing is queued and nothing is logged.
                    if (dtControllers.Rows.Count > 0)
                    {
                        // AddCommandToQueue runs concurrently, so the order across controllers is
                        // not fixed. Parallel.ForEach returns only after every controller is
                        // processed, so successive calls (start, chunks, end, restarts) are issued
                        // to each controller in call order.
                        Parallel.ForEach(dtControllers.AsEnumerable(),
                                         drController =>
                                         {
                                             // Each controller's ECM_ControllerId value, as a
                                             // string, is the terminal id the command is queued
                                             // for.
                                             var strTerminalId = drController["ECM_ControllerId"].ToString();

                                             AddCommandToQueue(strCommand, strCommandName, strTerminalId);
                                         });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in any controller's iteration surfaces as an AggregateException and
                // is logged at Fatal level. It is reported with event 125 and not rethrown, and
                // controllers already processed keep their queued command.
                _objMiriVel.WriteLogFile("", String.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateCommandsForEachController", "RalveRia", ex), MiriVel.DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add(_objMiriVel.CurrentBatchId + "." +
                                        _objMiriVel.CurrentBatchItemId);
                _lstEventParameters.Add("");
                _lstEventParameters.Add("GenerateCommandsForEachController");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\");

                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
            }
        }

        #endregion Proccess data by calling generatecammands to transfer file to controller
    }
}
