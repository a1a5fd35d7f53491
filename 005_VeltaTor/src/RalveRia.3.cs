/*
 * Parses one text message from a controller, trims it to the length its header declares, and
 * dispatches on its four-character code. Depending on the code, it does some of the following:
 * replies on the same socket with fixed commands, updates the controller's entry in
 * _objMiriVel.ControllerPropertiesList, fetches or saves files, queries the database through
 * _objDataAccessLayer, or reports an event through NotifySdServer. A 1043 message derives a key
 * from the shared seed and requests the certification file. A 1079 message checks a certificate
 * file on disk against the received MAC, then registers the socket, requests the here-I-am file
 * and sends a set-time command. An exception inside the dispatch is logged and reported instead of
 * being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Tasks;
using static VeltaTor.MiriVel;
using GpgApi;


namespace VeltaTor
{
    public partial class RalveRia
    {
        /// <summary>
        /// Takes the controller's id, the message as text, the socket it arrived on, and the raw
        /// buffer with its received byte count. The raw bytes are only passed on to
        /// SaveFilesFromController. A message starts with a four-character code, a separator and a
        /// four-digit total length, as in "1030;0010;". Every reply goes through
        /// SendEncodedCommandToController on socketCurrent, so it returns on the connection the
        /// message came from.
        /// </summary>
        private void CategorizeMessageFromController(string strControllerId, string strReceivedData, Socket socketCurrent, int intBytesReceived, byte[] byteDataReceived)
        {
            // Receives the declared length parsed by TryParse; it is read only by the guard below.
            int result;

            // Accepts the message only when all three hold: it has at least the nine characters
            // holding the code and the length field, the four characters at index 5 parse as an
            // integer, and that length is no more than what was received. For "1030;0010;" the
            // field is "0010", giving 10, which fits a 10-character string. A message that fails
            // any test goes to the else branch at the end, which only logs it.
            if (strReceivedData.Length >= 9 && int.TryParse(strReceivedData.Substring(5, 4), out result) && result <= strReceivedData.Length)
            {
                // Parses the same four characters again and yields the same number that TryParse
                // stored in result.
                int actualStringLength = Convert.ToInt32(strReceivedData.Substring(5, 4));
                // Drops everything past the declared length, so no case below sees trailing
                // characters from the buffer. With a declared length of 10 and 25 characters
                // received, only the first 10 are kept.
                strReceivedData = strReceivedData.Substring(0, actualStringLength);

                // Logged after trimming, so the log shows the message exactly as the cases below
                // parse it.
                _objMiriVel.WriteLogFile(strControllerId, "Received message: " + strReceivedData, DebugLevel.Information,
                    _objMiriVel.ConfiguredLoggingLevel);

                // A malformed field, such as a missing position in a split or a non-numeric value,
                // throws inside this block and is handled by the catch at the end. Replies already
                // sent for this message before the throw stay sent.
                try
                {
                    // The first four characters choose the handler. They are compared as strings,
                    // so "1030" and "01030" are different codes.
                    string strActionResponseCode = strReceivedData.Substring(0, 4);

                    switch (strActionResponseCode)
                    {
                        case "1018":
                            // A six-entry list holding the controller id and five blanks is the
                            // shape used for controller-level events throughout this method.
                            _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                            // Sends the current local time formatted by the current culture.
                            // Several notifications below pass null in this position instead.
                            _objMiriVel.NotifySdServer(DateTime.Now.ToString(), (int)ResultCode.MomentaryCommandExecuted, _lstEventParameters);
                            break;

                        case "1030":
                            // Reports success with error code "0", the same call the generic
                            // success codes make when their result pattern is present.
                            ValidateAcknowledgementFromController(strControllerId, true, "0");
                            break;

                        case "1033": //FTP transfer complete

                            // The reply is sent before the files are saved, so the controller has
                            // its answer even if saving throws and the catch reports the failure.
                            SendEncodedCommandToController(socketCurrent, "0034;0010;", strControllerId);
                            // Receives the raw buffer and byte count as well as the trimmed text.
                            SaveFilesFromController(byteDataReceived, strReceivedData, intBytesReceived, strControllerId);

                            break;

                        case "1034": //current file name sent

                            // The meaning of a 1034 message depends on the file name recorded in
                            // ControllerCurrentFileName. If that name matches neither the
                            // here-I-am file nor the certification file, nothing is done.
                            if (_objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentFileName == _objMiriVel.FileNameHereIAm)
                            {
                                // Reads the third newline-separated line of the message as the
                                // here-I-am interval. A message with fewer than three lines makes
                                // GetValue throw, and a non-numeric line makes Convert throw. The
                                // catch handles both.
                                _objMiriVel.ControllerPropertiesList[strControllerId].HereIAmInterval = Convert.ToInt32(strReceivedData.Split('\n').GetValue(2));

                                // UpdateControllerProperties runs on a thread-pool task. This
                                // method returns without waiting for it, and an exception thrown
                                // inside the task never reaches the catch here.
                                Task.Factory.StartNew(() =>
                                {
                                    _objMiriVel.UpdateControllerProperties(strControllerId);
                                });
                            }
                            else if (_objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentFileName
                                == _objMiriVel.FileNameCertificationFile)
                            {
                                SaveFilesFromController(byteDataReceived, strReceivedData, intBytesReceived, strControllerId);
                                // In this branch the file is saved before the reply is sent, the
                                // reverse of the order used for 1033.
                                SendEncodedCommandToController(socketCurrent, "0079;0010;", strControllerId);
                            }
                            break;

                        case "1042":
                            SendEncodedCommandToController(socketCurrent, "0070;0010;", strControllerId);
                            SendEncodedCommandToController(socketCurrent, "0079;0010;", strControllerId);
                            break;

                        case "1043": //MAC address sent - SharedSeed verification

                            // Builds the controller's key from the received message and the
                            // configured SharedSeed. An empty array means no key could be made.
                            byte[] arrEncryptionKey = GenerateEncryptionKey(strReceivedData, _objMiriVel.SharedSeed);

                            if (arrEncryptionKey.Length > 0)
                            {
                                // The key is stored only when generation succeeded, and it is
                                // stored before the reply below is sent.
                                _objMiriVel.ControllerPropertiesList[strControllerId].ControllerEncryptionKey = arrEncryptionKey;
                                SendEncodedCommandToController(socketCurrent, "0070;0010;", strControllerId);

                                // A controller not marked temporarily offline continues the
                                // exchange by being asked for its certification file. A controller
                                // that is marked only has its connection swapped for this one.
                                if (_objMiriVel.ControllerPropertiesList[strControllerId].IsTemporaryOffline == false)
                                {
                                    GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath, _objMiriVel.FileNameCertificationFile, strControllerId);
                                }
                                else
                                {
                                    // Closes the socket previously recorded for the controller
                                    // before recording the new one, so only one socket is kept per
                                    // controller. A null entry is simply replaced.
                                    if (_objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket != null)
                                    {
                                        _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket.Close();
                                    }
                                    _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = socketCurrent;
                                    // Once the flag is cleared, a later 1043 from this controller
                                    // takes the certification-file branch again.
                                    _objMiriVel.ControllerPropertiesList[strControllerId].IsTemporaryOffline = false;
                                }
                            }
                            else
                            {
                                // When key generation fails, no reply is sent and nothing else
                                // happens for this message beyond the error log.
                                _objMiriVel.WriteLogFile(strControllerId, "Unable to generate EncryptionKey", DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                            }

                            break;

                        case "1060":// multiple batch added successfully
                        case "1061":// single batch information send success
                            // Both batch codes get the same fixed reply and nothing else.
                            SendEncodedCommandToController(socketCurrent, "0067;0010;", strControllerId);
                            break;

                        case "1062": // current messages sent from controller(old messages)
                            // Success is recognised by the fixed ";0012;0;" pattern anywhere in
                            // the message. When the pattern is present, this code does nothing
                            // more.
                            if (!strReceivedData.Contains(";0012;0;"))
                            {
                                _objMiriVel.WriteLogFile(strControllerId,
                                    "Fetching current messages from controller(" + strControllerId + ") has failed", DebugLevel.Error,
                                    _objMiriVel.ConfiguredLoggingLevel);
                                _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                // No time stamp is passed for this failure notification.
                                _objMiriVel.NotifySdServer(null, (int)ResultCode.UnableToGetCurrentSavedMessagesFromController,
                                    _lstEventParameters);
                            }

                            break;

                        case "1065"://multiple messages sent from controller
                            // The reply is sent before any record is parsed. The controller
                            // receives it even if a later record throws, which abandons the
                            // remaining records through the catch.
                            SendEncodedCommandToController(socketCurrent, "0067;0010;", strControllerId);
                            // Removes the ten-character header (four code characters, a separator,
                            // four length characters and a separator), leaving records separated
                            // by '^'.
                            strReceivedData = strReceivedData.Remove(0, 10);
                            // Empty pieces, such as the one after a trailing '^', are skipped by
                            // the check below.
                            string[] arrTemp1 = strReceivedData.Split('^');
                            for (int i = 0; i < arrTemp1.Length; i++)
                            {
                                string strTemp = arrTemp1[i];

                                if (!string.IsNullOrEmpty(strTemp))
                                {
                                    // Fields are read by position: 2 feeds the event number, 4 is
                                    // the transaction type, 5 the subtype and 7 the date and time.
                                    // Fields 9 to 12 are read only by some of the cases below. A
                                    // record too short for any of these throws on the first
                                    // missing index.
                                    string[] arrTemp = strTemp.Split(';');
                                    string strCommandId = arrTemp[2];
                                    string strTransactionType = arrTemp[4];
                                    string strCardOrKeypadOrToggle = arrTemp[5];
                                    string strDateTime = arrTemp[7];
                                    // Builds the event number by joining three fields as text and
                                    // parsing the result, so "5", "2" and "20" become 5220. A
                                    // non-digit field throws FormatException, and a joined value
                                    // above Int32.MaxValue throws OverflowException. Either one
                                    // ends the loop through the catch.
                                    int iCommandNo = Convert.ToInt32(strCommandId + strTransactionType + strCardOrKeypadOrToggle);


                                    // Each record starts from a new list holding the controller id
                                    // and one blank. The cases below either append the remaining
                                    // entries or set the list to null to suppress the event.
                                    _lstEventParameters = new List<string> { strControllerId, "" };

                                    string strKeyPad = string.Empty;
                                    // Only transaction types 1 and 2 build a keypad string, and
                                    // only when the record has a field at index 12. Otherwise it
                                    // stays empty.
                                    if (strTransactionType == "1" || strTransactionType == "2")
                                    {
                                        if (arrTemp.Length > 12)
                                        {
                                            // Rounds the width in field 12 up to a multiple of 8,
                                            // then keeps one character of field 11 for every four
                                            // units. Width 26 has remainder 2 and becomes 26 + 8 -
                                            // 2 = 32, which keeps 8 characters. Width 32 is
                                            // already a multiple and also keeps 8.
                                            int width = Convert.ToInt32(arrTemp[12]);
                                            string strBits = arrTemp[11];
                                            int tmpWidth = width % 8;
                                            if (tmpWidth != 0)
                                            {
                                                width = width + 8 - tmpWidth;
                                            }
                                            int noOfCharacters = width / 4;
                                            // If field 11 is no longer than the computed count, it
                                            // is used whole. A width of 0 gives a count of 0, and
                                            // so an empty keypad string.
                                            if (noOfCharacters < strBits.Length)
                                            {
                                                strKeyPad = strBits.Substring(0, noOfCharacters);
                                            }
                                            else
                                            {
                                                strKeyPad = strBits;
                                            }
                                        }

                                    }
                                    // Each pairing of transaction type and subtype decides which
                                    // fields go into which slots of the list. A pair not handled
                                    // here leaves only the two starting entries. Such an event is
                                    // still reported below, because the list is not empty.
                                    switch (strTransactionType)
                                    {
                                        case "1":

                                            // Type 1 cases append nine entries, giving eleven in
                                            // all. Apart from subtype 55, field 9 goes first and
                                            // field 10 goes in the sixth appended slot.
                                            switch (strCardOrKeypadOrToggle)
                                            {
                                                case "22":
                                                    {
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        // Subtype 22 is the only type 1 case that carries
                                                        // the trimmed keypad string.
                                                        _lstEventParameters.Add(strKeyPad);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }

                                                case "26":
                                                    {
                                                        // Subtype 26 carries only fields 9 and 10.
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }

                                                case "27":
                                                    {
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        _lstEventParameters.Add("");
                                                        // Subtype 27 adds field 11 in the third appended
                                                        // slot and leaves the second blank.
                                                        _lstEventParameters.Add(arrTemp[11]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }
                                                case "28":
                                                    {
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        // Subtype 28 places field 12 as it stands, not the
                                                        // trimmed keypad string, followed by field 11.
                                                        _lstEventParameters.Add(arrTemp[12]);
                                                        _lstEventParameters.Add(arrTemp[11]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }

                                                case "55":
                                                    {
                                                        // Subtype 55 appends eight blanks and puts field 9
                                                        // last, keeping the total at eleven.
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        // When field 9 is "1", the event number gets a
                                                        // leading 1, so 5155 becomes 15155.
                                                        if (arrTemp[9] == "1")
                                                        {
                                                            iCommandNo = Convert.ToInt32("1" + iCommandNo);
                                                        }


                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        break;
                                                    }
                                            }
                                            break;

                                        case "2":
                                            // Type 2 cases append eight entries, giving ten in
                                            // all. Field 9 goes first and field 10 goes in the
                                            // sixth appended slot.
                                            switch (strCardOrKeypadOrToggle)
                                            {
                                                case "20": //valid card code
                                                case "21": //invalid Maser credential card code
                                                case "23":// invalid part of access group
                                                case "24":// Valid Card Neg
                                                case "27":
                                                case "30":
                                                case "31":
                                                case "32":
                                                case "33":
                                                case "34":
                                                case "35":
                                                case "36":
                                                    {
                                                        //get hostid of the card
                                                        if (strCardOrKeypadOrToggle == "36")
                                                        {
                                                            #region From Maser Credential File

                                                            // For subtype 36, field 11 is passed as @iUniqueId,
                                                            // with each parameter given as a name, type and
                                                            // value triple. If the first row returned has
                                                            // fDeactivated set to true, the event number gets a
                                                            // leading 1. When no row comes back, the number is
                                                            // left unchanged. A DBNull flag makes
                                                            // Convert.ToBoolean throw, and the catch handles it.
                                                            _lstDbParameters = new List<Array> { new[] { "@iUniqueId", "Int", arrTemp[11] } };
                                                            using (DataTable dt = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetCredentialDisabledStatus", _lstDbParameters))
                                                            {
                                                                if (dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["fDeactivated"]))
                                                                {
                                                                    iCommandNo = Convert.ToInt32("1" + iCommandNo);
                                                                }
                                                            }

                                                            #endregion
                                                        }
                                                        // Subtypes 20 and 21 look up a host id for field 11.
                                                        // Any result other than "-1" or "-2" adds a leading
                                                        // 1 to the event number.
                                                        if (strCardOrKeypadOrToggle == "20" || strCardOrKeypadOrToggle == "21")
                                                        {

                                                            string strHostId = _objMiriVel.GetHostId(arrTemp[11]);
                                                            if (strHostId != "-1" && strHostId != "-2")
                                                            {
                                                                iCommandNo = Convert.ToInt32("1" + iCommandNo);
                                                            }

                                                            // The last-access record is updated for both
                                                            // subtypes, whatever the host id lookup returned,
                                                            // using the record's own date and time field.
                                                            _objMiriVel.UpdateLastAccessDetails(arrTemp[11], strControllerId, strDateTime);
                                                        }


                                                        // Subtype 27 fills the second slot with a match code
                                                        // read from the database for field 11, or leaves it
                                                        // blank when no row comes back. Every other subtype
                                                        // in this group leaves that slot blank.
                                                        if (strCardOrKeypadOrToggle == "27")
                                                        {
                                                            string hostid = string.Empty;

                                                            #region From Maser Credential File

                                                            _lstDbParameters = new List<Array> { new[] { "@iUniqueId", "Int", arrTemp[11] } };
                                                            using (DataTable dt = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetDeletedMatchCode", _lstDbParameters))
                                                            {
                                                                if (dt.Rows.Count > 0)
                                                                {
                                                                    // A DBNull column becomes an empty string through
                                                                    // ToString, which gives the same result as no row.
                                                                    hostid = dt.Rows[0]["ECI_MatchCode"].ToString();
                                                                }
                                                            }

                                                            #endregion
                                                            _lstEventParameters.Add(arrTemp[9]);
                                                            _lstEventParameters.Add(hostid);
                                                            _lstEventParameters.Add(arrTemp[11]);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add(arrTemp[10]);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                        }
                                                        else
                                                        {
                                                            _lstEventParameters.Add(arrTemp[9]);
                                                            _lstEventParameters.Add("");
                                                            // Apart from subtype 27, each grouped subtype lays
                                                            // out its slots this way: field 9, a blank, field
                                                            // 11, two blanks, field 10, two blanks.
                                                            _lstEventParameters.Add(arrTemp[11]);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add(arrTemp[10]);
                                                            _lstEventParameters.Add("");
                                                            _lstEventParameters.Add("");
                                                        }
                                                        break;
                                                    }

                                                case "26":
                                                    {
                                                        // Subtype 26 leaves out field 11, unlike the grouped
                                                        // subtypes above.
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }
                                                case "29":
                                                    {

                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        // Subtype 29 is the only type 2 case that carries
                                                        // the trimmed keypad string.
                                                        _lstEventParameters.Add(strKeyPad);
                                                        _lstEventParameters.Add(arrTemp[11]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        break;
                                                    }
                                            }
                                            break;
                                        case "7":
                                            // Type 7 cases either append four entries, giving six
                                            // in all, or suppress the event.
                                            switch (strCardOrKeypadOrToggle)
                                            {
                                                case "20":

                                                    // Subtype 20 puts fields 9 and 10 in the first two
                                                    // appended slots.
                                                    _lstEventParameters.Add(arrTemp[9]);
                                                    _lstEventParameters.Add(arrTemp[10]);
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    break;

                                                case "21":
                                                    // Subtype 21 moves field 9 to the third appended
                                                    // slot and leaves the first two blank.
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add(arrTemp[9]);
                                                    _lstEventParameters.Add("");
                                                    break;

                                                case "22":
                                                case "23":

                                                    // A null list suppresses the event, because the
                                                    // check before notifying skips null lists.
                                                    _lstEventParameters = null;
                                                    break;

                                                case "24":
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    _lstEventParameters.Add("");
                                                    break;
                                            }
                                            break;
                                        case "3":
                                            // Type 3 handles only subtype 122, which suppresses
                                            // the event. Any other type 3 subtype is reported with
                                            // just the two starting entries.
                                            switch (strCardOrKeypadOrToggle)
                                            {
                                                case "122":
                                                    _lstEventParameters = null;

                                                    break;

                                            }
                                            break;
                                        case "4":
                                            switch (strCardOrKeypadOrToggle)
                                            {
                                                case "20": //REX within lock time
                                                    bool boolDisabled = false;
                                                    // Field 11 names the alarm and field 12 holds its
                                                    // new value. A non-numeric field 12 throws before
                                                    // any stored value changes.
                                                    int iAlarmValue = Convert.ToInt32(arrTemp[12]);
                                                    // Each listed alarm keeps its last value on the
                                                    // controller entry. A repeated value marks the event
                                                    // as a duplicate, while a changed value is stored
                                                    // and reported. With DoorForcedAlarm at 1, an
                                                    // incoming 1 is suppressed and an incoming 0 is
                                                    // stored and reported. An alarm code not in this
                                                    // list updates nothing and is always reported.
                                                    switch (arrTemp[11])
                                                    {
                                                        case "901":
                                                            #region door forced Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].DoorForcedAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].DoorForcedAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "903":
                                                            #region DOTL Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].DotlAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].DotlAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "910":
                                                            #region Tamper switch Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].TamperSwitchAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].TamperSwitchAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "911":
                                                            #region AC Failure Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].AcFailureAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].AcFailureAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "912":
                                                            #region Battery Failure Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].BatteryFailureAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].BatteryFailureAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "915":
                                                            #region Door Opened Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].DoorOpened == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].DoorOpened = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "916":
                                                            #region RQE Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].Rqe == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].Rqe = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "917":
                                                            #region Door Switch Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].DoorSwitchAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].DoorSwitchAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                        case "918":
                                                            #region Rqe Switch Alarm
                                                            if (_objMiriVel.ControllerPropertiesList[strControllerId].RqeSwitchAlarm == iAlarmValue)
                                                            {
                                                                boolDisabled = true;
                                                            }
                                                            else
                                                            {
                                                                _objMiriVel.ControllerPropertiesList[strControllerId].RqeSwitchAlarm = iAlarmValue;
                                                            }
                                                            #endregion

                                                            break;
                                                    }
                                                    if (!boolDisabled)
                                                    {
                                                        // A value of 1 uses the alarm code as the event
                                                        // number, and any other value prefixes it with 1.
                                                        // Alarm 901 with value 1 gives 901, and with value 0
                                                        // gives 1901. This replaces the number built from
                                                        // the record's fields.
                                                        iCommandNo = (iAlarmValue == 1) ? Convert.ToInt32(arrTemp[11]) : Convert.ToInt32("1" + arrTemp[11]);
                                                        _lstEventParameters.Add(arrTemp[9]);
                                                        // The alarm value goes in the second appended slot,
                                                        // after field 9. Eight entries are appended, giving
                                                        // ten in all.
                                                        _lstEventParameters.Add(Convert.ToString(iAlarmValue));
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add(arrTemp[10]);
                                                        _lstEventParameters.Add("");
                                                        _lstEventParameters.Add("");
                                                    }
                                                    else
                                                    {
                                                        // A repeated alarm value is neither logged nor
                                                        // reported.
                                                        _lstEventParameters = null;
                                                    }
                                                    break;

                                                case "21": //DOOR ALARM CLEARED
                                                    // Subtype 21 of type 4 is never reported.
                                                    _lstEventParameters = null;
                                                    break;

                                            }

                                            break;
                                    }


                                    // Subtype "1" suppresses the event for every transaction type,
                                    // overriding anything the cases above appended.
                                    if (strCardOrKeypadOrToggle == "1")
                                    {
                                        _lstEventParameters = null;
                                    }

                                    // Only a non-null, non-empty list is logged at warning level.
                                    // It is then reported with the record's own date and time
                                    // field and the computed event number.
                                    if (_lstEventParameters != null && _lstEventParameters.Count > 0)
                                    {
                                        _objMiriVel.WriteLogFile(strControllerId, "From ControllerID(" + strControllerId + ") - " + strTemp, DebugLevel.Warning,
                                            _objMiriVel.ConfiguredLoggingLevel);

                                        _objMiriVel.NotifySdServer(strDateTime, iCommandNo, _lstEventParameters);
                                    }

                                }
                            }

                            break;

                        case "1069":
                            // Gets a fixed reply and nothing else.
                            SendEncodedCommandToController(socketCurrent, "0069;0010;", strControllerId);
                            break;

                        case "1079":    //OEMID verification
                            // Fields are read by position: 2 is the MAC address, 4 the host name,
                            // 6 the model, 7 the firmware version and 8 the build date. A message
                            // with fewer than nine fields throws on the first missing index.
                            arrTemp1 = strReceivedData.Split(';');//string array for unencrypted values received
                            string strModelName = arrTemp1[6];
                            string strReceivedMacId = arrTemp1[2];
                            string strBuildDate = arrTemp1[8];
                            string strFirmwareVersion = arrTemp1[7];
                            string strHostName = arrTemp1[4];
                            // The MAC configured for this controller. The received MAC must match
                            // it, ignoring case, before any certificate work is done.
                            string strMacId = _objMiriVel.ControllerPropertiesList[strControllerId].MacAddress;
                            bool macidVerification = false;
                            if (strMacId.Equals(strReceivedMacId, StringComparison.OrdinalIgnoreCase))
                            {
                                // The certificate is expected in a subfolder named after the
                                // controller id, under the working folder. If the file is absent,
                                // verification stays false and the controller is refused by the
                                // failure branch below.
                                string strCertificationFile = Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.WorkingFolder,
                                    strControllerId, "OEM_cert.asc");
                                if (File.Exists(strCertificationFile) == true)
                                {
                                    // ExePath is set on the type, not on an instance. It therefore
                                    // applies to every later call made through that library, not
                                    // only the ones here.
                                    GpgApi.GpgInterface.ExePath = _objMiriVel.LocalFileGenerationPath +
                                                                  "\\" + _objMiriVel.SupportFilesFolder + "\\" +
                                                                  _objMiriVel.GPGExeFile;

                                    string strFilePath = _objMiriVel.LocalFileGenerationPath + "\\" +
                                                         _objMiriVel.SupportFilesFolder + "\\" +
                                                         _objMiriVel.GPGPublicKey;
                                    // The public key is imported on every 1079 message, before the
                                    // decrypt step, so the key is present when decryption runs.
                                    GpgImportKey imK = new GpgImportKey(strFilePath);
                                    imK.Execute();

                                    string strOutData = Path.Combine(_objMiriVel.LocalFileGenerationPath,
                                        _objMiriVel.WorkingFolder, strControllerId, "output.txt");

                                    // Writes the decrypted certificate to output.txt in the same
                                    // folder. Whether that file exists afterwards decides which
                                    // branch follows.
                                    GpgDecrypt deK = new GpgDecrypt(strCertificationFile, strOutData);
                                    deK.Execute();

                                    if (File.Exists(strOutData) == true)
                                    {
                                        string output = File.ReadAllText(strOutData);
                                        // Verification needs two things in the decrypted text. The
                                        // received MAC must be found using the current culture,
                                        // ignoring case. A fixed marker string must also be found,
                                        // using a case-sensitive Contains.
                                        if (CultureInfo.CurrentCulture.CompareInfo.IndexOf(output, strReceivedMacId, CompareOptions.IgnoreCase) > 0// CurrentCulture of is being used to ensure case insensitive verification of substring(Mac Id)
                                            && output.Contains("LorribexDev"))
                                        {
                                            macidVerification = true;
                                            _objMiriVel.WriteLogFile(strControllerId,
                                                "OEMID Verification success", DebugLevel.Information,
                                                _objMiriVel.ConfiguredLoggingLevel);
                                        }
                                        else
                                        {
                                            _objMiriVel.WriteLogFile(strControllerId,
                                                "OEMID Verification failed. MACID or OEMID mismatch", DebugLevel.Error,
                                                _objMiriVel.ConfiguredLoggingLevel);
                                        }

                                        // Both the certificate and the decrypted text are deleted
                                        // after every check, pass or fail, so a later verification
                                        // needs a fresh certificate on disk.
                                        File.Delete(strCertificationFile);
                                        File.Delete(strOutData);
                                    }
                                    else
                                    {
                                        // When no output file appeared, only the certificate is
                                        // removed.
                                        if (File.Exists(strCertificationFile))
                                        {
                                            File.Delete(strCertificationFile);
                                        }
                                        _objMiriVel.WriteLogFile(strControllerId,
                                            "OEMID Verification failed. Unable to decrypt the file at " + strOutData,
                                            DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                                    }
                                }


                                if (macidVerification)
                                {
                                    // On success, the socket this message arrived on becomes the
                                    // controller's current socket, replacing whatever was stored
                                    // there.
                                    _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = socketCurrent;

                                    // The Contains check stops this path from adding the same
                                    // controller id twice to ConnectedControllers across repeated
                                    // verifications.
                                    if (_objMiriVel.ConnectedControllers.Contains(strControllerId) == false)
                                    {
                                        _objMiriVel.ConnectedControllers.Add(strControllerId);
                                    }
                                    _objMiriVel.ControllerPropertiesList[strControllerId].FirmwareVersion = strFirmwareVersion;
                                    _objMiriVel.ControllerPropertiesList[strControllerId].BuildDate = strBuildDate;
                                    _objMiriVel.ControllerPropertiesList[strControllerId].ModelName = strModelName;
                                    _objMiriVel.ControllerPropertiesList[strControllerId].HostName = strHostName;
                                    // Requests the here-I-am file next. The 1034 case reads the
                                    // interval when the current file name matches FileNameHereIAm.
                                    GetFileFromController(socketCurrent, _objMiriVel.ControllerFilePath,
                                        _objMiriVel.FileNameHereIAm, strControllerId);
                                    _objMiriVel.WriteLogFile(strControllerId,
                                        "Established two way connection with Controller(" + strControllerId + ")",
                                        DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);

                                    _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                    _objMiriVel.NotifySdServer(DateTime.Now.ToString(),
                                        (int)ResultCode.EdgeEstablishedTwoWayConnectionWithController, _lstEventParameters);

                                    //get pending batch details for newly added controller
                                    _lstDbParameters = new List<Array> { new[] { "@iControllerID", "Int", strControllerId } };
                                    // Loads the controller's incomplete batches as a table and
                                    // stores it on the controller entry, replacing any earlier
                                    // table.
                                    DataTable tempDt =
                                        _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetIncompleteBatches", _lstDbParameters);
                                    _objMiriVel.ControllerPropertiesList[strControllerId].PendingBatchesForController = tempDt;

                                    // A set-time command is sent last in the successful branch,
                                    // after the notification and the batch load.
                                    string strTime = GenerateCommandForSetTime(strControllerId);
                                    SendEncodedCommandToController(socketCurrent, strTime, strControllerId);
                                }
                                else
                                {
                                    // A failed certificate check, including a missing certificate
                                    // file, refuses the controller with a fixed command. It is
                                    // reported as a file retrieval failure, not as a connection
                                    // failure.
                                    SendEncodedCommandToController(socketCurrent, "0071;0010;", strControllerId);//Edge closed
                                    _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                    _objMiriVel.NotifySdServer(null, (int)ResultCode.FileRetrievalFromControllerFailed, _lstEventParameters);
                                }
                            }


                            else
                            {
                                //controller rejected since the mac_address mismatch configured value.
                                SendEncodedCommandToController(socketCurrent, "0071;0010;", strControllerId);
                                // A MAC mismatch skips the certificate work entirely and is
                                // reported as a failure to establish the connection.
                                _objMiriVel.WriteLogFile(strControllerId,
                                    "Connection to controller(" + strControllerId + ") has been rejected. Mac_Address does not match the configured values",
                                    DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                                _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                _objMiriVel.NotifySdServer(null, (int)ResultCode.UnableToEstablish2WayConnectionWithController,
                                    _lstEventParameters);
                            }
                            break;
                        case "1080":
                            // The reply is sent on every 1080 message, before the time-sync
                            // decision.
                            SendEncodedCommandToController(socketCurrent, "0080;0010;", strControllerId); //command for time sync after two-way connection

                            int iTimeSyncScheduleHour = _objMiriVel.ControllerPropertiesList[strControllerId].TimeSyncScheduleHour;
                            DateTime dtLastHereIAmTime = _objMiriVel.ControllerPropertiesList[strControllerId].LastHereIAmTime;
                            // Time is synced only on the first message within the scheduled hour.
                            // With schedule hour 3, a previous message at 2:50 and this one at
                            // 3:05 send the time. A following message at 3:10 sees a previous hour
                            // of 3, which is not below 3, so it does not. Only hours are compared,
                            // never dates.
                            if (dtLastHereIAmTime.Hour < iTimeSyncScheduleHour)//checking of interval is not equal to the time sync interval
                            {
                                if (DateTime.Now.Hour == iTimeSyncScheduleHour)//checking if the time is exactly equal to the time sync interval.
                                {
                                    string strTime = GenerateCommandForSetTime(strControllerId);
                                    SendEncodedCommandToController(socketCurrent, strTime, strControllerId);
                                    _objMiriVel.WriteLogFile(strControllerId, "Current time synced with controller",
                                        DebugLevel.Verbose, _objMiriVel.ConfiguredLoggingLevel);
                                }
                            }

                            // Updated on every 1080 message, whether or not a sync was sent, so
                            // the comparison above always uses the time of the previous message.
                            _objMiriVel.ControllerPropertiesList[strControllerId].LastHereIAmTime = DateTime.Now;

                            break;

                        case "1089":
                            arrTemp1 = strReceivedData.Split(';');
                            // Fields 3 and 4 of the status message go in the fourth and fifth
                            // slots of the usual six-entry list.
                            _lstEventParameters = new List<string> { strControllerId, "", "", arrTemp1[3], arrTemp1[4], "" };
                            _objMiriVel.NotifySdServer(DateTime.Now.ToString(), (int)ResultCode.ControllerStatusReceived, _lstEventParameters);
                            break;

                        case "1094":
                            #region
                            // Holds the name of a momentary command waiting for its answer. When
                            // none is pending, the message is ignored.
                            string strMomentaryResponse = _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName;
                            if (!string.IsNullOrEmpty(strMomentaryResponse))
                            {
                                // Cleared before notifying, so a second 1094 for the same command
                                // finds nothing pending and is dropped.
                                _objMiriVel.ControllerPropertiesList[strControllerId].ControllerCurrentMomentaryCommandName = "";
                                _lstEventParameters = new List<string> { strControllerId, "", strMomentaryResponse };
                                // Success is recognised by the same fixed pattern used for the
                                // generic success codes.
                                if (strReceivedData.Contains(";0012;0;"))
                                {
                                    _objMiriVel.NotifySdServer(DateTime.Now.ToString(), (int)ResultCode.MomentaryCommandSentToController, _lstEventParameters);
                                }
                                else
                                {
                                    // On failure, field 2 carries the error code, which is only
                                    // logged. The notification uses the no-response result, with
                                    // the command name in the third slot.
                                    arrTemp1 = strReceivedData.Split(';');//command returned error
                                    _objMiriVel.WriteLogFile(strControllerId, "Momentary command (" + strMomentaryResponse + ") send to controller(" +
                                        strControllerId + ") has failed with error " + arrTemp1[2], DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                                    _objMiriVel.NotifySdServer(null, (int)ResultCode.NoResponseFromController, _lstEventParameters);
                                }
                            }
                            #endregion
                            break;
                        // Codes 1098, 1099 and 1109 produce no reply, log entry or notification
                        // beyond the received-message log above.
                        case "1098":
                            #region
                            arrTemp1 = strReceivedData.Split(';');
                            #endregion
                            break;

                        case "1099":
                            #region
                            arrTemp1 = strReceivedData.Split(';');
                            #endregion
                            break;

                        case "1109":
                            #region
                            arrTemp1 = strReceivedData.Split(';');
                            #endregion
                            break;

                        //9910;0016;1007; ERROR, PLEASE REPROGRAM NEXUS
                        case "9910":
                            // These error codes report failure using the response code itself as
                            // the error value.
                            ValidateAcknowledgementFromController(strControllerId, false, strActionResponseCode);
                            break;

                        //9920;0016;1007; ERROR, PLEASE REPROGRAM NEXUS
                        case "9920":
                            ValidateAcknowledgementFromController(strControllerId, false, strActionResponseCode);
                            break;
                        case "9980":
                            // A 9980 naming the certification file means that file could not be
                            // fetched. Any other 9980 is treated as a failed acknowledgement, with
                            // field 2 as its error.
                            if (strReceivedData.Contains(_objMiriVel.FileNameCertificationFile))
                            {
                                _objMiriVel.WriteLogFile(strControllerId,
                                    "The OEMID certificate file is not found at controller. Getting file from controller has failed.",
                                    DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                                _lstEventParameters = new List<string> { strControllerId, "", "", "", "", "" };
                                _objMiriVel.NotifySdServer(null, (int)ResultCode.FileRetrievalFromControllerFailed, _lstEventParameters);
                            }
                            else
                            {
                                arrTemp1 = strReceivedData.Split(';');
                                ValidateAcknowledgementFromController(strControllerId, false, arrTemp1[2]);
                            }

                            break;

                        //success message
                        case "1007": //Add Command Successs
                        case "1003": //Update Command Success
                        case "1004": //Delete Command Success
                        case "1005": //List Command Successs
                        case "1006": //Find Command Successs
                        case "1012": //Add File Succss
                        case "1013": //Add File Succss
                        case "1014": //Add File Success
                        case "1015": //Add File Success
                        case "1019": //Add Maser Command Success
                        case "1022": //Get Eci List
                        case "1023": //Batch command succss
                        case "1024": //Get Batch Command Success
                        case "1027": //Add Batch Command Success
                        case "1029": //Edge Controller Activation succss
                        case "1054": //Add File Success use 9010
                        case "1055": //New Card Portal Message
                        case "1057": //Get All Maser Credential Summary success
                        case "1076":// GetSupportedCards - success 
                        case "1077":// Change Port Succss 
                        case "1078":// Get Current Port Succss
                        case "1081":// Find Maser Card Successs
                        case "1082":// Add Maser Credential Succss
                        case "1083":// Update Maser Credential Successs
                        case "1084":
                        case "1087":// Get Mesg By Indx Succss
                        case "1088":// Clear Messages Command Successs
                        case "1090":
                        case "1095":// Banner Edit Successs
                        case "1096":// Network Port Successs 
                        case "1097":// Immediate Backup Successs 
                        case "1100":// Network Port Added Successs
                        case "1102":// Card Data Type Successs
                        case "1104":// Card Data Type Set Successs
                        case "1105":
                        case "1107":// Time Sync Scheduling Success
                        case "1108":// Set Idle Delay Success



                            // All the codes above share one acknowledgement path. The fixed
                            // success pattern means success with error "0"; otherwise field 2 of
                            // the message is passed on as the error code.
                            if (strReceivedData.Contains(";0012;0;")) // Check controller saved message with success value
                            {
                                ValidateAcknowledgementFromController(strControllerId, true, "0");
                            }
                            else
                            {
                                arrTemp1 = strReceivedData.Split(';');
                                ValidateAcknowledgementFromController(strControllerId, false, arrTemp1[2]);
                            }
                            break;

                        //unhandled success message
                        case "1025": //Device limit is 0 So Controller not allowd to load
                        case "1028": //Get Device Limit Success
                        case "1046"://  Edge Version and Resident File Version Tracking
                        case "1052":// Get Last Batch Command Success
                        case "1056":// Get  Alarm Log Success
                        case "1073": //not needed.
                        case "1092":
                        case "1093":
                        case "9990"://NEX_SUCCESS
                            // Listing these codes here keeps them out of the default branch, which
                            // would report them as uncategorized. They get no reply, log entry or
                            // notification.
                            break;

                        default:

                            // An unknown code is reported with the whole trimmed message in the
                            // fourth slot, then logged as an error.
                            _lstEventParameters = new List<string> { strControllerId, "", "", strReceivedData, "", "" };
                            _objMiriVel.NotifySdServer(null, (int)ResultCode.UncategorizedDataReceivedFromController, _lstEventParameters);
                            _objMiriVel.WriteLogFile(strControllerId, string.Format("Uncategorized data {0} received from controller {1}", strReceivedData, strControllerId), DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                            break;
                    }
                }
                catch (Exception exc)
                {
                    // The full exception, including its stack trace, is written to the log.
                    // Whatever processing remained for this message is abandoned.
                    _objMiriVel.WriteLogFile(strControllerId,
                        string.Format(
                            "Unhandled exception - Processing of command {0} from controller{1} failed with error: {2}",
                            strReceivedData, strControllerId, exc), DebugLevel.Fatal, _objMiriVel.ConfiguredLoggingLevel);
                    // The raw message goes in the fourth slot, as in the default branch. The sixth
                    // slot holds a string built from the log folder name, EdgeandController and
                    // _ControllerAddress.
                    _lstEventParameters = new List<string>
                        {
                            strControllerId,
                            "",
                            "",
                            strReceivedData,
                            "",
                            @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandController + _ControllerAddress + @")\"
                        };
                    _objMiriVel.NotifySdServer(null, (int)ResultCode.UnhandledExceptionWhileProcessingControllerData, _lstEventParameters);
                }
            }
            else
            {
                // A message that fails the length check is logged in full and otherwise ignored:
                // no reply and no notification.
                _objMiriVel.WriteLogFile(strControllerId,
                       "Received message: " + strReceivedData, DebugLevel.Information, _objMiriVel.ConfiguredLoggingLevel);
            }
        }
    }
}
