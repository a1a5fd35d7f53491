/*
 * Runs as a Windows service that builds a SQL Server connection string from two registry values,
 * loads configuration and controllers through TelmeRa, binds a TCP listener and then starts
 * background threads. One thread accepts connections and sorts each by whether its remote IP
 * matches a loaded controller's IpAddress, starting a receiver thread per connection. Another
 * keeps an outbound socket to the SDServer open, and a third takes batches from MiriVel.BatchQueue
 * and hands them to RalveRia. Every thread shares the one MiriVel instance and loops until OnStop
 * sets _boolStopping and closes the sockets. LoadControllers has to finish before
 * AcceptConnections starts, because the IP lookup reads the controller list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VeltaTor
{
    /// <summary>
    /// The Velocity Edge service: reads its configuration and controllers from the database, listens for the controllers and the SDServer,
    /// connects to the SDServer and processes the batches submitted by it
    /// </summary>
    public class VergeService : ServiceBase
    {
        #region Fields

        /// <summary>
        /// ProjectInstaller uses the same constant, so the installed service name matches the
        /// ServiceName set in the constructor.
        /// </summary>
        public const string EdgeServiceName = "EdgeService";

        /// <summary>
        /// Edge message identifiers of the service's start and stop notified to the SDServer
        /// </summary>
        private const int EdgeServiceStarted = 180;
        private const int EdgeServiceStopped = 181;

        /// <summary>
        /// Holds the configuration, the controller dictionaries, the batch queue and the SDServer
        /// socket shared by every thread and every RalveRia created here; OnStart fills it.
        /// </summary>
        private readonly MiriVel _objMiriVel = new MiriVel();
        /// <summary>
        /// Created only after both registry values are found; it stays null if OnStart returns
        /// early.
        /// </summary>
        private TelmeRa _objDataAccessLayer;
        private Socket _socketListener;
        /// <summary>
        /// Every accepted socket, from a controller or the SDServer, so that OnStop can close them;
        /// AcceptConnections and OnStop use it from different threads, so both lock the list
        /// itself.
        /// </summary>
        private readonly List<Socket> _lstControllerSockets = new List<Socket>();
        /// <summary>
        /// volatile so the background loops see the value OnStop writes on another thread instead
        /// of a cached one.
        /// </summary>
        private volatile bool _boolStopping;

        #endregion

        #region Constructors

        public VergeService()
        {
            ServiceName = EdgeServiceName;
        }

        #endregion

        #region Service start and stop

        protected override void OnStart(string[] args)
        {
            // Reset so the loops run if OnStart follows an earlier OnStop on this instance.
            _boolStopping = false;
            // GetDirectoryName can return null, and the empty-string fallback then makes the log
            // path relative to the current directory.
            var strLogFolder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty, _objMiriVel.LogFolderName);
            Directory.CreateDirectory(Path.Combine(strLogFolder, _objMiriVel.EdgeandSDService));
            try
            {
                var database = Registry.GetValue(_objMiriVel.RegistryLocation, _objMiriVel.RegistryKeyDatabase, null);
                var localhost = Registry.GetValue(_objMiriVel.RegistryLocation, _objMiriVel.RegistryKeyServerName, null);
                // If either value is missing, OnStart returns normally with no listener or
                // threads, so the service counts as running but does nothing.
                if ((database == null) || (localhost == null))
                {
                    _objMiriVel.WriteLogFile("", "Registrykey Database or ServerName not found. Cannot proceed further", MiriVel.DebugLevel.Critical);
                    return;
                }
                // Uses Windows authentication with the service account; the ServerName value
                // becomes Server and the Database value becomes Database.
                _objMiriVel.ConnectionString = "Server=" + localhost + ";Database=" + database + ";Trusted_Connection=True;MultipleActiveResultSets=True;Integrated Security=SSPI;";

                _objDataAccessLayer = new TelmeRa(_objMiriVel.ConnectionString);
                // The connection test comes first, so a database that can't be reached throws into
                // the catch before any configuration is read. The loading calls run before
                // LoadControllers and the listener, which read MiriVel values such as Timezones
                // and the edge port.
                _objDataAccessLayer.TestConnection();
                _objMiriVel.GetConfigurations(_objDataAccessLayer);
                _objMiriVel.LoadEventDefinitions();
                _objMiriVel.InitializeProperties();

                // Loaded before the accept thread starts, so the first connections can already be
                // matched to controllers by IP.
                LoadControllers(strLogFolder);

                _socketListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _socketListener.Bind(new IPEndPoint(Dns.GetHostAddresses(_objMiriVel.TorvodorEdgeserviceIpAddress)[0], _objMiriVel.TorvodorEdgeCommunicationPort));
                // MaxLengthOfPendingConnectionsQueue is the backlog of connections waiting for
                // Accept.
                _socketListener.Listen(_objMiriVel.MaxLengthOfPendingConnectionsQueue);
                _objMiriVel.WriteLogFile("", "Listening at " + _objMiriVel.TorvodorEdgeserviceIpAddress + ":" + _objMiriVel.TorvodorEdgeCommunicationPort, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);

                // Any exception above stops OnStart before this point, so none of these threads
                // start and the failure is only logged.
                StartThread(AcceptConnections);
                StartThread(ProcessBatchQueue);
                StartThread(ConnectSdServer);
                new MiriVel.MaintenanceTasks(_objMiriVel).Start();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the service still reports as
                // started.
                _objMiriVel.WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "OnStart", "VergeService", ex), MiriVel.DebugLevel.Exception);
            }
        }

        protected override void OnStop()
        {
            _boolStopping = true;
            // Sent while SocketSdServer is still open; it is closed further down.
            _objMiriVel.NotifySdServer(DateTime.Now.ToString(), EdgeServiceStopped, new List<string> { "", "", "", "", "", "" });
            lock (_lstControllerSockets)
            {
                // Closing a socket makes its blocked Receive throw, which ends that
                // ReceiveFromController or ReceiveFromSdServer thread through its catch.
                _lstControllerSockets.ForEach(socket => socket.Close());
            }
            if (_socketListener != null)
            {
                // Closing the listener makes the blocked Accept throw; AcceptConnections then
                // re-checks _boolStopping, which is already true, and exits.
                _socketListener.Close();
            }
            if (_objMiriVel.SocketSdServer != null)
            {
                _objMiriVel.SocketSdServer.Close();
            }
            _objMiriVel.WriteLogFile("", "Service has stopped", MiriVel.DebugLevel.Critical, _objMiriVel.ConfiguredLoggingLevel);
        }

        #endregion

        #region Controllers

        /// <summary>
        /// Reads the controllers from the database into ControllerPropertiesList and ControllerBatchExecutionPropertiesList and creates their log folders
        /// </summary>
        private void LoadControllers(string strLogFolder)
        {
            // Each row of Edge_SP_GetAllControllers becomes one controller, keyed by
            // ECM_ControllerId.
            using (var dtControllers = _objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetAllControllers"))
            {
                foreach (DataRow drController in dtControllers.Rows)
                {
                    var strControllerId = drController["ECM_ControllerId"].ToString();
                    var strTimezone = drController["ECM_TimeZone"].ToString();
                    // Single quotes are doubled because DataTable.Select takes a filter
                    // expression; a display name containing an apostrophe would otherwise break
                    // the filter.
                    var rowTimezone = _objMiriVel.Timezones.Select("ETZ_DisplayName = '" + strTimezone.Replace("'", "''") + "'");
                    // TimeZoneInfo stays null when no Timezones row has this display name or no
                    // system time zone has the matching Id.
                    var objControllerProperties = new MiriVel.ControllerProperties
                    {
                        ControllerName = drController["ECM_ControllerName"].ToString(),
                        ControllerAddress = drController["ECM_VelocityAddress"].ToString(),
                        IpAddress = drController["ECM_IPAddress"].ToString(),
                        MacAddress = drController["ECM_MACAddress"].ToString(),
                        Timezone = strTimezone,
                        TimeZoneInfo = rowTimezone.Length > 0 ? TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.Id == rowTimezone[0]["ETZ_TimeZone"].ToString()) : null,
                        Enabled = Convert.ToBoolean(drController["ECM_ControllerState"]),
                        ShowInvalidCardData = Convert.ToBoolean(drController["ECM_ShowInvalidCardData"]),
                        HereIAmInterval = _objMiriVel.HereIAmInterval,
                        TolerateHereIAmCount = Convert.ToInt32(drController["ECM_TolerateHereIAmCount"]),
                        ContactControllerInterval = Convert.ToInt32(drController["ECM_ContactControllerInterval"]),
                        ContactControllerLimit = Convert.ToInt32(drController["ECM_ContactControllerLimit"]),
                        TimeSyncScheduleHour = Convert.ToInt32(drController["ECM_TimeSyncScheduleHour"]),
                        LastMessageReceivedTime = DateTime.Now
                    };
                    // The indexer overwrites an existing key, so if an ECM_ControllerId is
                    // repeated, the last row wins.
                    _objMiriVel.ControllerPropertiesList[strControllerId] = objControllerProperties;
                    // Every controller gets its own empty passed and failed command buffers.
                    _objMiriVel.ControllerBatchExecutionPropertiesList[strControllerId] = new MiriVel.ControllerExecutionProperties
                    {
                        PassedCommands = new StringBuilder(),
                        FailedCommands = new StringBuilder()
                    };
                    // Takes the third dot-separated part of the address, e.g. "1.2.3" gives "3".
                    // An address with fewer than three parts throws here, which ends the loading
                    // and, through OnStart's catch, means the listener never starts.
                    var strControllerNumber = objControllerProperties.ControllerAddress.Split('.')[2];
                    // The folder name is EdgeandController followed by the number and ")", e.g.
                    // "3)" for address "1.2.3".
                    Directory.CreateDirectory(Path.Combine(strLogFolder, _objMiriVel.EdgeandController + strControllerNumber + ")"));
                }
                _objMiriVel.WriteLogFile("", dtControllers.Rows.Count + " controllers loaded", MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
            }
        }

        /// <summary>
        /// Accepts the connections: a socket from a controller's IP address is the controller, any other is the SDServer
        /// </summary>
        private void AcceptConnections()
        {
            while (!_boolStopping)
            {
                Socket socketAccepted;
                try
                {
                    // Accept blocks until a connection arrives.
                    socketAccepted = _socketListener.Accept();
                }
                catch (Exception)
                {
                    // Also reached when OnStop closes the listener; the loop condition then ends
                    // the thread. Other Accept failures retry at once.
                    continue;
                }
                var strRemoteAddress = ((IPEndPoint)socketAccepted.RemoteEndPoint).Address.ToString();
                // Compares the textual remote IP with each controller's IpAddress and takes the
                // first match. The result is null when no controller matches, and the socket is
                // then treated as the SDServer.
                var strControllerId = _objMiriVel.ControllerPropertiesList.Where(x => x.Value.IpAddress == strRemoteAddress).Select(x => x.Key).FirstOrDefault();
                lock (_lstControllerSockets)
                {
                    // Drops the sockets that are no longer connected before adding the new one, so
                    // the list doesn't grow with every reconnect.
                    _lstControllerSockets.RemoveAll(x => !x.Connected);
                    _lstControllerSockets.Add(socketAccepted);
                }
                if (strControllerId != null)
                {
                    _objMiriVel.WriteLogFile(strControllerId, "Connection from controller(" + strControllerId + ") at " + strRemoteAddress, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                    // strControllerId and socketAccepted are declared inside the loop body, so
                    // each lambda captures its own copy and not the next iteration's.
                    StartThread(() => ReceiveFromController(strControllerId, socketAccepted));
                }
                else
                {
                    // "0" is the log id used for everything to do with the SDServer.
                    _objMiriVel.WriteLogFile("0", "Connection from SDServer at " + strRemoteAddress, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                    StartThread(() => ReceiveFromSdServer(socketAccepted));
                }
            }
        }

        /// <summary>
        /// Hands each message of the controller to RalveRia
        /// </summary>
        private void ReceiveFromController(string strControllerId, Socket socketController)
        {
            // One RalveRia per connection.
            var objRalveRia = new RalveRia(_objMiriVel);
            try
            {
                while (!_boolStopping)
                {
                    // Each Receive is passed on as one message, with no framing here. A message
                    // split across two reads, or two messages read together, reach RalveRia
                    // exactly as they were received.
                    var byteDataReceived = new byte[_objMiriVel.MaxByteLength];
                    var intBytesReceived = socketController.Receive(byteDataReceived);
                    // A return of 0 means the controller closed the connection.
                    if (intBytesReceived <= 0)
                    {
                        break;
                    }
                    objRalveRia.ProcessMessageFromController(strControllerId, intBytesReceived, byteDataReceived, socketController);
                }
            }
            catch (Exception ex)
            {
                // This is also the path taken when OnStop closes the socket.
                _objMiriVel.WriteLogFile(strControllerId, "Receiving from controller(" + strControllerId + ") ended: " + ex.Message, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
            }
            _objMiriVel.WriteLogFile(strControllerId, "Connection with controller(" + strControllerId + ") closed", MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
            socketController.Close();
        }

        #endregion

        #region SDServer

        /// <summary>
        /// Reads the SDServer's commands: SubmitBatch-[BatchId], MomentaryCommand[ControllerId]-[Command] and Accepted
        /// </summary>
        private void ReceiveFromSdServer(Socket socketSdServer)
        {
            var objRalveRia = new RalveRia(_objMiriVel);
            try
            {
                // Commands come in fixed 1000-byte frames.
                var byteMessage = new byte[1000];
                while (!_boolStopping)
                {
                    var intBytesRead = 0;
                    // Keeps reading until the full 1000 bytes are in, because one Receive may
                    // return only part of a frame.
                    while (intBytesRead < byteMessage.Length)
                    {
                        var intBytesReceived = socketSdServer.Receive(byteMessage, intBytesRead, byteMessage.Length - intBytesRead, SocketFlags.None);
                        if (intBytesReceived <= 0)
                        {
                            // The peer closed mid-frame or between frames; the method returns
                            // without writing the closing log entry.
                            socketSdServer.Close();
                            return;
                        }
                        intBytesRead += intBytesReceived;
                    }
                    // The frame is read as ASCII with whitespace trimmed before it is decrypted.
                    var strCommand = _objMiriVel.DecryptMessage(Encoding.ASCII.GetString(byteMessage).Trim());
                    _objMiriVel.WriteLogFile("0", "Received command(" + strCommand + ") from SDServer", MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);

                    // If BatchCommandKeyword is K, "K-42" queues batch "42"; the Length + 1 skips
                    // the hyphen.
                    if (strCommand.StartsWith(_objMiriVel.BatchCommandKeyword + "-"))
                    {
                        // Batches from the SDServer have their commands generated and executed,
                        // unlike the pending batches queued in ProcessBatchQueue.
                        _objMiriVel.BatchQueue.Enqueue(new MiriVel.BatchProcessingDetails
                        {
                            BatchId = strCommand.Substring(_objMiriVel.BatchCommandKeyword.Length + 1),
                            GenerateCommands = true,
                            ExecuteCommands = true
                        });
                    }
                    else if (strCommand.StartsWith(_objMiriVel.MomentaryCommandKeyword))
                    {
                        // If MomentaryCommandKeyword is M, "M7-X" gives ["7", "X"]: the controller
                        // id, then the command. Without a hyphen, arrCommand[1] throws, which ends
                        // this thread through the catch and closes the connection.
                        var arrCommand = strCommand.Substring(_objMiriVel.MomentaryCommandKeyword.Length).Split('-');
                        // Commands that match neither keyword, such as Accepted, are logged above
                        // and otherwise ignored.
                        if (arrCommand[1] == MiriVel.MomentaryCommandAbortBatch)
                        {
                            _objMiriVel.BatchesToAbort.Add(arrCommand[0]);
                        }
                        else
                        {
                            objRalveRia.ProcessMomentaryCommand(arrCommand[0], arrCommand[1]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("0", "Receiving from SDServer ended: " + ex.Message, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
            }
            socketSdServer.Close();
        }

        /// <summary>
        /// Connects SocketSdServer to the SDServer's port, again whenever boolReconnectSDServer is set, and notifies the start
        /// </summary>
        private void ConnectSdServer()
        {
            while (!_boolStopping)
            {
                // A connection is attempted the first time and then whenever other code sets
                // boolReconnectSDServer.
                if (_objMiriVel.SocketSdServer == null || _objMiriVel.boolReconnectSDServer)
                {
                    Socket socketSdServer = null;
                    try
                    {
                        // With IPv6 enabled, the machine name is resolved instead of the
                        // configured edge IP. The socket's address family follows the first
                        // address returned.
                        var strAddress = _objMiriVel.IsIPV6Enabled ? _objMiriVel.MachineName : _objMiriVel.TorvodorEdgeserviceIpAddress;
                        var ipAddress = Dns.GetHostAddresses(strAddress)[0];
                        socketSdServer = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        socketSdServer.Connect(new IPEndPoint(ipAddress, _objMiriVel.SdServerCommunicationPort));
                        // The old socket is closed only after the new one connects, so a failed
                        // attempt leaves the previous SocketSdServer in place.
                        if (_objMiriVel.SocketSdServer != null)
                        {
                            _objMiriVel.SocketSdServer.Close();
                        }
                        _objMiriVel.SocketSdServer = socketSdServer;
                        _objMiriVel.boolReconnectSDServer = false;
                        _objMiriVel.WriteLogFile("0", "Connected with SDServer at " + ipAddress + ":" + _objMiriVel.SdServerCommunicationPort, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                        // The start notification is sent on every successful connection,
                        // reconnects included.
                        _objMiriVel.NotifySdServer(DateTime.Now.ToString(), EdgeServiceStarted, new List<string> { "", "", "", "", "", "" });
                    }
                    catch (SocketException ex)
                    {
                        if (socketSdServer != null)
                        {
                            socketSdServer.Close();
                        }
                        _objMiriVel.WriteLogFile("0", "Connecting with SDServer failed: " + ex.Message, MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                    }
                }
                // Runs on every pass, connected or not, so the reconnect flag is checked at most
                // once every RetryConnectionWaitSeconds.
                Thread.Sleep(_objMiriVel.RetryConnectionWaitSeconds * 1000);
            }
        }

        #endregion

        #region Batches

        /// <summary>
        /// Processes the queued batches; a controller's pending batches are queued for execution only
        /// </summary>
        private void ProcessBatchQueue()
        {
            var objRalveRia = new RalveRia(_objMiriVel);
            while (!_boolStopping)
            {
                // The controllers' pending batch tables are checked again before each dequeue.
                foreach (var objControllerProperties in _objMiriVel.ControllerPropertiesList.Values)
                {
                    var dtPendingBatches = objControllerProperties.PendingBatchesForController;
                    // Cleared after being read, so each table is queued only once.
                    objControllerProperties.PendingBatchesForController = null;
                    if (dtPendingBatches == null)
                    {
                        continue;
                    }
                    foreach (DataRow drBatch in dtPendingBatches.Rows)
                    {
                        var strBatchId = drBatch["EBM_BatchID"].ToString();
                        // Skips a batch that is already waiting in the queue; a batch currently
                        // being processed is no longer in the queue and isn't checked.
                        if (!_objMiriVel.BatchQueue.Any(x => x.BatchId == strBatchId))
                        {
                            // Pending batches are executed only, with no command generation.
                            _objMiriVel.BatchQueue.Enqueue(new MiriVel.BatchProcessingDetails { BatchId = strBatchId, GenerateCommands = false, ExecuteCommands = true });
                        }
                    }
                }

                MiriVel.BatchProcessingDetails objBatch;
                // Only one batch is taken per pass; ProcessBatch runs on this thread, so batches
                // run one at a time in queue order.
                if (_objMiriVel.BatchQueue.TryDequeue(out objBatch))
                {
                    _objMiriVel.WriteLogFile("0", "Processing Batch(" + objBatch.BatchId + ")", MiriVel.DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                    objRalveRia.ProcessBatch(objBatch.BatchId, objBatch.GenerateCommands, objBatch.ExecuteCommands);
                }
                else
                {
                    // Sleeps only when the queue is empty, so queued batches run back to back.
                    Thread.Sleep(_objMiriVel.BatchExecutionDelaySeconds * 1000);
                }
            }
        }

        #endregion

        private static void StartThread(ThreadStart threadStart)
        {
            // Background threads don't keep the process alive once the service stops.
            new Thread(threadStart) { IsBackground = true }.Start();
        }
    }
}
