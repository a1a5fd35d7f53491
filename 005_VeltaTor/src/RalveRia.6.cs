/*
 * Builds text commands for Edge controllers, writes them to a batch command queue, and handles the
 * database files built for controllers or fetched from them. Most commands have the form
 * code;length;payload, where the length field is the full command length padded to four digits.
 * GenerateCommandsForEachController takes each command when _downloadToAllControllers is set;
 * otherwise AddCommandToQueue takes it. BuildBinaryDbFiles stages input and helper files, then
 * runs a native builder whose ident and access outputs GenerateCommandsForBinaryFiles can queue.
 * GetFileFromController stores the requested file name on the controller's properties, and
 * SaveFilesFromController reads it back to decide how the reply is saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace VeltaTor
{
    public partial class RalveRia
    {
        //This class contains all methods to generate the commands in the required format that will be sent to Edge controllers

        #region Class Methods

        /// <summary>
        /// This method is used to generate the commands for downloading the .bin files
        /// </summary>
        /// <param name="boolClearCredentials">Boolean value indicating if the empty binary database files are to be created</param>
        private void GenerateCommandsForBinaryFiles(Boolean boolClearCredentials)
        {
            try
            {

                // When boolClearCredentials is true the files come from the support folder, and
                // any missing ident or access file there is created empty, so empty databases get
                // sent; when false they come from the working folder, where BuildBinaryDbFiles
                // writes its output.
                string strSourceFolderName;
                //Check if the parameter has been passed as true then files needs to be initialized otherwise
                if (boolClearCredentials)
                {
                    strSourceFolderName = Path.Combine(_objMiriVel.LocalFileGenerationPath,
                        _objMiriVel.SupportFilesFolder);
                    // The folder must exist before CreateEmptyFile below, because File.Create does
                    // not create missing directories.
                    if (!Directory.Exists(strSourceFolderName))
                    {
                        Directory.CreateDirectory(strSourceFolderName);
                    }

                    // An existing file is left as it is, so only missing databases are replaced
                    // with empty ones.
                    if (!File.Exists(strSourceFolderName + "\\" + _objMiriVel.FileNameIdentDb))
                    {
                        CreateEmptyFile(strSourceFolderName + "\\" + _objMiriVel.FileNameIdentDb);
                    }

                    if (!File.Exists(strSourceFolderName + "\\" + _objMiriVel.FileNameAccessDb))
                    {
                        CreateEmptyFile(strSourceFolderName + "\\" + _objMiriVel.FileNameAccessDb);
                    }
                }
                else
                {
                    strSourceFolderName = Path.Combine(_objMiriVel.LocalFileGenerationPath,
                        _objMiriVel.WorkingFolder);
                }

                //Generate send file command for ident.db
                var strCommand = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameNewIdentDb +
                                 ";";
                // The 10 added here covers the two five-character header fields, so the length
                // field equals the total command length; for a payload "/x/ident.db;" of 12
                // characters this gives 22 and the command "0030;0022;/x/ident.db;".
                var strCommandLength = strCommand.Length + 10;
                // The format pads to at least four digits, so 22 becomes "0022"; a total above
                // 9999 gives a wider field and the header is then more than 10 characters.
                var strDataLengthToAppend = String.Format("{0:0000}", strCommandLength);
                var strCommandSend1 = "0030;" + strDataLengthToAppend + ";" + strCommand;

                // Without the all-controllers flag, _batchItemValue is passed as the controller id
                // argument of AddCommandToQueue.
                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strCommandSend1, "Send File");
                    // This command's text is the local path of the database file, not a framed
                    // command, and it is queued right after the send-file command for the same
                    // file.
                    GenerateCommandsForEachController(Path.Combine(strSourceFolderName, _objMiriVel.FileNameIdentDb),
                        "Execute Binary File");
                }
                else
                {
                    AddCommandToQueue(strCommandSend1, "Send File", _batchItemValue);
                    AddCommandToQueue(Path.Combine(strSourceFolderName, _objMiriVel.FileNameIdentDb),
                        "Execute Binary File", _batchItemValue);
                }

                //Generate send file command for access.db
                strCommand = _objMiriVel.ControllerFilePath + _objMiriVel.FileNameNewAccessDb + ";";
                // The access database command is framed the same way as the ident one and inserted
                // after it, so its rows come after the ident rows.
                strCommandLength = strCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", strCommandLength);
                strCommandSend1 = "0030;" + strDataLengthToAppend + ";" + strCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strCommandSend1, "Send File");
                    GenerateCommandsForEachController(
                        Path.Combine(strSourceFolderName, _objMiriVel.FileNameAccessDb),
                        "Execute Binary File");
                }
                else
                {
                    AddCommandToQueue(strCommandSend1, "Send File", _batchItemValue);
                    AddCommandToQueue(Path.Combine(strSourceFolderName, _objMiriVel.FileNameAccessDb),
                        "Execute Binary File", _batchItemValue);
                }


                //Generate preindex and reload commands for the .bin files
                if (_downloadToAllControllers)
                {
                    // These fixed commands are exactly 10 characters, so their length field "0010"
                    // matches a header with an empty payload; they are inserted after both
                    // databases.
                    GenerateCommandsForEachController("0107;0010;", "Pre-index");
                    GenerateCommandsForEachController("0108;0010;", "Reload");
                }
                else
                {
                    AddCommandToQueue("0107;0010;", "Pre-index", _batchItemValue);
                    AddCommandToQueue("0108;0010;", "Reload", _batchItemValue);
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and reported but not rethrown, so commands inserted before
                // the exception remain in the queue.
                _objMiriVel.WriteLogFile("",
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateCommandsForBinaryFiles", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                // The event parameters are a six-entry list with the batch and item ids joined by
                // a dot, the method name, and the log folder path with two leading backslashes.
                _lstEventParameters = new List<string> { "", "", _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId, "", "GenerateCommandsForBinaryFiles", "\\\\" + _objMiriVel.LogFolderName + "\\" };
                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
            }

        }

        /// <summary>
        /// This method is used to call the NativeMethods and pass the required values for generating the binary database files
        /// </summary>
        private bool BuildBinaryDbFiles()
        {
            // Returns true only when both ident and access files exist in the working folder after
            // the native build; any exception, including a missing temp card file, ends in the
            // catch and returns false.
            try
            {
                //Local folder where the files to be processed is located
                var workingFolderFile = Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.WorkingFolder);
                // The temp card file sits directly under LocalFileGenerationPath, while the staged
                // copy goes into the working folder under the inputcards file name.
                var strLocalTempFileName = Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.LocalTempFileName);
                // The copy below overwrites an earlier inputcards file; if the temp file is
                // missing, File.Copy throws and the method returns false.
                var strInputCardFile = Path.Combine(workingFolderFile, _objMiriVel.FileNameInputcards);

                //Check if local filesystem has a folder for Temp folder , if not then create it
                if (!Directory.Exists(workingFolderFile))
                {
                    // The working folder must exist before the copy, since File.Copy does not
                    // create the destination directory.
                    Directory.CreateDirectory(workingFolderFile);
                }

                //Copy the card data temp file generated into the local folder with name as inputcards.txt
                File.Copy(strLocalTempFileName, strInputCardFile, true);

                //Local folder where the helper files to be processed is located
                var supportFiesFolder = Path.Combine(_objMiriVel.LocalFileGenerationPath,_objMiriVel.SupportFilesFolder);

                //Check if local folder has support file folder if not then create it
                if (!Directory.Exists(supportFiesFolder))
                {
                    // The support folder is created so empty helper files can be placed in it when
                    // they are missing.
                    Directory.CreateDirectory(supportFiesFolder);
                }

                //Check the local folder has helper files if not create it
                var strSourceFile = Path.Combine(supportFiesFolder, _objMiriVel.FileNameLogFile);
                // Each helper file is staged into the working folder so the native builder finds
                // every input in one folder.
                var  strDestinationFile = Path.Combine(workingFolderFile, _objMiriVel.FileNameLogFile);
                // When the support copy is missing, an empty file is created in both places;
                // File.Create truncates an existing destination to zero bytes, so a stale working
                // copy is not reused.
                if (!File.Exists(strSourceFile))
                {
                    CreateEmptyFile(strSourceFile);
                    CreateEmptyFile(strDestinationFile);
                }
                else
                {
                    File.Copy(strSourceFile, strDestinationFile, true);
                }

                // The formats file follows the same rule: copy it from the support folder, or
                // create empty files in both folders.
                strSourceFile = Path.Combine(supportFiesFolder, _objMiriVel.FileNameFormats);
                strDestinationFile = Path.Combine(workingFolderFile, _objMiriVel.FileNameFormats);
                if (!File.Exists(strSourceFile))
                {
                    CreateEmptyFile(strSourceFile);
                    CreateEmptyFile(strDestinationFile);
                }
                else
                {
                    File.Copy(strSourceFile, strDestinationFile, true);
                }

                // The card sets file follows the same rule as the log and formats files.
                strSourceFile = Path.Combine(supportFiesFolder, _objMiriVel.FileNameCardSets);
                strDestinationFile = Path.Combine(workingFolderFile, _objMiriVel.FileNameCardSets);
                if (!File.Exists(strSourceFile))
                {
                    CreateEmptyFile(strSourceFile);
                    CreateEmptyFile(strDestinationFile);
                }
                else
                {
                    File.Copy(strSourceFile, strDestinationFile, true);
                }

                //Inform SD service that Build DB has started
                var lstNotifySdServer = new List<string>
                {
                    "",
                    "",
                    _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId,
                    "",
                    "",
                    ""
                };
                // Code 160 is sent before the build starts, and the item is identified by batch id
                // and item id joined with a dot.
                _objMiriVel.NotifySdServer(null, 160, lstNotifySdServer);

                // The native BuildCards call that follows gets the working folder and each file
                // name; success is judged only by whether the two database files exist afterwards.
                _objMiriVel.WriteLogFile("0",
                    "Build DB has started for batchitemid(" + _objMiriVel.CurrentBatchItemId + ")",
                    MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);

                //Call the wrapper method to build the .bin files database file
                NativeMethods.BuildCards(workingFolderFile, _objMiriVel.FileNameInputcards, _objMiriVel.FileNameIdentDb,
                    _objMiriVel.FileNameAccessDb, _objMiriVel.FileNameFormats, _objMiriVel.FileNameCardSets,
                    _objMiriVel.FileNameLogFile, 100);

                //Check if ident.db and access.db file are generated successfully
                if (File.Exists(Path.Combine(workingFolderFile, _objMiriVel.FileNameIdentDb)) &&
                    File.Exists(Path.Combine(workingFolderFile, _objMiriVel.FileNameAccessDb)))
                {
                    // Both files exist, so code 161 is reported and the method returns true.
                    lstNotifySdServer = new List<string>
                    {
                        "",
                        "",
                        _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId,
                        "",
                        "",
                        ""
                    };
                    _objMiriVel.NotifySdServer(null, 161, lstNotifySdServer);

                    _objMiriVel.WriteLogFile("0",
                       "Build DB has ended for batchitemid(" + _objMiriVel.CurrentBatchItemId + ")",
                       MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                }
                else
                {
                    lstNotifySdServer = new List<string>
                    {
                        "",
                        "",
                        _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId,
                        "",
                        "",
                        ""
                    };
                    // Code 182 is sent when either output file is missing, and the method returns
                    // false without throwing.
                    _objMiriVel.NotifySdServer(null, 182, lstNotifySdServer);

                    _objMiriVel.WriteLogFile("0",
                        "Build DB failed for batchitemid(" + _objMiriVel.CurrentBatchItemId + ")",
                        MiriVel.DebugLevel.Warning, _objMiriVel.ConfiguredLoggingLevel);
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                // The exception path logs, sends code 125, and falls through to return false.
                _objMiriVel.WriteLogFile("0",
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "BuildBinaryFilesDB", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { "", "", _objMiriVel.CurrentBatchId + "." + _objMiriVel.CurrentBatchItemId, "", "ProcessBatch", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\" };
                _objMiriVel.NotifySdServer(null, 125, _lstEventParameters);
            }
            // This return is reached only after the catch, since the try block returns on each of
            // its own paths.
            return false;
        }

        /// <summary>
        /// This method will add the generated command to the edge commandqueue
        /// </summary>
        /// <param name="strCommand">Value for the command that is generated</param>
        /// <param name="strCommandName">Value for the Command name that is to be shown on the monitoring UI</param>
        /// <param name="strControllerIdToAdd">Value for the ControllerId in the eventqueue for which the command is to be processed</param>
        private void AddCommandToQueue(String strCommand, String strCommandName, String strControllerIdToAdd)
        {
            try
            {
                // Each parameter is a three-string array of name, SQL type name and value; the
                // batch and item ids come from _objMiriVel, and the priority is fixed at 1 for
                // every inserted command.
                var lstDbParameters = new List<Array>
                {
                    new[]
                    {
                        "@iBatchID", "Int", _objMiriVel.CurrentBatchId
                    },
                    new[]
                    {
                        "@iBatchItemID", "Int", _objMiriVel.CurrentBatchItemId
                    },
                    new[]
                    {
                        "@iControllerID", "Int", strControllerIdToAdd
                    },
                    new[]
                    {
                        "@sCommand", "NVarChar", strCommand
                    },
                    new[]
                    {
                        "@iPriority", "Int", "1"
                    },
                    new[]
                    {
                        "@sCommandName", "NVarChar", strCommandName
                    }
                };

                // The stored procedure inserts one queue row; if it throws, the counter below is
                // not incremented.
                _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_InsertCommandsForBatch", lstDbParameters);
                // _intCommandsGenerated therefore counts only inserts that returned without an
                // exception.
                _intCommandsGenerated++;
            }
            catch (Exception exception)
            {
                // An insert failure is logged with the command name and batch id and reported as
                // code 133, and it is not rethrown, so the caller goes on generating the rest of
                // its commands.
                _objMiriVel.WriteLogFile("0",
                    "Command(" + strCommandName + ") with BatchID(" + _objMiriVel.CurrentBatchId + ")" +
                    " encountered " +
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "AddCommandToQueue", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { "", "", _objMiriVel.CurrentBatchId, strCommand, "AddCommandToQueue", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\" };
                _objMiriVel.NotifySdServer(null, 133, _lstEventParameters);
            }
        }

        /// <summary>
        /// This method is used to handle the files fetched from the Edge controller and put it in the relevant folders
        /// </summary>
        /// <param name="socketSender">Socket object of the controller in which the file needs to be fetched</param>
        /// <param name="strFilePath">Path of the file that needs to be fetched from Controller</param>
        /// <param name="strFileName">File name that needs to be fecthed from the Controller</param>
        /// <param name="strControllerId">Id of the controller in which the file needs to be fetched</param>
        private void GetFileFromController(Socket socketSender, String strFilePath, String strFileName, string strControllerId)
        {
            try
            {
                // The framing matches the send-file command but uses code 0033; for the payload
                // "/x/a.txt;" of 9 characters the result is "0033;0019;/x/a.txt;".
                var strCommand = strFilePath + strFileName + ";";
                var strCommandLength = strCommand.Length + 10;
                var strDataLengthToAppend = String.Format("{0:0000}", strCommandLength);
                var strGetFileCommand = "0033;" + strDataLengthToAppend + ";" + strCommand;

                // The file name must be stored before the command is sent, because
                // SaveFilesFromController reads it to choose where and how to save the reply; an
                // unknown controller id throws here and the command is not sent.
                _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentFileName = strFileName;

                // The framed text is handed to SendEncodedCommandToController with the
                // controller's socket and id.
                SendEncodedCommandToController(socketSender, strGetFileCommand, strControllerId);

            }
            catch (Exception exception)
            {
                // Failures are logged against the controller id and reported as code 121, with a
                // log path built from EdgeandController and _ControllerAddress.
                _objMiriVel.WriteLogFile(strControllerId,
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "GetFileFromController", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { strControllerId, "", "", "", "fetching file from Controller", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + _ControllerAddress + ")\\" };
                _objMiriVel.NotifySdServer(null, 121, _lstEventParameters);
            }
        }

        /// <summary>
        /// This method is used to save the received files from the EdgeController
        /// </summary>
        /// <param name="byteDataBuffer">Bufer parameter which has the saved file</param>
        /// <param name="strReceivedData">Data received from the EdgeController as text</param>
        /// <param name="intNumberOfBytesReceived">Total Number of bytes read in the buffer</param>
        /// <param name="strControllerId">Id of the controller from which the file is being fetched</param>
        private void SaveFilesFromController(byte[] byteDataBuffer, string strReceivedData, int intNumberOfBytesReceived, string strControllerId)
        {
            try
            {
                // The name stored by GetFileFromController chooses the handling; an id missing
                // from ControllerPropertiesList throws and goes to the catch.
                var strFileName = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentFileName;
                // With no current file name, the reply is dropped without writing anything.
                if (!string.IsNullOrEmpty(strFileName))
                {
                    //Check if the file is one of the binary files
                    if (_objMiriVel.BinaryFileNames.Contains(strFileName))
                    {
                        //Get the file contents - removing the header bytes
                        var achr = new Char[intNumberOfBytesReceived];
                        System.Text.Decoder utf8Decode = Encoding.UTF8.GetDecoder();
                        utf8Decode.GetChars(byteDataBuffer, 0, intNumberOfBytesReceived, achr, 0);

                        // chBuffer has the full received length, but at most that length minus 5
                        // bytes are copied into it, so its last five bytes stay zero.
                        var chBuffer = new Byte[intNumberOfBytesReceived];
                        // i counts down the five header bytes to skip, and k is the write position
                        // in chBuffer.
                        int i = 5;
                        int k = 0;
                        foreach (var t in byteDataBuffer)
                        {
                            if (i == 0)
                            {
                                chBuffer[k] = t;
                                k++;
                                // With 105 bytes received, buffer bytes 5 to 104 are copied to
                                // positions 0 to 99, and the loop stops when k reaches 100.
                                if (k >= (intNumberOfBytesReceived - 5))
                                {
                                    break;
                                }
                            }
                            else
                            {
                                i--;
                            }
                        }

                        // DecryptFile gets the header-stripped buffer, the key in
                        // _byteEncryptionKey and the original received count.
                        var receivedDataFullBytes = DecryptFile(chBuffer, _byteEncryptionKey, intNumberOfBytesReceived);
                        // The first 10 decrypted bytes are dropped; a result shorter than 10 bytes
                        // gives a negative array size, which throws OverflowException and ends in
                        // the catch.
                        var receivedDataFullactualBytes = new byte[receivedDataFullBytes.Length - 10];
                        for (int j = 0; j < (receivedDataFullBytes.Length - 10); j++)
                        {
                            receivedDataFullactualBytes[j] = receivedDataFullBytes[j + 10];
                            k++;
                        }

                        //Get the directory from the location where it is to be copied
                        var strBinaryDestinationFilePath = _objMiriVel.LocalFileGenerationPath + "//" + _objMiriVel.WorkingFolder + "//" + strControllerId;
                        // Fetched files go into a subfolder named after the controller id under
                        // the working folder, which is created when missing.
                        if (!Directory.Exists(strBinaryDestinationFilePath))
                        {
                            Directory.CreateDirectory(strBinaryDestinationFilePath);
                        }

                        // WriteAllBytes creates or replaces the file on both branches, so each
                        // binary reply replaces the previous contents.
                        if (System.IO.File.Exists((strBinaryDestinationFilePath + "//" + strFileName)))
                        {
                            System.IO.File.WriteAllBytes((strBinaryDestinationFilePath + "//" + strFileName), receivedDataFullactualBytes);
                        }
                        else
                        {
                            System.IO.File.WriteAllBytes((strBinaryDestinationFilePath + "//" + strFileName), receivedDataFullactualBytes);
                        }
                    }
                    else
                    {
                        if (!(String.IsNullOrEmpty(strFileName)))
                        {
                            // Splitting into at most three parts keeps later semicolons in the
                            // data; "0033;0020;abc;def;" gives "abc;def;". A reply with fewer than
                            // two semicolons has no third part, so GetValue throws and the catch
                            // handles it.
                            var receivedData = strReceivedData.Split(new[] { ';' }, 3).GetValue(2);
                            var str = receivedData.ToString();
                            // Only one trailing semicolon is removed, so "abc;def;" is saved as
                            // "abc;def".
                            str = str.EndsWith(";") ? str.Substring(0, str.Length - 1) : str;
                            var strDestinationFilePath = _objMiriVel.LocalFileGenerationPath + "//" +
                                                         _objMiriVel.WorkingFolder + "//" + strControllerId;

                            if (!Directory.Exists(strDestinationFilePath))
                            {
                                Directory.CreateDirectory(strDestinationFilePath);
                            }

                            // Text replies are appended, so several replies for the same file
                            // build it up piece by piece, and an existing file from an earlier
                            // fetch is extended rather than replaced.
                            System.IO.File.AppendAllText(strDestinationFilePath + "//" + strFileName, str);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Save failures are logged and reported as code 121, like fetch failures.
                _objMiriVel.WriteLogFile(strControllerId,
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "SaveFilesFromController", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { strControllerId, "", "", "", "saving files from Controller", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + _ControllerAddress + ")\\" };
                _objMiriVel.NotifySdServer(null, 121, _lstEventParameters);
            }
        }

        /// <summary>
        /// This method is used to generate the command for setting the time for a controller based on timezone property
        /// </summary>
        /// <param name="strControllerId">Id of the controller on which the set time command must be generated</param>
        /// <returns>Returns the command to be sent to the controller</returns>
        private string GenerateCommandForSetTime(string strControllerId)
        {
            //Convert the current datetime based on the timezone of the controller
            var strControllerCurrentDateTime = TimeZoneInfo.ConvertTime(DateTime.Now, _objMiriVel.ControllerPropertiesList[strControllerId].TimeZoneInfo);
            // The conversion above reads the TimeZoneInfo stored on the controller's properties;
            // if that is null, ConvertTime throws, and since this method has no catch the
            // exception reaches the caller.
            _objMiriVel.WriteLogFile(strControllerId, "Converting current server time as per controller timezone",
                    MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);

            //Split the datetime to various parts to be sent for setting the time appended to the string
            var intMonth = (strControllerCurrentDateTime).Month;
            var intDay = (strControllerCurrentDateTime).Day;
            var intYear = (strControllerCurrentDateTime).Year;
            var intHour = (strControllerCurrentDateTime).Hour;
            var intMin = (strControllerCurrentDateTime).Minute;
            var intSec = (strControllerCurrentDateTime).Second;

            // A controller time of 5 March 2024 09:07:03 gives "3;5;2024;9;7;3;" of 15 characters.
            var strCommand = intMonth + ";" + intDay + ";" + intYear + ";" + intHour + ";" + intMin + ";" + intSec + ";";
            var strCommandLength = strCommand.Length + 10;
            var strDataLengthToAppend = String.Format("{0:0000}", strCommandLength);
            // With the +10 header that example becomes "0018;0025;3;5;2024;9;7;3;".
            var strSetTimeCommand = "0018;" + strDataLengthToAppend + ";" + strCommand;

            return strSetTimeCommand;
        }

        /// <summary>
        /// This method is used to generate commands for the controller properties
        /// </summary>
        /// <param name="strControllerId">Id of the controller for which the Properties send command is to be generated</param>
        private void GenerateCommandsForSetControllerProperties(string strControllerId)
        {
            // These defaults stay in force when the controller lookup returns no row.
            var strControllerIp = String.Empty;
            var strControllerName = String.Empty;
            var strAdminPassword = String.Empty;
            var strRootPassword = String.Empty;
            var strTimezone = String.Empty;
            var strControllerDoorOpenTime = String.Empty;
            var strControllerDottlTime = String.Empty;
            var strControllerExtDoorTime = String.Empty;
            var strControllerRexOpenTime = String.Empty;
            var strControllerRexUdOption = String.Empty;
            var boolShowInvalidCardData = true;
            var boolState = true;
            var intTimeScheduleUpdateHour = 0;
            var intTolerateHereIAmCount = 0;
            var intContactControllerInterval = 0;
            var intControllerContactLimit = 0;
            var boolEnableSsh = false;

            try
            {

                //Get the IP / Admin / Root password of the controller whose scheduled command is to be generated
                _lstDbParameters = new List<Array>
                {
                    new[]
                    {
                        "@iControllerID", "Int",
                        strControllerId
                    }
                };

                // Only the first returned row is read, and each column is converted by name; a
                // DBNull in a Convert.ToBoolean or Convert.ToInt32 column throws and ends in the
                // outer catch.
                var datasetControllerDetails = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetControllerDetails", _lstDbParameters);
                try
                {
                    if (datasetControllerDetails.Rows.Count > 0)
                    {
                        boolShowInvalidCardData =
                            Convert.ToBoolean(datasetControllerDetails.Rows[0]["ECM_ShowInvalidCardData"]);
                        boolState = Convert.ToBoolean(datasetControllerDetails.Rows[0]["ECM_ControllerState"]);
                        strControllerName = datasetControllerDetails.Rows[0]["ECM_ControllerName"].ToString();
                        strControllerIp = datasetControllerDetails.Rows[0]["ECM_IPAddress"].ToString();
                        strTimezone = datasetControllerDetails.Rows[0]["ECM_TimeZone"].ToString();
                        strAdminPassword = datasetControllerDetails.Rows[0]["ECM_Password"].ToString();
                        strRootPassword = datasetControllerDetails.Rows[0]["ECM_RootPassword"].ToString();
                        strControllerDoorOpenTime = datasetControllerDetails.Rows[0]["ECM_RelayDurationMilliSeconds"].ToString();
                        strControllerExtDoorTime = datasetControllerDetails.Rows[0]["ECM_ExtDoorModeTime"].ToString();
                        strControllerDottlTime = datasetControllerDetails.Rows[0]["ECM_DoorHeldTime"].ToString();
                        strControllerRexOpenTime = datasetControllerDetails.Rows[0]["ECM_RexOpenTime"].ToString();
                        strControllerRexUdOption = datasetControllerDetails.Rows[0]["ECM_RQEMode"].ToString();
                        intTolerateHereIAmCount = Convert.ToInt32(datasetControllerDetails.Rows[0]["ECM_TolerateHereIAmCount"]);
                        intContactControllerInterval = Convert.ToInt32(datasetControllerDetails.Rows[0]["ECM_ContactControllerInterval"]);
                        intControllerContactLimit = Convert.ToInt32(datasetControllerDetails.Rows[0]["ECM_ContactControllerLimit"]);
                        intTimeScheduleUpdateHour = Convert.ToInt32(datasetControllerDetails.Rows[0]["ECM_TimeSyncScheduleHour"]);
                        boolEnableSsh = Convert.ToBoolean(datasetControllerDetails.Rows[0]["ECM_EnableSSH"]);
                    }
                }
                finally
                {
                    // The result is disposed in a finally block, so it is released even when a
                    // column conversion throws.
                    if (datasetControllerDetails != null) ((IDisposable)datasetControllerDetails).Dispose();
                }

                // DataTable.Select takes a filter expression, so single quotes in the display name
                // are doubled to keep it inside the string literal.
                var rowTimezone = _objMiriVel.Timezones.Select("ETZ_DisplayName = '" + strTimezone.Replace("'", "''") + "'");
                // When no row matches, indexing row 0 throws before any command is queued, and the
                // outer catch reports code 121.
                var strTimezoneId = rowTimezone[0]["ETZ_TimeZone"].ToString();
                // timeZoneInfo is null when no system time zone has this id; the daylight rule is
                // then skipped, and the null is still stored on the controller's properties below.
                TimeZoneInfo timeZoneInfo = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.Id == strTimezoneId);
               var strTimeZoneAbbr = rowTimezone[0]["ETZ_EdgeAbbreviation"].ToString();
                // The daylight rule is added only when this column is true and a system time zone
                // was found.
                var boolIsDaylight = Convert.ToBoolean(rowTimezone[0]["ETZ_DaylightApplicable"]);
                if ((boolIsDaylight) && timeZoneInfo != null)
                {
                    // This year's daylight saving transitions, each at the local time in force until it: the start in standard time, the end in daylight time
                    DateTime dtDayLightTimeStart = DateTime.MinValue;
                    DateTime dtDayLightTimeEnd = DateTime.MinValue;
                    // The loop steps hour by hour through the current UTC year, starting at 01:00
                    // so that the first comparison uses 00:00 of the same year, and ends when the
                    // year changes.
                    for (var dtUtc = new DateTime(DateTime.UtcNow.Year, 1, 1, 1, 0, 0, DateTimeKind.Utc); dtUtc.Year == DateTime.UtcNow.Year; dtUtc = dtUtc.AddHours(1))
                    {
                        // A transition is found when the daylight state of this hour differs from
                        // that of the hour before.
                        var boolWasDaylight = timeZoneInfo.IsDaylightSavingTime(dtUtc.AddHours(-1));
                        if (timeZoneInfo.IsDaylightSavingTime(dtUtc) != boolWasDaylight)
                        {
                            // The offset in force before the change converts the UTC instant to
                            // local wall time; a US Eastern start at 07:00 UTC with offset -5
                            // gives 02:00 local.
                            var dtLocal = dtUtc + timeZoneInfo.GetUtcOffset(dtUtc.AddHours(-1));
                            if (boolWasDaylight)
                            {
                                dtDayLightTimeEnd = dtLocal;
                            }
                            else
                            {
                                dtDayLightTimeStart = dtLocal;
                            }
                        }
                    }

                    // The occurrence of the weekday in the month, 5 for the last
                    var startWeekNumberOfMonth = dtDayLightTimeStart.Day + 7 > DateTime.DaysInMonth(dtDayLightTimeStart.Year, dtDayLightTimeStart.Month) ? 5 : (dtDayLightTimeStart.Day + 6) / 7;
                    // The week number is (Day + 6) / 7, or 5 when a week later falls past the
                    // month's end: 10 March gives 16 / 7 = 2, and 31 March gives 5.
                    var endWeekNumberOfMonth = dtDayLightTimeEnd.Day + 7 > DateTime.DaysInMonth(dtDayLightTimeEnd.Year, dtDayLightTimeEnd.Month) ? 5 : (dtDayLightTimeEnd.Day + 6) / 7;

                    // This builds a POSIX-style rule such as abbr,M3.2.0/2,M11.1.0/2; if the year
                    // has no transition, both dates stay at DateTime.MinValue and each part reads
                    // M1.1.1/0.
                    strTimeZoneAbbr = strTimeZoneAbbr + ",M" + dtDayLightTimeStart.Month + "." +
                                     startWeekNumberOfMonth + "." + (int)dtDayLightTimeStart.DayOfWeek + "/" + dtDayLightTimeStart.Hour +
                                     ",M" + dtDayLightTimeEnd.Month + "." + endWeekNumberOfMonth + "." + (int)dtDayLightTimeEnd.DayOfWeek + "/" + dtDayLightTimeEnd.Hour;

                }
                // The timezone payload is the abbreviation, plus the rule when one was added,
                // ending in a semicolon, and it is framed with code 0088.
                var strControllerTimezoneCommand = strTimeZoneAbbr+ ";" ;
                var intCommandLength = strControllerTimezoneCommand.Length + 10;
                var strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                var strEdgeCommand = "0088;" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;
                // This command is queued first, so an exception in the later steps still leaves it
                // in the queue.
                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "Download Timezone");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "Download Timezone", _batchItemValue);
                }

                //Generate a command for setting the Admin Password
                if (!string.IsNullOrEmpty(strAdminPassword))
                {
                    // The admin password command is built only for a non-empty value, with payload
                    // "admin;" plus the password and code 0102.
                    strControllerTimezoneCommand = "admin;" + strAdminPassword;
                    intCommandLength = strControllerTimezoneCommand.Length + 10;
                    strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                    strEdgeCommand = "0102;" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                    if (_downloadToAllControllers)
                    {
                        GenerateCommandsForEachController(strEdgeCommand, "Set Admin Password");
                    }
                    else
                    {
                        AddCommandToQueue(strEdgeCommand, "Set Admin Password", _batchItemValue);
                    }
                }

                //Generate a command for setting the Root password
                if (!string.IsNullOrEmpty(strRootPassword))
                {
                    // The root password command uses the same code 0102 with the "root;" prefix.
                    strControllerTimezoneCommand = "root;" + strRootPassword;
                    intCommandLength = strControllerTimezoneCommand.Length + 10;
                    strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                    strEdgeCommand = "0102;" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                    if (_downloadToAllControllers)
                    {
                        GenerateCommandsForEachController(strEdgeCommand, "Set Root Password");
                    }
                    else
                    {
                        AddCommandToQueue(strEdgeCommand, "Set Root Password", _batchItemValue);
                    }
                }

                //Generate the command for Door Open time
                var strHexValue = (Convert.ToInt32((Convert.ToDouble(strControllerDoorOpenTime) / 0.025))).ToString("X4");
                // The value is divided by 0.025, rounded to an integer and written as four hex
                // digits with the byte pairs swapped; 5 gives 200, then "00C8", then "C800". The
                // command becomes "0007;0028;0;0022;2;C800;1;".
                strControllerTimezoneCommand = "0" + ";" + "0022" + ";" + "2" + ";" + strHexValue.Substring(2, 2) + strHexValue.Substring(0, 2) + ";" + "1" + ";";
                intCommandLength = strControllerTimezoneCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                strEdgeCommand = "0007" + ";" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "Door open time");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "Door open time", _batchItemValue);
                }

                //Generate the command for Extended Door Open time
                strHexValue = (Convert.ToInt32((Convert.ToDouble(strControllerExtDoorTime) / 0.025))).ToString("X4");
                // The same conversion and layout are used with "0024" in place of "0022".
                strControllerTimezoneCommand = "0" + ";" + "0024" + ";" + "2" + ";" + strHexValue.Substring(2, 2) + strHexValue.Substring(0, 2) + ";" + "1" + ";";
                intCommandLength = strControllerTimezoneCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                strEdgeCommand = "0007" + ";" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "Extended Door open time");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "Extended Door open time", _batchItemValue);
                }


                //Generate  the command for DOTL Time
                strHexValue = (Convert.ToInt32((Convert.ToDouble(strControllerDottlTime) / 0.025))).ToString("X4");
                // The same conversion and layout are used with "01A2".
                strControllerTimezoneCommand = "0" + ";" + "01A2" + ";" + "2" + ";" + strHexValue.Substring(2, 2) + strHexValue.Substring(0, 2) + ";" + "1" + ";";
                intCommandLength = strControllerTimezoneCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                strEdgeCommand = "0007" + ";" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "DOTL Time");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "DOTL Time", _batchItemValue);
                }


                //Generate the command for Rex Open Time
                strHexValue = (Convert.ToInt32((Convert.ToDouble(strControllerRexOpenTime) / 0.025))).ToString("X4");
                // The same conversion and layout are used with "01AC".
                strControllerTimezoneCommand = "0" + ";" + "01AC" + ";" + "2" + ";" + strHexValue.Substring(2, 2) + strHexValue.Substring(0, 2) + ";" + "1" + ";";
                intCommandLength = strControllerTimezoneCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                strEdgeCommand = "0007" + ";" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "REX open time");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "REX open time", _batchItemValue);
                }

                //Generate command for Rex UD setting
                if (strControllerRexUdOption == "Trigger Relay and Mask Alarm")
                {
                    // Only this exact option text selects 1, which becomes "0001" and then "0100";
                    // any other value, including an empty one, gives "0000".
                    strHexValue = (Convert.ToInt32("1")).ToString("X4");
                }
                else
                {
                    strHexValue = (Convert.ToInt32("0")).ToString("X4");
                }
                strControllerTimezoneCommand = "0" + ";" + "7E00" + ";" + "2" + ";" + strHexValue.Substring(2, 2) + strHexValue.Substring(0, 2) + ";" + "1" + ";";
                intCommandLength = strControllerTimezoneCommand.Length + 10;
                strDataLengthToAppend = String.Format("{0:0000}", intCommandLength);
                strEdgeCommand = "0007" + ";" + strDataLengthToAppend + ";" + strControllerTimezoneCommand;

                if (_downloadToAllControllers)
                {
                    GenerateCommandsForEachController(strEdgeCommand, "REX REXUD1 option");
                }
                else
                {
                    AddCommandToQueue(strEdgeCommand, "REX REXUD1 option", _batchItemValue);
                }

                // Both SSH commands are fixed strings queued exactly as written; the column value
                // chooses which one is used.
                if (boolEnableSsh)
                {
                    if (_downloadToAllControllers)
                    {
                        GenerateCommandsForEachController("0012;0013;20", "Enable SSH");
                    }
                    else
                    {
                        AddCommandToQueue("0012;0013;20", "Enable SSH", _batchItemValue);
                    }
                }
                else
                {
                    if (_downloadToAllControllers)
                    {
                        GenerateCommandsForEachController("0013;0013;20", "Disable SSH");
                    }
                    else
                    {
                        AddCommandToQueue("0013;0013;20", "Disable SSH", _batchItemValue);
                    }
                }

                //Update the controller properties used by the program
                if (_objMiriVel.ControllerPropertiesList.ContainsKey(strControllerId))
                {
                    // TimeZoneInfo has to be stored before GenerateCommandForSetTime runs below,
                    // because that method reads it from these properties.
                    _objMiriVel.ControllerPropertiesList[strControllerId].TimeZoneInfo = timeZoneInfo;
                    _objMiriVel.ControllerPropertiesList[strControllerId].Timezone = strTimezone;
                    _objMiriVel.ControllerPropertiesList[strControllerId].ControllerName = strControllerName;
                    _objMiriVel.ControllerPropertiesList[strControllerId].ShowInvalidCardData = boolShowInvalidCardData;
                    _objMiriVel.ControllerPropertiesList[strControllerId].TolerateHereIAmCount = intTolerateHereIAmCount;
                    _objMiriVel.ControllerPropertiesList[strControllerId].ContactControllerInterval = intContactControllerInterval;
                    _objMiriVel.ControllerPropertiesList[strControllerId].ContactControllerLimit = intControllerContactLimit;
                    _objMiriVel.ControllerPropertiesList[strControllerId].TimeSyncScheduleHour = intTimeScheduleUpdateHour;
                    _objMiriVel.WriteLogFile(strControllerId, "Updated controller properties used by the program",
                        MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);

                    //Check if Controller is Online in Sync
                    if (_objMiriVel.ConnectedControllers.Contains(strControllerId))
                    {
                        Socket socketSender =
                            _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket;

                        // For an active controller that is connected, the set-time command goes
                        // straight to its current socket instead of into the queue.
                        if (boolState)
                        {
                            string strSetTimeCommand = GenerateCommandForSetTime(strControllerId);

                            //Send the set time command
                            SendEncodedCommandToController(socketSender, strSetTimeCommand, strControllerId);
                        }
                        else
                        {
                            // An inactive but connected controller is reported with code 112 and
                            // the current server time, then removed from ConnectedControllers.
                            _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                            _objMiriVel.NotifySdServer(DateTime.Now.ToString(), 112, _lstEventParameters);

                            _objMiriVel.ConnectedControllers.Remove(strControllerId);

                            // The socket is closed and set to null so later code does not reuse
                            // it.
                            if (_objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket != null)
                            {
                                _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket.Close();
                                _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                            }

                            _objMiriVel.WriteLogFile(strControllerId, "socket connection closed by EdgeService",
                                MiriVel.DebugLevel.Info, _objMiriVel.ConfiguredLoggingLevel);
                        }
                    }
                }

                //Check if Controller is not Online for Connecting
                if (!(_objMiriVel.ConnectedControllers.Contains(strControllerId)))
                {
                    //Connect to the Controller if it is Online
                    if (boolState && !(_objMiriVel.ControllerPropertiesList.ContainsKey(strControllerId)))
                    {
                        // A connection is opened only for an active controller that is neither
                        // connected nor already in ControllerPropertiesList; a controller just
                        // disconnected above is still in the list, so it is not reconnected here.
                        _objMiriVel.ConnectToController(strControllerId, strControllerIp);
                    }
                }

            }
            catch (Exception exception)
            {
                // Failures are logged and reported as code 121; commands queued before the failure
                // stay in the queue.
                _objMiriVel.WriteLogFile(strControllerId,
                    string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateCommandsForSetControllerProperties", "RalveRia", exception),
                    MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { strControllerId, "", "", "", "Generating Commands For ControllerProperties", "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandController + _ControllerAddress + ")\\" };
                _objMiriVel.NotifySdServer(null, 121, _lstEventParameters);
            }
        }

        /// <summary>
        /// This method is used to Simulate the same behaviour like FilestreamOperations
        /// </summary>
        /// <param name="strFileName">Name of the file that needs to be initialised with 0 bytes</param>
        private static void CreateEmptyFile(string strFileName)
        {
            //The file is created with zero byte contents and then FileStream object is properly disposed off 
            //and file close is called by default when file object is destroyed in the method
            System.IO.File.Create(strFileName).Dispose();
        }

        /// <summary>
        /// This method is used to generate encryption key based on the encrypted string responseCode and the seed generated
        /// </summary>
        /// <param name="strEdgeEncryptedCommand">string responseCode sent from the Edge controller</param>
        /// <param name="strSharedSeed">Seed that has been generated from the Shared seeds file</param>
        /// <returns>Returns the generated key, or null if it could not be generated</returns>
        private byte[] GenerateEncryptionKey(string strEdgeEncryptedCommand, string strSharedSeed)
        {
            // Returns a 32-byte key from the native generator, or null after logging and sending
            // code 121 when anything throws.
            try
            {
                object locker = new object();
                lock (locker)
                {
                    // The response code is turned into one byte per character, so its length sets
                    // the size of the byte array.
                    var byteEncryptedCommand = new Byte[strEdgeEncryptedCommand.Length];
                    string strInput = strEdgeEncryptedCommand + '\0';
                    for (int i = 0; i < byteEncryptedCommand.Length; i++)
                    {
                        // Convert.ToByte(char) throws OverflowException for characters above 255,
                        // which sends the call to the catch and a null return.
                        byteEncryptedCommand[i] = (Convert.ToByte(strInput[i]));
                    }

                    var byteInputSeed = new Byte[strSharedSeed.Length];
                    for (ushort i = 0; i < strSharedSeed.Length; i++)
                        byteInputSeed[i] = Convert.ToByte(strSharedSeed[i]);
                    // The native call fills this fixed 32-byte buffer, and the size is passed as
                    // 32u so the two match.
                    var output = new Byte[32];

                    unsafe
                    {
                        // fixed pins the array so the garbage collector cannot move it while the
                        // native code writes through the pointer.
                        fixed (Byte* outputBuf = output)
                        {
                            var outputPtr = (IntPtr)outputBuf;
                            // The generator gets the response bytes, the seed bytes and the pinned
                            // output pointer.
                            NativeMethods.vertx_generate_key(byteEncryptedCommand, byteInputSeed, outputPtr,
                                32u);
                        }
                    }
                    return output;
                }
            }
            catch (Exception exception)
            {
                _objMiriVel.WriteLogFile("",
        string.Format("UnhandledException - Method {0} failed in class {1} with error: {2}", "GenerateEncryptionKey", "RalveRia", exception),
        MiriVel.DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                _lstEventParameters = new List<string> { "", "", "", "", "Generating encryption key", "\\\\" + _objMiriVel.LogFolderName + "\\" };
                _objMiriVel.NotifySdServer(null, 121, _lstEventParameters);
            }

            // This return is reached only after the catch, so callers must check for null before
            // using the key.
            return null;
        }



        #endregion


    }
}
