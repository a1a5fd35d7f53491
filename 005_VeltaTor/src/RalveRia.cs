using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace VeltaTor
{
    public partial class RalveRia
    {
        private readonly TelmeRa _objDataAccessLayer; //Object of TelmeRa class - used to perform data layer operations
        private readonly MiriVel _objMiriVel; //Object of MiriVel class - used to get the common functions, parameters from WelberiaEdgeService
        private byte[] _byteEncryptionKey;
        public string _ControllerAddress = String.Empty;
        private int _intCommandsGenerated; //to store how many signals are sent to the edge controller
        private List<System.Array> _lstDbParameters;
        private List<string> _lstEventParameters;
        private bool _downloadToAllControllers; //If true, then file download occurs to all the Controller otherwise to a single controller.        
        private string _batchItemValue = null;
        private bool _NoDownloadRequired;

        /*In the construction of TorvodorEdgeCommandManager, 
         * common parameters from TorvodorEdgeService is passed to Command class members */
        public RalveRia(MiriVel objInitializedMiriVel)
        {
            _objMiriVel = objInitializedMiriVel;
            _objDataAccessLayer = _objMiriVel.DataAccessLayer;                                   
        }

        /*-----------------------------------------------------------------------------
        Procedure/Function  : ProcessMessageFromController
        Description         : To do a basic analysis on datas from containers and make them available
                           for the required functions, classes.
        Parameters          : Controller Id, Bytes Receied, Bytes available in controller, Current socket
        ------------------------------------------------------------------------------------------*/
        public void ProcessMessageFromController(string strControllerId, int intBytesReceived, byte[] byteDataReceived, Socket socketCurrent)
        {
            try
            {
                _objMiriVel.ControllerPropertiesList[strControllerId].LastMessageReceivedTime = DateTime.Now;

                _ControllerAddress = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerAddress.Split('.')[2];
 
                string strTempDataReceived;
                strTempDataReceived = Encoding.ASCII.GetString(byteDataReceived, 0, intBytesReceived);

                if (_objMiriVel.PerformEncryption == true)
                { 
                    //Checks whether the received data string contains "1042"/"1080"/"1065" at the beginning
                    if (strTempDataReceived.StartsWith("1042") || strTempDataReceived.StartsWith("1080") || strTempDataReceived.StartsWith("1065"))
                    {                        
                        //Log encryption setting (mismatch with the controller) information to the log file (common log and controller specific log) 
                        _objMiriVel.WriteLogFile(strControllerId, "Encryption setting is different between controller(" + strControllerId + ") and Application", MiriVel.DebugLevel.Exceptions, _objMiriVel.ConfiguredLoggingLevel);  
                        _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                        _objMiriVel.NotifySdServer(null, 140, _lstEventParameters);
                        socketCurrent.Close();                       
                        return;
                    }                   

                    //Creating a separate variable to handle index error while converting Byte to char
                    //_byteDataReceived have extra space. Which will crate overhead(when used directly)
                    char[] charData = new char[intBytesReceived + 1];
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    decoder.GetChars(byteDataReceived, 0, intBytesReceived, charData, 0);
                    strTempDataReceived = new string(charData);
                    if (strTempDataReceived == "\0")
                    {
                        socketCurrent.Close();
                        return;
                    }
                    int storeCount = 0;
                    if (strTempDataReceived.StartsWith("1043") && strTempDataReceived.Length > 40)
                    {
                        string strSplitData = strTempDataReceived.Substring(0, 39);
                        CategorizeMessageFromController(strControllerId, strSplitData, socketCurrent, intBytesReceived, byteDataReceived);
                        storeCount = 39;
                        string strTemp = strTempDataReceived.Substring(39, (strTempDataReceived.Length)-39);
                        strTempDataReceived = strTemp;
                    }                    
                    if (!(strTempDataReceived.StartsWith("1043")))
                    {
                     
                        int n;
                        if (!(int.TryParse(strTempDataReceived.Substring(0, 4), out n)))
                        {
                            socketCurrent.Close();
                            return;
                        }
                        int intEncryptedMessageLength = int.Parse(strTempDataReceived.Substring(0, 4));

                        byte[] localByteBuffer = new byte[(strTempDataReceived.Length) - (5)];
                        int i = 0;
                        int raise = (5+storeCount);
                        foreach (byte b in byteDataReceived)
                        {
                            if (raise == 0)
                            {
                                localByteBuffer[i] = b;
                                i++;
                                if (i < (strTempDataReceived.Length) - (5))
                                {
                                    continue;
                                }
                                break;
                            }
                            raise--;
                        }
                        _byteEncryptionKey = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerEncryptionKey;
                        strTempDataReceived = GetDecryptedString(localByteBuffer, _byteEncryptionKey, intEncryptedMessageLength);

                        _objMiriVel.WriteLogFile(strControllerId, "Decoded and Decrypted the received message", MiriVel.DebugLevel.FunctionParameters, _objMiriVel.ConfiguredLoggingLevel);
                    }
                }
                else
                {
                    //Checks whether the received data string contains "1043"/"0117" at the beginning
                    if (strTempDataReceived.StartsWith("1043")|| strTempDataReceived.StartsWith("0117"))
                    {
                        _objMiriVel.WriteLogFile(strControllerId, "Encryption setting is different between controller(" + strControllerId + ") and Application", MiriVel.DebugLevel.Exceptions, _objMiriVel.ConfiguredLoggingLevel);
                        _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                        _objMiriVel.NotifySdServer(null, 140, _lstEventParameters);
                        return;
                    }
                }

                if (string.IsNullOrEmpty(strTempDataReceived))
                {
                    return; 
                }
                
                // Call the function to categorize the message and proceed accordingly
                CategorizeMessageFromController(strControllerId, strTempDataReceived, socketCurrent, intBytesReceived, byteDataReceived);
            
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile(strControllerId, string.Format("Controller(" + strControllerId + ") encountered Unhandled exception - Method {0} failed in class {1} with error: {2}","ProcessCommand", "RalveRia",ex), MiriVel.DebugLevel.SystemErrorLog, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { strControllerId, "", "", "", "ProcessCommandFromController", @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandController+_ControllerAddress+@")\"};
                _objMiriVel.NotifySdServer(null, 128, _lstEventParameters);
            }
        }



        /*-----------------------------------------------------------------------------
        Procedure/Function  : ProcessMomentaryCommand
        Description         : To process commands received from Velocity SDServer
        Parameters          : Controller Id , received command name
        ------------------------------------------------------------------------------------------*/
        public void ProcessMomentaryCommand(string strControllerId, string strMomentaryCommandName)
        {
            try
            {
                if (_objMiriVel.ConnectedControllers.Contains(strControllerId)) 
                {
                    Socket socketCurrent=_objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket;
                        if (socketCurrent != null)
                        {
                            if (socketCurrent.Connected)
                            {
                                _objMiriVel.WriteLogFile("0", "Constructing Momentary commands", MiriVel.DebugLevel.FunctionParameters, _objMiriVel.ConfiguredLoggingLevel);
                                
                                /*Strings under ";; " indicate that another paramter is passed through the console. 
                                 * These are called as Extended Edge Commands ( i.e these commands have more than 5 commands 
                                 * in Executebatch()). All the values are toggled internally depending on the value passed.*/
                                string strBatchItemValue;
                                switch (strMomentaryCommandName)
                                {
                                    case "9001":
                                        strBatchItemValue = "0094" + ";" + "0016" + ";" + (short)0 + ";" + 7 + ";" + 2 + ";";//Grant Access to Card Honor side
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Grant-Access";
                                        break;
                                    case "9002"://Unlock //Grant Access to host
                                        strBatchItemValue = "0094" + ";" + "0016" + ";" + (short)0 + ";" + 0 + ";" + 1 + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Unlock-Door";

                                        strBatchItemValue = "0094" + ";" + "0016" + ";" + (short)0 + ";" + 2 + ";" + 1 + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        break;
                                    case "9003"://Lock
                                        strBatchItemValue = "0094" + ";" + "0016" + ";" + (short)0 + ";" + 0 + ";" + "0" + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Lock-Door";

                                        strBatchItemValue = "0094" + ";" + "0016" + ";" + (short)0 + ";" + 3 + ";" + 1 + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);

                                        break;
                                    case "9004":
                                        strBatchItemValue = "0094" + ";" + "0017" + ";" + (short)0 + ";" + 20 + ";" + 1 + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Beep-On";
                                        break;
                                    case "9005":
                                        strBatchItemValue = "0094" + ";" + "0017" + ";" + (short)0 + ";" + 20 + ";" + 0 + ";";
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Beep-Off";
                                        break;
                                    case "9007":
                                        strBatchItemValue = GenerateCommandForSetTime(strControllerId);
                                        SendEncodedCommandToController(socketCurrent, strBatchItemValue, strControllerId);
                                        break;
                                    case "9010":
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 10 + ";" + 0 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence DOTL Alarm";
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 10 + ";" + 1 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence DOTL Alarm";
                                        break;
                                    case "9011":
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 11 + ";" + 0 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence Door Forced Alarm";
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 11 + ";" + 1 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence Door Forced Alarm";
                                        break;
                                    case "9012":
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0016" + ";" + 0 + ";" + 4 + ";" + 0 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 14 + ";" + 0 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence Hardware Alarm";
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 14 + ";" + 1 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence Hardware Alarm";
                                        break;
                                    case "9018":
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 10 + ";" + 0 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "";
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 10 + ";" + 1 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 11 + ";" + 0 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 11 + ";" + 1 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 14 + ";" + 0 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0016" + ";" + 0 + ";" + 4 + ";" + 0 + ";", strControllerId);
                                        SendEncodedCommandToController(socketCurrent, "0094" + ";" + "0017" + ";" + 0 + ";" + 14 + ";" + 1 + ";", strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "Silence All Alarms";
                                        break;
                                    case "9013":
                                        SendEncodedCommandToController(socketCurrent, "0096" + ";" + "0013" + ";" + 32 + ";", strControllerId);
                                        _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };

                                        _objMiriVel.NotifySdServer(DateTime.Now.ToString(), 112, _lstEventParameters);
                                        _objMiriVel.ConnectedControllers.Remove(strControllerId);
                                        _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket.Close();
                                        _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                                        _objMiriVel.WriteLogFile(strControllerId, "socket connection closed by EdgeService", MiriVel.DebugLevel.FunctionParameters, _objMiriVel.ConfiguredLoggingLevel);
                                        break;
                                    case "9009":
                                        _ControllerAddress = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerAddress;
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameReaders, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameSchedules, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameAccessGroups, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameDoorGroups, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameHolidays, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameIdentDb, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameAccessDb, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameFormats, strControllerId);
                                        GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameCardSets, strControllerId);                     
                                        
                                        break;
                                    default:
                                        var lstControllerFunctionParameters = new List<string>();
                                        lstControllerFunctionParameters.Add("");
                                        lstControllerFunctionParameters.Add("");
                                        lstControllerFunctionParameters.Add("");
                                        lstControllerFunctionParameters.Add(strMomentaryCommandName);
                                        lstControllerFunctionParameters.Add("");
                                        lstControllerFunctionParameters.Add("");
                                        _objMiriVel.NotifySdServer(null, 154, lstControllerFunctionParameters);
                                        _objMiriVel.WriteLogFile("0", "Unknown Momentary command (" + strMomentaryCommandName + ") triggered from Velocity", MiriVel.DebugLevel.Exceptions, _objMiriVel.ConfiguredLoggingLevel);                                                                                                                                                  
                                        break;
                                }
                            }
                            else
                            {
                                _objMiriVel.WriteLogFile("0", "-Controller(" + strControllerId + ") is disconnected. Socket is disconnected.", MiriVel.DebugLevel.Exceptions, _objMiriVel.ConfiguredLoggingLevel);
                                _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                _objMiriVel.NotifySdServer(DateTime.Now.ToString(), 112, _lstEventParameters);
                            }
                        }
                }
                else
                {
                    _objMiriVel.WriteLogFile("0", "-Controller(" + strControllerId + ") is disconnected. Socket connection is not established", MiriVel.DebugLevel.Exceptions, _objMiriVel.ConfiguredLoggingLevel);
                    _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                    _objMiriVel.NotifySdServer(null, 129, _lstEventParameters);
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("0", string.Format("Unhandled exception - Processing of last momentary command from SDServer failed with error: {0}", ex), MiriVel.DebugLevel.SystemErrorLog, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string> { "", "", "", "", strMomentaryCommandName, @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandSDService + @"\"};
                _objMiriVel.NotifySdServer(null, 124, _lstEventParameters);
            }
        }

    }
}
