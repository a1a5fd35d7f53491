/*
 * Connects a COM client to a remote edge service over two TCP links: a listening socket accepts
 * inbound connections and reads fixed 1000-byte messages, and a separate outbound socket sends
 * commands padded to the same length. The constructor creates the log folder, builds the
 * visibility lookup and loads settings from the registry and database, and StartListening must
 * then be called to bind, start accepting and open the outbound link. Each inbound message is
 * decrypted and split on commas, and its third field decides which typed event-argument object is
 * filled and raised to subscribers. The list of accepted sockets is shared between accept
 * callbacks and StopListening under a lock, and a stopped flag keeps a lost connection from being
 * reported more than once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

using VeltaTor;
using Microsoft.Win32;

namespace VelocityToEdge
{
    /// <summary>
    /// The fixed Guid gives the class a stable COM identity, ProgId names it for late-bound
    /// clients, and ComSourceInterfaces exposes ICustomEvents as the source interface through which
    /// COM clients receive the events below.
    /// </summary>
    [System.Runtime.InteropServices.Guid("532F05D1-3317-4f00-B5D9-6CBB208B6B58")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(ICustomEvents))]
    [System.Runtime.InteropServices.ProgIdAttribute("VelocityToEdge.VelocityToEdge")]

    public class VelocityToEdge : IDisposable
    {
        #region Private Member Variables

        /// <summary>
        /// Listening socket, bound in StartListening. Each successful accept callback posts the
        /// next BeginAccept on it, and StopListening disposes it without setting it to null.
        /// </summary>
        private Socket _socketMain;
        /// <summary>
        /// Outbound socket used only for sending commands. OpenHirchEdgeSocketServiceConnection
        /// disposes and recreates it, and it stays null when no usable IPv6 address is found.
        /// </summary>
        private Socket _socketSender;
        /// <summary>
        /// Accepted inbound sockets. Accept callbacks run on thread-pool threads while
        /// StopListening may run on another thread, so every access locks on this list, and
        /// readonly keeps the lock object fixed.
        /// </summary>
        private readonly List<Socket> _lstWorkerSockets = new List<Socket>();
        /// <summary>
        /// Created on the first WaitForData call and then reused, so every BeginReceive passes the
        /// same delegate to OnDataReceived.
        /// </summary>
        private AsyncCallback _asynchDataTransferCallBack;
        /// <summary>
        /// Set only when GetConfigurations finds both registry values and the test connection
        /// succeeds. Until then it is null, and SetDebugLogLevel and the configuration reload in
        /// OnDataReceived depend on it.
        /// </summary>
        private TelmeRa _objDataAccessLayer;

        /// <summary>
        /// Supplies the ports, addresses, folder names and keywords used here, and carries out
        /// logging, encryption, decryption and message decoration.
        /// </summary>
        private readonly MiriVel _objMiriVel;

        /// <summary>
        /// Turns the visibility code sent as text into the enum. A code other than "1" to "4" makes
        /// the indexer throw KeyNotFoundException, which the surrounding method's general catch
        /// logs.
        /// </summary>
        private Dictionary<string, Visibility> _dicVisibilityEnums;

        /// <summary>
        /// Set true once a lost connection has been reported, or when the service sends its stop
        /// id, so receive-path socket errors skip the repeat notification. StartListening and every
        /// decoded inbound message set it back to false.
        /// </summary>
        private bool _boolEdgeServiceStopped;
        #endregion

        #region Event Publisher

        /// <summary>
        /// Raised for inbound messages of type "Unhandled Exceptions" and for local failures
        /// through RaiseUnhandledExceptionEvent. Both use the same argument layout.
        /// </summary>
        public event UnhandledExceptionsEventHandler UnhandledExceptionsEvent;

        /// <summary>
        /// Also raised with only Message filled when an inbound message has fewer than three
        /// fields.
        /// </summary>
        public event HandledExceptionsEventHandler HandledExceptionsEvent;

        /// <summary>
        /// Like the other message events, this is invoked from the socket receive callback on a
        /// thread-pool thread, so UI subscribers must marshal to their own thread.
        /// </summary>
        public event UserTransactionsEventHandler UserTransactionsEvent;

        public event IdentificationTasksEventHandler IdentificationTasksEvent;

        public event AccessTasksEventHandler AccessTasksEvent;

        public event EventLoggerTasksEventHandler EventLoggerTasksEvent;

        public event MonitorTasksEventHandler MonitorTasksEvent;

        public event StartTaskEventHandler StartTaskEvent;

        public event RS485TaskEventHandler RS485TaskEvent;

        public event IOLinkerTasksEventHandler IOLinkerTasksEvent;

        public event MomentaryCommandsEventHandler MomentaryCommandsEvent;
        #endregion

        #region Constructor

        public VelocityToEdge()
        {
            // Must be created first, because the log path and every setting used below come from
            // this object.
            _objMiriVel = new MiriVel();

            // The path is the executable's folder, then LogFolderName, then EdgeandSDService. If
            // GetDirectoryName returns null, the empty string makes the combined path relative to
            // the working directory.
            var strLogPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty, _objMiriVel.LogFolderName, _objMiriVel.EdgeandSDService);
            // Makes sure the folder exists before the first WriteLogFile call made by
            // GetConfigurations.
            if (!Directory.Exists(strLogPath))
            {
                Directory.CreateDirectory(strLogPath);
            }

            // Codes arrive as the visibility field of every message, for example "3" becomes
            // LogOnly. The keys are strings because they are looked up directly on split message
            // fields.
            _dicVisibilityEnums = new Dictionary<string, Visibility>
                                      {
                                          {"1", Visibility.BroadcastandLog},
                                          {"2", Visibility.BroadcastOnly},
                                          {"3", Visibility.LogOnly},
                                          {"4", Visibility.Ignore}
                                      };

            // Runs after the dictionary is built, because its failure paths raise events that look
            // up visibility codes. It catches its own exceptions, so a missing registry value or
            // an unreachable database does not stop construction.
            GetConfigurations();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// To listen for socket connections
        /// </summary>
        public void StartListening()
        {
            try
            {
                // Clearing the flag lets a connection lost after a restart be reported again.
                _boolEdgeServiceStopped = false;
                EndPoint endPoint;
                // With IPv6 the listener accepts on every IPv6 interface. With IPv4 it binds only
                // to the first address resolved for the configured edge-service host.
                if (_objMiriVel.IsIPV6Enabled)
                {
                    _socketMain = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                    endPoint = new IPEndPoint(IPAddress.IPv6Any, _objMiriVel.SdServerCommunicationPort);
                }
                else
                {
                    // Takes the first resolved address. An empty result throws
                    // IndexOutOfRangeException, which the catch below reports.
                    var ip = Dns.GetHostAddresses(_objMiriVel.TorvodorEdgeserviceIpAddress)[0];
                    _socketMain = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    endPoint = new IPEndPoint(ip, _objMiriVel.SdServerCommunicationPort);
                }

                _socketMain.Bind(endPoint);
                _socketMain.Listen(0);
                // Starts accepting without blocking. OnConnectRequest handles each connection and
                // posts the next accept itself.
                _socketMain.BeginAccept(OnConnectRequest, null);

                // The cast holds because both branches build an IPEndPoint.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "VelocityToEdge started to Listen at " + ((IPEndPoint)endPoint).Address + " " + _objMiriVel.SdServerCommunicationPort, MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);

                // The outbound link is opened only once the listener is running. That method
                // handles its own failures, so a failed connect does not reach the catch below or
                // undo the listening socket.
                OpenHirchEdgeSocketServiceConnection();
            }
            catch (Exception objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);

                // Any bind, resolve or listen failure is logged at Level5 and reported as an
                // unhandled exception labelled "Start Listening".
                RaiseUnhandledExceptionEvent(objException.ToString(), "Start Listening");
            }
        }

        /// <summary>
        /// The command text is the batch keyword, a hyphen and the id, so batch id 42 gives the
        /// keyword followed by "-42". It is then encrypted, padded and sent.
        /// </summary>
        public void SubmitBatch(string strBatchId)
        {
            SendCommandtoTorvodorEdgeService(_objMiriVel.BatchCommandKeyword + "-" + strBatchId);
        }

        public void SendMomentaryCommand(string strMomentaryCommandId, string strControllerId)
        {
            // No separator goes between the keyword and the controller id. Controller "7" with
            // command "3" gives the keyword followed by "7-3".
            var strCommand = _objMiriVel.MomentaryCommandKeyword + strControllerId + "-" + strMomentaryCommandId;

            SendCommandtoTorvodorEdgeService(strCommand);
        }

        public void SetDebugLogLevel(string strLoggingLevel)
        {
            // Each parameter is an array of name, SQL type name and value, and the level is passed
            // as text.
            var lstParameter = new List<Array> { new[] { "@iLoggingLevel", "Int", strLoggingLevel } };

            // No try block surrounds this call, so it throws to the caller if configuration never
            // created the data access layer or if the stored procedure fails.
            _objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateDebugLogLevel", lstParameter);
        }

        public void StopListening()
        {
            // Shuts down the listener, the outbound link and every accepted connection. Their
            // pending async callbacks then finish with exceptions, which those callbacks log.
            try
            {
                if (_socketMain != null)
                {
                    // Disposing the listener completes the pending BeginAccept. EndAccept then
                    // throws ObjectDisposedException in OnConnectRequest, and its general catch
                    // logs it. The field is not cleared, so StartListening simply replaces it.
                    _socketMain.Dispose();
                }
                if (_socketSender != null)
                {
                    _socketSender.Dispose();
                }
                // Uses the same lock as OnConnectRequest, so a connection accepted during shutdown
                // is either closed here or added after the list is cleared.
                lock (_lstWorkerSockets)
                {
                    _lstWorkerSockets.ForEach(x => x.Close());
                    _lstWorkerSockets.Clear();
                }
            }
            catch (Exception objException)
            {
                // Shutdown failures are only logged and raise no event.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }
        }

        public void Dispose()
        { }
        #endregion

        #region Private Methods
        /// <summary>
        /// To read configurations stored in registry and database
        /// </summary>
        private void GetConfigurations()
        {
            // Both registry values are required to build the connection string. Without them
            // nothing is read from the database.
            try
            {
                // With null as the default, Registry.GetValue returns null both when the value is
                // absent and when the key itself does not exist.
                var database = Registry.GetValue(_objMiriVel.RegistryLocation, _objMiriVel.RegistryKeyDatabase, null);

                var localhost = Registry.GetValue(_objMiriVel.RegistryLocation, _objMiriVel.RegistryKeyServerName, null);

                if ((database != null) && (localhost != null))
                {
                    // The connection uses Windows integrated authentication (SSPI) with the server
                    // and database names from the registry. MultipleActiveResultSets lets several
                    // commands be open at once on one connection.
                    _objMiriVel.ConnectionString = "Server=" + localhost + ";Database=" + database + ";Trusted_Connection=True;MultipleActiveResultSets=True;Integrated Security=SSPI;";

                    _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Service has started and fetching configurations from Database", MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);
                }
                else
                {
                    // The decoration routine takes six parameters, and none of them have values on
                    // this path.
                    var values = new List<string> {"", "", "", "", "", ""};

                    RaiseHandledExceptionEvent(152, values);

                    _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Registrykey Database or ServerName not found. Cannot proceed further", MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);

                    // Returning here leaves _objDataAccessLayer null, so later database calls have
                    // nothing to use.
                    return;
                }

                _objDataAccessLayer = new TelmeRa(_objMiriVel.ConnectionString);

                // The connection is tested before it is handed to _objMiriVel. If the test throws,
                // neither field that later code uses is shared, and the catch reports the failure.
                _objDataAccessLayer.TestConnection();

                _objMiriVel.DataAccessLayer = _objDataAccessLayer;

                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Fetching configurations from Database", MiriVel.DebugLevel.Level1);

                // Configuration is read through the new data access layer before event definitions
                // are loaded. The same call runs again when the service sends its reload id.
                _objMiriVel.GetConfigurations(_objDataAccessLayer);

                _objMiriVel.LoadEventDefinitions();
            }
            catch (Exception objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);

                // Any database or registry failure is reported as an unhandled exception labelled
                // "Fetching Configurations".
                RaiseUnhandledExceptionEvent(objException.ToString(), "Fetching Configurations");
            }
        }

        /// <summary>
        /// To open connection with Torvodor Edge service
        /// </summary>
        private void OpenHirchEdgeSocketServiceConnection()
        {
            try
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Connecting with TorvodorSocketServer", MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);

                // The old socket is disposed and cleared first, so a failed reconnect leaves the
                // field null rather than holding a dead socket.
                if (_socketSender != null)
                {
                    _socketSender.Dispose();
                    _socketSender = null;
                }

                IPAddress ipAddress = null;
                if (_objMiriVel.IsIPV6Enabled)
                {
                    // For IPv6 the target is the first IPv6 address of the local machine name, not
                    // the configured edge-service host.
                    foreach (var hostAddress in Dns.GetHostAddresses(_objMiriVel.MachineName))
                    {
                        if (hostAddress.AddressFamily != AddressFamily.InterNetworkV6) continue;
                        ipAddress = hostAddress;
                        _socketSender = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream,
                                                   ProtocolType.Tcp);
                        break;
                    }

                }
                else
                {
                    // For IPv4 the first resolved address of the configured host is used. An empty
                    // result throws and is handled below.
                    ipAddress = Dns.GetHostAddresses(_objMiriVel.TorvodorEdgeserviceIpAddress)[0];

                    _socketSender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }

                // Null only in the IPv6 case when the machine has no IPv6 address. Then no
                // connection is attempted, nothing is logged and _socketSender stays null, so
                // SendCommandtoTorvodorEdgeService skips sending.
                if (ipAddress != null)
                {
                    IPEndPoint endPoint = new IPEndPoint(ipAddress, _objMiriVel.TorvodorEdgeCommunicationPort);

                    // Connect is synchronous and blocks the caller, either StartListening or a
                    // command method, until it succeeds or fails.
                    _socketSender.Connect(endPoint);

                    _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Connected with TorvodorSocketServer", MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);
                }
            }
            catch (Exception objException)
            {
                // A failed connect counts as the service not running. The controller status is
                // reset, a Level4 entry is logged and a handled-exception event is raised. Nothing
                // is rethrown, so callers carry on.
                _objMiriVel.UpdateControllerStatus("0", "0");

                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, _objMiriVel.EdgeFullName +
                                " Service is not running. Exception - " + objException, MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);

                var values = new List<string> { "", "", "", "","", "" };

                RaiseHandledExceptionEvent(141, values);
            }
        }

        /// <summary>
        /// To accept connections from Torvodor Edge service
        /// </summary>
        private void OnConnectRequest(IAsyncResult asyn)
        {
            try
            {
                // EndAccept returns a new socket for this one connection, separate from the
                // listening socket.
                Socket socketWorker = _socketMain.EndAccept(asyn);
                lock (_lstWorkerSockets)
                {
                    // Each new accept first drops sockets whose Connected flag is false, so the
                    // list does not keep closed connections. Connected reflects the last send or
                    // receive, not the live state of the link.
                    _lstWorkerSockets.RemoveAll(x => !x.Connected);
                    _lstWorkerSockets.Add(socketWorker);
                }

                // The first receive is posted before the next accept, so data on this connection
                // can arrive while later ones are still pending.
                WaitForData(socketWorker);

                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Established two way communication with Velocity Edge Server", MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);

                // Further accepts happen only through this call. If an exception is thrown before
                // it, no new BeginAccept is posted until StartListening runs again.
                _socketMain.BeginAccept(OnConnectRequest, null);
            }
            catch (SocketException objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Could not able to connect to " + _objMiriVel.EdgeFullName + " Service. Exception - " +
                                   objException, MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);

                _objMiriVel.UpdateControllerStatus("0", "0");

                const int i136 = 0x88;
                var values = new List<string> { "", "", "", "", "", "" };

                RaiseHandledExceptionEvent(i136, values);

                // Setting the flag makes the receive-path handlers skip their duplicate
                // notification. This path reports without checking the flag first.
                _boolEdgeServiceStopped = true;
            }
            catch (Exception objException)
            {
                // Other failures, including ObjectDisposedException after StopListening disposes
                // the listener, are only logged.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }
        }

        /// <summary>
        /// To handle data communication with Torvodor Edge Service
        /// </summary>
        private void WaitForData(Socket socketDataTransfer)
        {
            try
            {
                // The delegate is built once and shared by every socket's receive chain.
                if (_asynchDataTransferCallBack == null)
                {
                    _asynchDataTransferCallBack = OnDataReceived;
                }

                // Each posted receive gets a new state object with its own 1000-byte buffer, so a
                // callback never sees its buffer overwritten by the next receive.
                ListenerSdServer listenerEdgeSocket = new ListenerSdServer(socketDataTransfer);

                // Asks for up to one full buffer. The state object carries the socket and buffer
                // to OnDataReceived, which posts the next receive through this method again.
                socketDataTransfer.BeginReceive(listenerEdgeSocket.DataBuffer, 0, listenerEdgeSocket.DataBuffer.Length, SocketFlags.None, _asynchDataTransferCallBack, listenerEdgeSocket);
            }
            catch (SocketException objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Could not able to connect to " + _objMiriVel.EdgeFullName + " Service. Exception - " +
                                  objException, MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);

                // The lost connection is reported only if it has not been reported since the flag
                // was last cleared.
                if (!_boolEdgeServiceStopped)
                {
                    _objMiriVel.UpdateControllerStatus("0", "0");

                    const int i136 = 0x88;
                    var values = new List<string> { "", "", "", "", "", "" };

                    RaiseHandledExceptionEvent(i136, values);

                    _boolEdgeServiceStopped = true;
                }
            }
            catch (Exception objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }
        }

        #region DataTransfer


        /// <summary>
        /// To receive data from Torvodor Edge Services
        /// </summary>
        private void OnDataReceived(IAsyncResult asyn)
        {
            // Starts as an empty state object so the variable is definitely assigned in the catch
            // blocks and at the final WaitForData call. It is replaced by the real state from
            // AsyncState.
            var listenerSdSocket = new ListenerSdServer(null);
            try
            {
                listenerSdSocket = (ListenerSdServer) asyn.AsyncState;

                // EndReceive returns how many bytes the first read placed in the buffer.
                var intReceivedBytes = listenerSdSocket.Socket.EndReceive(asyn);

                // A zero-byte read means the peer closed the connection. The socket is closed and
                // no further receive is posted on it.
                if (intReceivedBytes <= 0)
                {
                    listenerSdSocket.Socket.Close();
                    return;
                }

                // Each message is padded to the whole buffer and may arrive in several reads
                while (intReceivedBytes < listenerSdSocket.DataBuffer.Length)
                {
                    // A blocking synchronous Receive on the callback thread fills the rest of the
                    // frame. For example, if the first read returned 400 bytes, this asks for 600
                    // bytes at offset 400, and when 600 arrive the total reaches 1000 and the loop
                    // ends.
                    var intCount = listenerSdSocket.Socket.Receive(listenerSdSocket.DataBuffer, intReceivedBytes, listenerSdSocket.DataBuffer.Length - intReceivedBytes, SocketFlags.None);
                    if (intCount <= 0)
                    {
                        // The peer closed mid-frame, so the bytes received so far are processed as
                        // the message.
                        break;
                    }
                    intReceivedBytes += intCount;
                }

                // ASCII decoding turns any byte above 127 into '?'. TrimEnd strips the space
                // padding that the sender adds, so padding never reaches the decryption step.
                var eventData = Encoding.ASCII.GetString(listenerSdSocket.DataBuffer, 0, intReceivedBytes).TrimEnd();

                eventData = _objMiriVel.DecryptMessage(eventData);

                // Fields are positional: message text, id, type, timestamp, address, alarm flag,
                // level, controller id and controller name come first. Type-specific fields
                // follow, and each case below reads the event type and visibility code at its own
                // indices. A comma inside any field shifts every later index.
                var commands = eventData.Split(',');

                // The decrypted text is logged at Level2.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Received message (" + eventData + ")", MiriVel.DebugLevel.Level2, _objMiriVel.ConfiguredLoggingLevel);

                // Any message that decodes clears the stopped flag, so a later disconnect is
                // reported again.
                _boolEdgeServiceStopped = false;

                // These three id checks run before the type dispatch and do not replace it. A
                // message matching one of them is still dispatched by its third field. This id
                // gets an immediate "Accepted" reply on the outbound link.
                if (commands.Length > 1 && commands[1] == "85026")
                {
                    SendCommandtoTorvodorEdgeService("Accepted");
                }

                if (commands.Length > 1 && commands[1] == "85055")
                {
                    // Marks the service as stopped, so the socket error that follows when it goes
                    // away raises no disconnect notification.
                    _boolEdgeServiceStopped = true;
                }

                if (commands.Length > 1 && commands[1] == "85119")
                {
                    // Reloads configuration through the data access layer held by this class.
                    _objMiriVel.GetConfigurations(_objDataAccessLayer);
                }

                // With fewer than three fields there is no message type, so the else branch raises
                // a bare handled-exception event.
                if (commands.Length > 2)
                {
                    var messageType = commands[2];

                    switch (messageType)
                    {
                        case "User Transactions":
                            {
                                // Convert.ToDateTime parses with the current culture, and
                                // Convert.ToBoolean accepts only "True" or "False" in any letter
                                // case. A bad value or a missing index throws, the general catch
                                // logs it, no event is raised, and receiving continues.
                                var objEventArguments = new UserTransactionsEventArgs
                                                            {
                                                                Message = commands[0],
                                                                MessageId = Convert.ToInt32(commands[1]),
                                                                MessageType = commands[2],
                                                                MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                                VelocityAddress = commands[4],
                                                                IsAlarm = Convert.ToBoolean(commands[5]),
                                                                Level = Convert.ToInt32(commands[6]),
                                                                ControllerId = commands[7],
                                                                ControllerName = commands[8],
                                                                BatchId = commands[9],
                                                                UserFirstName = commands[10],
                                                                UserLastName = commands[11],
                                                                CredentialId = commands[12],
                                                                VelocityEventType = commands[13],
                                                                Visibility = _dicVisibilityEnums[commands[14]]
                                                            };

                            // The null-conditional call raises the event only when a subscriber is
                            // attached.
                            UserTransactionsEvent?.Invoke(objEventArguments);

                            break;
                        }
                        case "Identification Task":
                        {
                            // Differs from the access layout below only by the Result field at
                            // index 17, which moves the event type and visibility code one
                            // position later.
                            var objEventArguments = new IdentificationTasksEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            InterfaceId = commands[9],
                                                            CardPin = commands[10],
                                                            CredentialId = commands[11],
                                                            UserFirstName = commands[12],
                                                            UserLastName = commands[13],
                                                            ControllerReaderAddress = commands[14],
                                                            ReaderName = commands[15],
                                                            VelocityReaderAddress = commands[16],
                                                            Result = commands[17],
                                                            VelocityEventType = commands[18],
                                                            Visibility = _dicVisibilityEnums[commands[19]]
                                                        };

                            IdentificationTasksEvent?.Invoke(objEventArguments);

                            break;
                        }
                        case "Access Task":
                        {
                            var objEventArguments = new AccessTasksEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            InterfaceId = commands[9],
                                                            CardPin = commands[10],
                                                            CredentialId = commands[11],
                                                            UserFirstName = commands[12],
                                                            UserLastName = commands[13],
                                                            ControllerReaderAddress = commands[14],
                                                            ReaderName = commands[15],
                                                            VelocityReaderAddress = commands[16],
                                                            VelocityEventType = commands[17],
                                                            Visibility = _dicVisibilityEnums[commands[18]]
                                                        };

                            AccessTasksEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "EventLogger":
                        {
                            // Only the common fields plus indices 19 and 20 are read, so the
                            // message needs at least 21 fields for this event to be raised.
                            var objEventArguments = new EventLoggerTasksEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            VelocityEventType = commands[19],
                                                            Visibility = _dicVisibilityEnums[commands[20]]
                                                        };

                            EventLoggerTasksEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "Monitor":
                        {
                            var objEventArguments = new MonitorTasksEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            OldTime = commands[9],
                                                            NewTime = commands[10],
                                                            TimeZone = commands[11],
                                                            TaskNumber = commands[12],
                                                            VelocityEventType = commands[13],
                                                            Visibility = _dicVisibilityEnums[commands[14]]
                                                        };

                            MonitorTasksEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "StartTask":
                        {
                            var objEventArguments = new StartTaskEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            Version = commands[9],
                                                            VelocityEventType = commands[10],
                                                            Visibility = _dicVisibilityEnums[commands[11]]
                                                        };

                            StartTaskEvent?.Invoke(objEventArguments);
                            break;
                        }
                        // C# string switches compare case-sensitively, so only the lower-case
                        // "rs485" matches this case.
                        case "rs485":
                        {
                            var objEventArguments = new RS485TaskEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            IntefaceId = commands[9],
                                                            Status = commands[10],
                                                            VelocityEventType = commands[11],
                                                            Visibility = _dicVisibilityEnums[commands[12]]
                                                        };

                            RS485TaskEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "IOLinkerTasks":
                        {
                            // Indices 9 and 10 are read, then 14 to 18, so this type needs at
                            // least 19 fields.
                            var objEventArguments = new IOLinkerTasksEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            InterfaceId = commands[9],
                                                            LogicalValue = commands[10],
                                                            ControllerReaderAddress = commands[14],
                                                            ReaderName = commands[15],
                                                            VelocityReaderAddress = commands[16],
                                                            VelocityEventType = commands[17],
                                                            Visibility = _dicVisibilityEnums[commands[18]]
                                                        };

                            IOLinkerTasksEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "MomentaryCommand":
                        {
                            var objEventArguments = new MomentaryCommandsEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp = Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            CommandName = commands[9],
                                                            VelocityEventType = commands[10],
                                                            Visibility = _dicVisibilityEnums[commands[11]]
                                                        };

                            MomentaryCommandsEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "Unhandled Exceptions":
                        {
                            // Inbound messages of this type go to the same event as local failures
                            // from RaiseUnhandledExceptionEvent.
                            var objEventArguments = new UnhandledExceptionsEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp =
                                                                Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            BatchId = commands[9],
                                                            CommandId = commands[10],
                                                            MethodName = commands[11],
                                                            ClassName = commands[12],
                                                            VelocityEventType = commands[13],
                                                            Visibility = _dicVisibilityEnums[commands[14]]
                                                        };

                            UnhandledExceptionsEvent?.Invoke(objEventArguments);
                            break;
                        }
                        case "Handled Exceptions":
                        {
                            var objEventArguments = new HandledExceptionsEventArgs
                                                        {
                                                            Message = commands[0],
                                                            MessageId = Convert.ToInt32(commands[1]),
                                                            MessageType = commands[2],
                                                            MessageTimeStamp =
                                                                Convert.ToDateTime(commands[3]),
                                                            VelocityAddress = commands[4],
                                                            IsAlarm = Convert.ToBoolean(commands[5]),
                                                            Level = Convert.ToInt32(commands[6]),
                                                            ControllerId = commands[7],
                                                            ControllerName = commands[8],
                                                            IPAddress = commands[9],
                                                            BatchId = commands[10],
                                                            FailedCommand = commands[11],
                                                            Version = commands[12],
                                                            VelocityEventType = commands[13],
                                                            Visibility = _dicVisibilityEnums[commands[14]]
                                                        };

                            HandledExceptionsEvent?.Invoke(objEventArguments);
                            break;
                        }
                        default:
                        {
                            // An unknown type is reported as a handled exception, with the type
                            // name passed as the fourth decoration parameter, and is logged at
                            // Level4.
                            var values = new List<string> { "", "", "", messageType, "", "" };

                            RaiseHandledExceptionEvent(153, values);

                            _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Uncategorized event type (" + messageType + ") detected", MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);
                            break;
                        }
                    }

                    // Logged after every dispatched type, including unknown types that went to the
                    // default case.
                    _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Raised message to SDServer", MiriVel.DebugLevel.Level1, _objMiriVel.ConfiguredLoggingLevel);
                }
                else
                {
                    // Only Message is set, and every other field keeps its default value.
                    var objEventArguments = new HandledExceptionsEventArgs
                                                {
                                                    Message = commands[0]
                                                };

                    HandledExceptionsEvent?.Invoke(objEventArguments);
                }
            }
            catch (SocketException objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Could not able to connect to " + _objMiriVel.EdgeFullName + " Service. Exception - " +
                               objException, MiriVel.DebugLevel.Level4, _objMiriVel.ConfiguredLoggingLevel);

                if (!_boolEdgeServiceStopped)
                {
                    // Same handling as in WaitForData: the controller status is reset and the
                    // notification is raised once until the flag is cleared.
                    _objMiriVel.UpdateControllerStatus("0", "0");

                    const int i136 = 0x88;
                    var values = new List<string> { "", "", "", "", "", "" };

                    RaiseHandledExceptionEvent(i136, values);

                    _boolEdgeServiceStopped = true;
                }

                // Unlike other failures, a socket error closes the connection and returns before
                // the next receive is posted.
                listenerSdSocket.Socket.Close();
                return;
            }
            catch (Exception objException)
            {
                // Parsing and lookup failures are only logged. Control then falls through so the
                // next message on this connection is still received.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, " Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }

            // Posts the next receive on the same socket, so each connection has one receive
            // outstanding at a time.
            WaitForData(listenerSdSocket.Socket);
        }

        /// <summary>
        /// To send data to Torvodor Edge Services
        /// </summary>
        private void SendCommandtoTorvodorEdgeService(string strCommand)
        {
            try
            {
                // Reconnects on demand when no outbound socket exists or its last operation left
                // it disconnected. Connected is not a live check, so a link that dropped silently
                // is found only when a send fails.
                if (_socketSender == null)
                {
                    OpenHirchEdgeSocketServiceConnection();
                }
                else
                {
                    if (!_socketSender.Connected)
                    {
                        OpenHirchEdgeSocketServiceConnection();
                    }
                }

                // The plain command is logged at Level2 before it is encrypted.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Sending command(" + strCommand + ") to Velocity Edge Server", MiriVel.DebugLevel.Level2, _objMiriVel.ConfiguredLoggingLevel);

                // Encryption happens before padding, so the receiver's TrimEnd removes only the
                // padding and never part of the ciphertext.
                strCommand = _objMiriVel.EncryptMessage(strCommand);

                // Pads to 1000 characters to match the receiver's 1000-byte frame. For example, a
                // 24-character encrypted command gets 976 trailing spaces and becomes 1000 ASCII
                // bytes.
                var message = Encoding.ASCII.GetBytes(strCommand.PadRight(1000, ' '));

                // Still null when reconnecting found no IPv6 address. In that case nothing is
                // sent, and only the log line above records the command.
                if (_socketSender != null)
                {
                    // The send is asynchronous, and passing the socket as state lets SendCallback
                    // complete it even if _socketSender is replaced in the meantime.
                    _socketSender.BeginSend(message, 0, message.Length, SocketFlags.None, SendCallback, _socketSender);
                }
            }
            catch (SocketException eSocket)
            {
                var strEdgeException = eSocket.ToString();
                // On a connection reset the link is rebuilt for later commands. The current
                // command is not resent.
                if (eSocket.SocketErrorCode == SocketError.ConnectionReset)
                {
                    OpenHirchEdgeSocketServiceConnection();
                }

                // Every send failure is reported as an unhandled exception, whether or not a
                // reconnect was tried.
                RaiseUnhandledExceptionEvent(strEdgeException, "Sending Command to Velocity Edge Server");
            }
            catch (Exception objException)
            {
                RaiseUnhandledExceptionEvent(objException.ToString(), "Sending Command to Velocity Edge Server");
            }
        }

        /// <summary>
        /// Completes the asynchronous send started by SendCommandtoTorvodorEdgeService.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // The as-cast gives null rather than throwing if the state is not a Socket.
                var socketSender = ar.AsyncState as Socket;

                if (socketSender != null)
                {
                    // EndSend surfaces any send error. Such failures are logged at Level5 and
                    // raise no event.
                    socketSender.EndSend(ar);
                }
            }
            catch (Exception objException)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Sending command to Velocity Edge Server failed. Exception:" + objException, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }
        }

        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Builds an unhandled-exception message from decoration id 121 and raises it to
        /// subscribers, even when building the message fails.
        /// </summary>
        private void RaiseUnhandledExceptionEvent(string strException, string strMethodName)
        {
            // Created before the try, so if decoration or parsing fails part-way, the event is
            // still raised with the fields filled so far.
            var objEventArguments = new UnhandledExceptionsEventArgs();

            try
            {
                // The fifth parameter is the calling method's label and the sixth is a UNC-style
                // log path. For a folder Logs and a service folder Edge, the path is \\Logs\Edge\.
                var values = new List<string>
                                 {
                                     "", "", "", "", strMethodName, "\\\\" + _objMiriVel.LogFolderName + "\\" + _objMiriVel.EdgeandSDService + "\\"
                                 };

                // The decorated text uses the same comma-separated layout as inbound messages, so
                // the fields below are read at the same indices as the "Unhandled Exceptions"
                // case.
                var decoratedMessage = _objMiriVel.PerformMessageDecoration(null, 121, values).Split(',');

                objEventArguments.Message = decoratedMessage[0];
                objEventArguments.MessageId = Convert.ToInt32(decoratedMessage[1]);
                objEventArguments.MessageType = decoratedMessage[2];
                objEventArguments.MessageTimeStamp = Convert.ToDateTime(decoratedMessage[3]);
                objEventArguments.VelocityAddress = decoratedMessage[4];
                objEventArguments.IsAlarm = Convert.ToBoolean(decoratedMessage[5]);
                objEventArguments.Level = Convert.ToInt32(decoratedMessage[6]);
                objEventArguments.ControllerId = decoratedMessage[7];
                objEventArguments.ControllerName = decoratedMessage[8];
                objEventArguments.BatchId = decoratedMessage[9];
                objEventArguments.CommandId = decoratedMessage[10];
                objEventArguments.MethodName = decoratedMessage[11];
                objEventArguments.ClassName = decoratedMessage[12];
                objEventArguments.VelocityEventType = decoratedMessage[13];
                objEventArguments.Visibility = _dicVisibilityEnums[decoratedMessage[14]];
            }
            catch (Exception exception)
            {
                // Only logged. The event is still raised below with whatever fields were set.
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Exception occured at RaiseUnhandledExceptionEvent: " + exception, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }

            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = UnhandledExceptionsEvent;
            if (handler != null)
            {
                handler(objEventArguments);
            }
        }

        /// <summary>
        /// Decorates the given id and parameters into a handled-exception message and raises it to
        /// subscribers. It raises the event even if decoration fails, with the fields set up to
        /// that point.
        /// </summary>
        private void RaiseHandledExceptionEvent(int intEdgeMessageIdentifier, List<string> lstEventParameters)
        {
            var objEventArguments = new HandledExceptionsEventArgs();

            try
            {
                var decoratedMessage = _objMiriVel.PerformMessageDecoration(null, intEdgeMessageIdentifier, lstEventParameters).Split(',');

                objEventArguments.Message = decoratedMessage[0];
                objEventArguments.MessageId = Convert.ToInt32(decoratedMessage[1]);
                objEventArguments.MessageType = decoratedMessage[2];
                objEventArguments.MessageTimeStamp = Convert.ToDateTime(decoratedMessage[3]);
                objEventArguments.VelocityAddress = decoratedMessage[4];
                objEventArguments.IsAlarm = Convert.ToBoolean(decoratedMessage[5]);
                objEventArguments.Level = Convert.ToInt32(decoratedMessage[6]);
                objEventArguments.ControllerId = decoratedMessage[7];
                objEventArguments.ControllerName = decoratedMessage[8];
                // From index 9 on, the layout matches the inbound "Handled Exceptions" case: IP
                // address, batch, failed command, version, event type and visibility code.
                objEventArguments.IPAddress = decoratedMessage[9];
                objEventArguments.BatchId = decoratedMessage[10];
                objEventArguments.FailedCommand = decoratedMessage[11];
                objEventArguments.Version = decoratedMessage[12];
                objEventArguments.VelocityEventType = decoratedMessage[13];
                objEventArguments.Visibility = _dicVisibilityEnums[decoratedMessage[14]];
            }
            catch (Exception exception)
            {
                _objMiriVel.WriteLogFile(_objMiriVel.EdgeandSDService, "Exception occured at RaiseHandledExceptionEvent: " + exception, MiriVel.DebugLevel.Level5, _objMiriVel.ConfiguredLoggingLevel);
            }

            var handler = HandledExceptionsEvent;
            if (handler != null)
            {
                handler(objEventArguments);
            }
        }
        #endregion

        /// <summary>
        /// Pairs a socket with its own receive buffer. One instance is created for each posted
        /// receive and passed through AsyncState to OnDataReceived.
        /// </summary>
        private sealed class ListenerSdServer
        {
            public Socket Socket { get; private set; }

            public byte[] DataBuffer { get; private set; }

            public ListenerSdServer(Socket socket)
            {
                Socket = socket;
                // The size must match the 1000-character padding applied on send, because
                // OnDataReceived keeps reading until this buffer is full.
                DataBuffer = new byte[1000];
            }
        }
    }
}
