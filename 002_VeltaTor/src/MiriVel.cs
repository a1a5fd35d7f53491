/*
 * Holds the shared settings, lookup tables and helpers that the service's socket, batch and
 * controller code read from one MiriVel instance. Setup runs in order: GetConfigurations stores
 * the data layer and loads settings, LoadEventDefinitions creates the controller map, event table
 * and cipher from the loaded key, and InitializeProperties creates the queues and lists and loads
 * time zones. NotifySdServer builds a comma-separated event line through PerformMessageDecoration,
 * encrypts it and sends it asynchronously to the SD server socket. MaintenanceTasks runs timers
 * that drop silent controllers and retry them, and that purge old log files and failed batches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using DalbeTia.Common.Encryption;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace VeltaTor
{
    /// <summary>
    /// MiriVel class
    /// </summary>
    public class MiriVel
    {
        #region Fields

        /// <summary>
        /// Serializes file creation and appends in WriteLogFile within this process; the named wait
        /// handle taken inside this lock extends that serialization to other processes that open
        /// the same handle name.
        /// </summary>
        private readonly object _lockLogfile = new object();
        /// <summary>
        /// Held by NotifySdServer around decoration and BeginSend, so concurrent notifiers start
        /// their sends on SocketSdServer one at a time, in the order they took the lock.
        /// </summary>
        private readonly object _lockSdServerObject = new object();

        /// <summary>
        /// Event definitions loaded by LoadEventDefinitions; PerformMessageDecoration looks rows up
        /// by EED_EdgeMessageIdentifier, and while this is null every notification becomes a fixed
        /// error text instead of an event line.
        /// </summary>
        private DataTable _dtEventDetails;
        /// <summary>
        /// Rows from LoadBatchNamingInformation for the current batch; the {Desc} and {ItemDesc}
        /// substitutions read it, so it must be loaded before such events are sent, otherwise the
        /// lookup throws and the message is dropped.
        /// </summary>
        private DataTable _dtBatchNamingInformation;
        /// <summary>
        /// Set by GetConfigurations when the SendCustomizedEvents setting equals "1"; when true,
        /// PerformMessageDecoration uses a non-empty EED_Description as the event text in place of
        /// EED_MessageExpression.
        /// </summary>
        private bool boolSendCustomizedEvents;

        #endregion

        #region ConstVariables

        /// <summary>
        /// Default source name; GetConfigurations overwrites it from EC_EventLogSourceName, and
        /// WriteLogFile writes to the Windows event log under this source when a log file write
        /// fails.
        /// </summary>
        public string EventLogSourceName = "VelocityEdgeService";
        /// <summary>
        /// Directory of the running assembly; DeleteOldLogFiles searches under it, while
        /// WriteLogFile builds its paths from Application.ExecutablePath, so both expect the log
        /// folder to sit beside the executable.
        /// </summary>
        public string LocalFileGenerationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public readonly string RegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torvodor Electronics\Velocity\Database";
        public readonly string RegistryKeyDatabase = "Database";
        public readonly string RegistryKeyServerName = "ServerName";

        public readonly string HereIAm = "-HereIAm";
        public readonly string MomentaryCommandKeyword = "MomentaryCommand";
        public readonly string ControllerEnabled = "Alive"; //"Alive" for Enabled, "Dead" for Disabled
        public readonly string FutureDatetime = "2036-01-01 00:00:00.000";
        public readonly string PastDatetime = "2000-01-01 00:00:00.000";
        /// <summary>
        /// The quoted slashes are literal, so formatting with this pattern yields slashes even in
        /// cultures whose date separator differs; the time part follows a hyphen.
        /// </summary>
        public readonly string ControllerDateFormat = "yyyy'/'MM'/'dd-HH:mm:ss";
        public readonly string BatchCommandKeyword = "SubmitBatch";

        public readonly string StatusPreparing = "Preparing";
        public readonly string StatusProcessing = "Processing";
        public readonly string StatusPending = "Pending";
        public readonly string StatusQueued = "Queued";
        public readonly string StatusComplete = "Complete";
        public readonly string StatusIncomplete = "Incomplete";
        public readonly string StatusPassed = "Passed";
        public readonly string StatusFailed = "Failed";
        public readonly string ControllerFilePath = "/mnt/flash/TaskConfig/";

        public readonly string FileNameIdentDb = "IdentDB";
        public readonly string FileNameAccessDb = "AccessDB";
        public readonly string FileNameFormats = "Formats";
        public readonly string FileNameCardSets = "CardSets";
        public readonly string FileNameNewIdentDb = "NewIdentDB";
        public readonly string FileNameNewAccessDb = "NewAccessDB";
        public readonly string FileNameSchedules = "Schedules";
        public readonly string FileNameReaders = "Readers";
        public readonly string FileNameHolidays = "Holidays";
        public readonly string FileNameAccessGroups = "AccessGroups";
        public readonly string FileNameDoorGroups = "DoorGroups";
        public readonly string FileNameIoLinkerRules = "IOLinkerRules";

        public readonly string FileNameHereIAm = "HereIAm";
        public readonly string FileNameInputcards = "InputCards.txt";
        public readonly string FileNameLogFile = "BDLogFile.txt";
        public readonly string FileNameCertificationFile = "OEM_cert.asc";

        public readonly string GPGExeFile = @"\GNU\GnuPG\pub\gpg.exe";
        public readonly string GPGPublicKey = @"\GNU\GnuPG\pub\pub.txt";

        public readonly string BinaryFileNames = "AccessDB, errorlog, IdentDB, vff, eff";
        public readonly string ControllerFileColumnsDoorGroups = "id,Rdrs,RdrID1,RdrID2,RdrID3,...";
        public readonly string ControllerFileColumnsAccessGroups = "id,d1,s1,d2,s2,d3,s3,d4,s4,d5,s5,d6,s6,...";
        public readonly string ControllerFileColumnsReader = "r,IID,IF,a,AM,psup,pncmd,rdrtp,elev,apbtp,tmout,apbat,inid,outid,lkup";
        public readonly string ControllerFileColumnsSchedule = "i,S,D,I,H1,M1,S1,H2,M2,S2";
        public readonly string ControllerFileColumnsHoliday = "ID,Month,Day,Year";

        public readonly string LocalTempFileName = "_tempFile.txt";
        public readonly string LogFolderName = "EdgeLogs";
        public readonly string WorkingFolder = "EdgeWorkingFolder";
        public readonly string SupportFilesFolder = "EdgeSupportFiles";
        /// <summary>
        /// Used by WriteLogFile both as a special controller id and as the folder name and file
        /// prefix for the Edge-SD log.
        /// </summary>
        public readonly string EdgeandSDService = "EdgeService-SDService";
        /// <summary>
        /// Ends with an open parenthesis that WriteLogFile closes after appending the controller
        /// number to build the per-controller folder and file names.
        /// </summary>
        public readonly string EdgeandController = "EdgeService-Controller(";

        #endregion

        #region MomentaryCommands

        /// <summary>
        /// Being const, these codes can be used as switch case labels, which the readonly string
        /// fields above cannot.
        /// </summary>
        public const string MomentaryCommandGrantAccess = "9001";
        public const string MomentaryCommandUnlock = "9002";
        public const string MomentaryCommandLock = "9003";
        public const string MomentaryCommandAlarmOn = "9004";
        public const string MomentaryCommandAlarmOff = "9005";
        public const string MomentaryCommandAbortBatch = "9006";
        public const string MomentaryCommandSetCurrentTime = "9007";
        public const string MomentaryCommandExtractDbFiles = "9009";
        public const string MomentaryCommandSilenceDoorHeldAlarm = "9010";
        public const string MomentaryCommandSilenceDoorForcedAlarm = "9011";
        public const string MomentaryCommandSilenceHardwareAlarm = "9012";
        public const string MomentaryCommandRebootController = "9013";
        public const string MomentaryCommandEnableController = "9014";
        public const string MomentaryCommandDisableController = "9015";
        public const string MomentaryCommandDeleteController = "9016";
        public const string MomentaryCommandRenameController = "9017";
        public const string MomentaryCommandSilenceAllAlarms = "9018";

        #endregion

        #region EventTypes

        /// <summary>
        /// Matched against EED_EdgeEventType; PerformMessageDecoration fills parameters 8 and 9 for
        /// Access Task and Identification Task events, so those events need parameter lists of at
        /// least ten entries.
        /// </summary>
        public const string EventTypeUserTransactions = "User Transactions";
        public const string EventTypeIdentificationTask = "Identification Task";
        public const string EventTypeAccessTask = "Access Task";
        public const string EventTypeEventLogger = "EventLogger";
        public const string EventTypeMonitor = "Monitor";
        public const string EventTypeStartTask = "StartTask";
        public const string EventTypeRs485 = "rs485";
        public const string EventTypeIoLinkerTasks = "IOLinkerTasks";
        public const string EventTypeMomentaryCommand = "MomentaryCommand";
        public const string EventTypeUnhandledExceptions = "Unhandled Exceptions";
        public const string EventTypeHandledExceptions = "Handled Exceptions";

        #endregion

        #region BatchCommands

        public const string BatchTypeAccessConfiguration = "AccessConfiguration";
        public const string BatchTypeCredential = "Credential";
        public const string BatchTypeController = "Controller";
        public const string BatchTypeEdgeServerConfiguration = "EdgeServerConfiguration";

        #endregion

        #region Batch Item Types for BatchNaming

        //Add/Mod Credential sends file with all credential information in binary format
        public const string BatchItemTypeAddModCredential = "AddModCredential";

        //Delete Credential sends file with list of credentials in CSV format
        public const string BatchItemTypeDeleteCredential = "DeleteCredential";

        //Represents <File type from DB>
        public const string BatchItemTypeDoorGroups = "Door Groups";
        public const string BatchItemTypeProperties = "Properties";
        public const string BatchItemTypeSchedules = "Schedules";
        public const string BatchItemTypeHolidayGroups = "Holiday Groups";

        public const string BatchItemTypeDownloadAllCredentials = "All Credentials";

        public const string BatchItemTypeClearAllCredentials = "Clear All Credentials";
        public const string BatchItemTypeEnableOtherAccessModes = "EnableOtherAccessModes";
        public const string BatchItemTypeDisableOtherAccessModes = "DisableOtherAccessModes";
        public const string BatchItemTypeDownloadIoLinker = "IO Rules";

        public const string BatchItemTypeSaveConfiguration = "SaveConfiguration";

        #endregion

        #region Generic/Common methods

        /// <summary>
        /// Settings filled from the first configuration row in GetConfigurations; they keep their
        /// defaults (null, zero, false) until that method has run, and also when the row is
        /// missing.
        /// </summary>
        public string TorvodorEdgeserviceIpAddress { get; set; }
        public int TorvodorEdgeCommunicationPort { get; set; }

        public int MaxLengthOfPendingConnectionsQueue { get; set; }
        public int RetryConnectionWaitSeconds { get; set; }
        public int SdServerCommunicationPort { get; set; }
        public short ConfiguredLoggingLevel { get; set; }
        public int RelayDurationMilliSeconds { get; set; }
        public string EncryptionKey { get; set; }
        /// <summary>
        /// GetAcknowledgementFromController sleeps ControllerResponseLoopMilliseconds per pass
        /// until ControllerResponseWaitMilliseconds have accumulated; both values are milliseconds.
        /// </summary>
        public int ControllerResponseWaitMilliseconds { get; set; }
        public int ControllerResponseLoopMilliseconds { get; set; }
        public int HereIAmInterval { get; set; }
        public bool PerformEncryption { get; set; }
        public int MaxByteLength { get; set; }
        public string SharedSeed { get; set; }
        public int DaysToPreserveLogFiles { get; set; }
        public int FailedBatchesDisplayInterval { get; set; }
        public int FailedBatchPreserveDays { get; set; }
        /// <summary>
        /// Seconds between HereIAm sweeps; MaintenanceTasks.Start multiplies it by 1000 for its
        /// timer, and GetConfigurations reads it from the EC_TolerateHereIAmCount column.
        /// </summary>
        public int HereIAmCheckFrequency { get; set; }
        public int BatchExecutionDelaySeconds { get; set; }
        public int ContactControllerPort { get; set; }
        public bool IsIPV6Enabled { get; set; }
        public string MachineName { get; set; }
        public string EdgeShortName { get; set; }
        public string EdgeFullName { get; set; }
        public int CardType { get; set; }
        public string ConnectionString { get; set; }

        /// <summary>
        /// Set to true when a send to the SD server fails with a SocketException, either at once in
        /// NotifySdServer or later in SendCallback; nothing in this class clears it.
        /// </summary>
        public bool boolReconnectSDServer{ get; set; }
        /// <summary>
        /// Created by InitializeProperties; ConcurrentQueue lets producers and consumers on
        /// different threads enqueue and dequeue without extra locking.
        /// </summary>
        public ConcurrentQueue<BatchProcessingDetails> BatchQueue { get; set; }
        public TelmeRa DataAccessLayer { get; set; }
        /// <summary>
        /// NotifySdServer sends nothing while this is null, so events raised before the SD server
        /// connection exists are dropped silently.
        /// </summary>
        public Socket SocketSdServer { get; set; }
        public DataTable Timezones { get; set; }
        /// <summary>
        /// Ids of controllers with a live connection, held in a plain List shared with timer
        /// threads; the HereIAm sweep copies it with ToList before iterating because
        /// CheckControllerList removes entries during the sweep.
        /// </summary>
        public List<string> ConnectedControllers { get; set; }

        /// <summary>
        /// Holds each controllers properties for quick retrieval. Based on ControllerId, the ControllerPropertiesList[controllerId].property name can be used to get controller status.
        /// </summary>
        public ConcurrentDictionary<string, ControllerProperties> ControllerPropertiesList { get; set; }

        /// <summary>
        /// Holds controllers batch processing execution result properties. 
        /// </summary>
        public ConcurrentDictionary<string, ControllerExecutionProperties> ControllerBatchExecutionPropertiesList { get; set; }

        /// <summary>
        /// Holds the current BatchId that is processing. Hardware passes BatchItemId in every event so that it can be notified to EventLogger.
        /// </summary>
        public string CurrentBatchId { get; set; }
        /// <summary>
        /// Holds the current BatchItemId that is processing. Hardware passes BatchItemId in every event so that it can be notified to EventLogger.
        /// </summary>
        public string CurrentBatchItemId { get; set; }

        public List<string> BatchesToAbort { get; set; } 

        /// <summary>
        /// Holds the Controller properties
        /// </summary>
        public ControllerProperties ControllerPropertiesDefault;


        /// <summary>
        /// Holds the Controller Batch execution properties
        /// </summary>
        public ControllerExecutionProperties BatchExecutionPropertiesDefault;


        /// <summary>
        /// String builder to form commands or messages.
        /// </summary>
        public StringBuilder StringBuilderDefault;

        /// <summary>
        /// String to pass default values like null empty etc
        /// </summary>
        public string StringDefault;

        /// <summary>
        /// Built in LoadEventDefinitions; EncryptMessage, DecryptMessage and GetDecryptedPassword
        /// call it directly and throw NullReferenceException if it was never built.
        /// </summary>
        public TripleDES TripleDes;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize properties used by Edgeservice and Controller
        /// </summary>
        public void InitializeProperties()
        {
            // DataAccessLayer must already be set by GetConfigurations; otherwise the time zone
            // query throws after the four collections have been created, and only Timezones stays
            // null.
            try
            {
                ControllerBatchExecutionPropertiesList = new ConcurrentDictionary<string, ControllerExecutionProperties>();
                ConnectedControllers = new List<string>();
                BatchesToAbort=new List<string>();
                BatchQueue = new ConcurrentQueue<BatchProcessingDetails>();
                Timezones = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetBTimeZones");
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "InitializeProperties", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
        }

        public void LoadEventDefinitions()
        {
            try
            {
                // Replaces the controller map with a new empty one, so calling this again discards
                // every stored controller entry, including its socket reference, without closing
                // that socket.
                ControllerPropertiesList = new ConcurrentDictionary<string, ControllerProperties>();
                _dtEventDetails = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetEventDefinitions");
                var bytes = Encoding.UTF8.GetBytes("CHANGEME");
                // The key is the Base64 EncryptionKey loaded by GetConfigurations, so that must
                // run first; text that is not valid Base64 throws FormatException here, which is
                // logged and leaves TripleDes unset.
                var base64String = Convert.FromBase64String(EncryptionKey);
                TripleDes = new TripleDES(base64String, bytes);
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "LoadEventDefinitions", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
        }

        #endregion Constructors

        #region Enums

        /// <summary>
        /// Levels run from All = 0 to Exception = 5, and each alias shares its target's value, so
        /// Warning equals Medium (2) and Fatal equals Critical (4); WriteLogFile compares these
        /// numbers with the configured level.
        /// </summary>
        public enum DebugLevel
        {
            All,
            Low,
            Medium,
            High,
            Critical,
            Exception,
            Trace = All, Verbose = All, FunctionParameters = All,
            Level1 = Low, Info = Low, Information = Low, Informational = Low, Normal = Low,
            Level2 = Medium, Warning = Medium,
            Error = High, Minimal = High,
            Level4 = Critical, Fatal = Critical,
            Level5 = Exception, Exceptions = Exception, SystemErrorLog = Exception
        }

        #endregion

        #region Classes

        //Region to hold information about controllers
        public class ControllerProperties
        {
            public string ControllerName { get; set; }
            public string Description { get; set; }
            public string Timezone { get; set; }
            /// <summary>
            /// WriteLogFile splits this on dots and takes the third segment as the controller
            /// number in log names, and PerformMessageDecoration appends .RD01, .RD02 or .DR01 to
            /// it to form reader and door addresses.
            /// </summary>
            public string ControllerAddress { get; set; }
            public string DoorModeTime { get; set; }
            public string IpAddress { get; set; }
            public string MacAddress { get; set; }
            public string ModelName { get; set; }
            public string BuildDate { get; set; }
            public string FirmwareVersion { get; set; }
            public string HostName { get; set; }
            public string AdminPassword { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// Closed and set to null by the HereIAm sweep when the controller reaches its
            /// missed-HereIAm tolerance.
            /// </summary>
            public Socket CurrentSocket { get; set; }
            public byte[] ControllerEncryptionKey { get; set; }
            public DataTable PendingBatchesForController { get; set; }

            /// <summary>
            /// Holds name of the file currently being processed for the controller
            /// </summary>
            public string ControllerCurrentFileName { get; set; }

            /// <summary>
            /// Holds the momentary command name that is currently processing for the controller
            /// </summary>
            public string ControllerCurrentMomentaryCommandName { get; set; }
            public bool IsTemporaryOffline { get; set; }

            public TimeZoneInfo TimeZoneInfo { get; set; }

            /// <summary>
            /// Incremented by each sweep that finds the controller silent and reset to 0 by a sweep
            /// that finds it on time; reaching TolerateHereIAmCount exactly is what triggers the
            /// disconnect.
            /// </summary>
            public int HereIAmMissedCount { get; set; }
            public string ExtDoorModeTime { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on, 3 for user off, 5 for user on
            /// </summary>
            public int DoorForcedAlarm { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on
            /// </summary>
            public int DotlAlarm { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on, 3 for user off, 5 for user on
            /// </summary>
            public int TamperSwitchAlarm { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on
            /// </summary>
            public int AcFailureAlarm { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on
            /// </summary>
            public int BatteryFailureAlarm { get; set; }

            /// <summary>
            /// holds 0 for closed, 1 for open
            /// </summary>
            public int DoorOpened { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on
            /// </summary>
            public int Rqe { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on, 3 for user off, 5 for user on
            /// </summary>
            public int DoorSwitchAlarm { get; set; }

            /// <summary>
            /// holds 0 for off, 1 for on, 3 for user off, 5 for user on
            /// </summary>
            public int RqeSwitchAlarm { get; set; }

            public bool ShowInvalidCardData { get; set; }

            public DateTime LastHereIAmTime { get; set; }              
            /// <summary>
            /// The sweep measures silence from LastMessageReceivedTime, so any message counts, and
            /// the reconnect task stops once this moves past the task's start time.
            /// </summary>
            public DateTime LastMessageReceivedTime { get; set; }

            public int ScheduleId { get; set; }

            /// <summary>
            /// Holds the here iam time received in HereIAm message
            /// </summary>
            public int HereIAmInterval { get; set; }

            /// <summary>
            /// Holds number of here iam misses
            /// </summary>
            public int TolerateHereIAmCount { get; set; }

            /// <summary>
            /// The reconnect task sleeps ContactControllerInterval seconds between attempts and
            /// makes at most ContactControllerLimit attempts; with a limit of 0 the loop makes no
            /// attempt at all.
            /// </summary>
            public int ContactControllerInterval { get; set; }
            public int ContactControllerLimit { get; set; }

            public int TimeSyncScheduleHour { get; set; }
            /// <summary>
            /// Set true by the reconnect task while it runs so sweeps leave this controller alone,
            /// and set false again when the task ends or fails.
            /// </summary>
            public bool SkipHereIAmCheck { get; set; }
        }

        #region controllerexecutionproperties class

        /// <summary>
        /// Per-controller acknowledgement state: GetAcknowledgementFromController copies CommandId,
        /// waits until it becomes null, then looks for that id among the comma-separated entries of
        /// PassedCommands, which must not be null at that point.
        /// </summary>
        public class ControllerExecutionProperties
        {
            /// <summary>
            /// Holds the BatchItemId for which execution report is being generated
            /// </summary>
            public string CommandId { get; set; }

            /// <summary>
            /// Holds passed commands responses
            /// </summary>
            public StringBuilder PassedCommands { get; set; }

            /// <summary>
            /// Holds failed commands responses
            /// </summary>
            public StringBuilder FailedCommands { get; set; }
        }

        #endregion controllerexecutionproperties class

        #region batchprocessingdetails class

        /// <summary>
        /// One entry for BatchQueue, naming the batch and flagging whether its commands are to be
        /// generated and whether they are to be executed.
        /// </summary>
        public class BatchProcessingDetails
        {
            public string BatchId { get; set; }
            public bool GenerateCommands { get; set; }
            public bool ExecuteCommands { get; set; }
        }

        #endregion batchprocessingdetails class

        #region MaintenanceTasks

        /// <summary>
        /// Owns two System.Timers timers whose Elapsed handlers run on thread-pool threads, so the
        /// sweep and the daily cleanup run alongside the service's other threads and share the
        /// MiriVel instance passed in.
        /// </summary>
        public class MaintenanceTasks
        {
            private Timer _tmrCheckHereIAm;
            private Timer _tmrExecuteDailyTasks;
            private readonly MiriVel _objMiriVel;

            public MaintenanceTasks(MiriVel objMiriVel)
            {
                _objMiriVel = objMiriVel;
            }

            public void Start()
            {
                // Start timer to check HereIAm status every HereIAmCheckFrequency seconds.
                _tmrCheckHereIAm = new Timer(_objMiriVel.HereIAmCheckFrequency * 1000);
                // For example, a frequency of 30 gives a 30000 ms interval; a frequency of 0 or
                // less makes the Timer constructor throw ArgumentException, since the interval
                // must be positive.
                _tmrCheckHereIAm.Elapsed += new ElapsedEventHandler(CheckControllerHereIam);
                _tmrCheckHereIAm.Enabled = true;

                // Hook up a timer to Execute daily tasks to delete old log files and faield batches in database.
                _tmrExecuteDailyTasks = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
                _tmrExecuteDailyTasks.Elapsed += new ElapsedEventHandler(ExecuteDailyTasks);
                _tmrExecuteDailyTasks.Enabled = true;
                // Cleanup also runs once right away, because the daily timer's first tick comes
                // only a full day after Start.
                DeleteOldLogFiles();
                DeleteFailedBatches();
            }

            private void CheckControllerHereIam(object source, ElapsedEventArgs e)
            {

                try
                {
                    // The timer is stopped during the sweep so a slow pass, such as one that
                    // closes sockets, cannot overlap the next tick; it restarts only after every
                    // controller has been checked.
                    _tmrCheckHereIAm.Enabled = false;
                    // ToList takes a snapshot because CheckControllerList can remove ids from
                    // ConnectedControllers, and removing from a List while enumerating it would
                    // throw InvalidOperationException.
                    _objMiriVel.ConnectedControllers.ToList().ForEach(CheckControllerList);
                    _tmrCheckHereIAm.Enabled = true;

                }
                catch (Exception ex)
                {
                    _objMiriVel.WriteLogFile("0", string.Format("Exception in method{0} with error{1}", "CheckControllerHereIam", ex), MiriVel.DebugLevel.Exception, _objMiriVel.ConfiguredLoggingLevel);
                    // Sends identifier 121 with the failing method name in slot 4 and the log
                    // folder path in slot 5, the same shape the other catch blocks in
                    // MaintenanceTasks send.
                    _objMiriVel.NotifySdServer(null, 121, new List<string>() { "", "", "", "", "CheckControllerHereIam", @"\\"+_objMiriVel.LogFolderName+@"\"+_objMiriVel.EdgeandSDService+@"\"});
                }
           }

            private void CheckControllerList(string strControllerId)
            {
                try
                {
                    
                        // ControllerPropertiesList is indexed directly, so an id in
                        // ConnectedControllers without an entry throws KeyNotFoundException, which
                        // the catch below logs and reports.
                        if (!_objMiriVel.ControllerPropertiesList[strControllerId].SkipHereIAmCheck)
                        {
                            // Example: with a HereIAmInterval of 60, 66 seconds of silence gives
                            // 66 - 5 = 61 > 60 and counts as a miss, while 64 seconds gives 59 and
                            // resets the miss count.
                            var dtLastNow = DateTime.Now - _objMiriVel.ControllerPropertiesList[strControllerId].LastMessageReceivedTime;
                            //5 is also a part of HereIAm interval, so we must add 5 seconds as tolerance to understand whether actually the Controller has sent HereIAm
                            if ((dtLastNow.TotalSeconds - 5 > _objMiriVel.ControllerPropertiesList[strControllerId].HereIAmInterval))
                            {
                                _objMiriVel.ControllerPropertiesList[strControllerId].HereIAmMissedCount += 1;
                                // Equality, not >=, means the drop happens on the miss that brings
                                // the count to the tolerance; with a tolerance of 3 the controller
                                // is dropped on the third consecutive missed sweep, while misses 1
                                // and 2 each make one contact attempt.
                                if (_objMiriVel.ControllerPropertiesList[strControllerId].HereIAmMissedCount ==
                                    _objMiriVel.ControllerPropertiesList[strControllerId].TolerateHereIAmCount)
                                {
                                    // Identifier 111 is sent with the controller id in slot 0
                                    // before the socket is closed and the id removed from
                                    // ConnectedControllers.
                                    _objMiriVel.NotifySdServer(DateTime.Now.ToString(), 111, new List<string> () { strControllerId, "", "", "", "", "" });
                                    _objMiriVel.ConnectedControllers.Remove(strControllerId);
                                    if (_objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket != null)
                                    {
                                        _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket.Close();
                                        _objMiriVel.ControllerPropertiesList[strControllerId].CurrentSocket = null;
                                    }
                                    _objMiriVel.WriteLogFile(strControllerId, "HereIAm not received. Socket connection with controller is closed by EdgeService", DebugLevel.Critical, _objMiriVel.ConfiguredLoggingLevel);

                                    // Reconnection runs on its own task so the sweep does not
                                    // block for the retry sleeps; the timer handler returns while
                                    // the attempts continue.
                                    Task.Factory.StartNew(() =>
                                    {
                                        try
                                        {
                                            // While this flag is set, later sweeps skip the
                                            // controller, so its miss count stays at the tolerance
                                            // until the task ends.
                                            _objMiriVel.ControllerPropertiesList[strControllerId].SkipHereIAmCheck = true;
                                            var taskStartTime = DateTime.Now;

                                            var noOfRetries = 0;
                                            if (_objMiriVel.ControllerPropertiesList.ContainsKey(strControllerId))
                                            {
                                                // Example: a limit of 3 and an interval of 10 gives
                                                // at most three contact attempts about ten seconds
                                                // apart; the loop ends early once the controller is
                                                // back in ConnectedControllers or has sent any
                                                // message since the task began.
                                                while (_objMiriVel.ControllerPropertiesList[strControllerId].ContactControllerLimit != noOfRetries)
                                                {
                                                    if (!_objMiriVel.ConnectedControllers.Contains(strControllerId))
                                                    {
                                                        if (_objMiriVel.ControllerPropertiesList[strControllerId].LastMessageReceivedTime >= taskStartTime)
                                                        {
                                                            break;
                                                        }
                                                        _objMiriVel.ConnectToController(strControllerId, _objMiriVel.ControllerPropertiesList[strControllerId].IpAddress);
                                                        noOfRetries++;
                                                        Thread.Sleep(_objMiriVel.ControllerPropertiesList[strControllerId].ContactControllerInterval * 1000);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                                // Re-enables checks whether or not the controller
                                                // came back; if it is still silent, the next sweep
                                                // raises the miss count past the tolerance, the
                                                // equality test fails, and each later sweep makes a
                                                // single contact attempt instead.
                                                _objMiriVel.ControllerPropertiesList[strControllerId].SkipHereIAmCheck = false;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _objMiriVel.ControllerPropertiesList[strControllerId].SkipHereIAmCheck = false;
                                            _objMiriVel.WriteLogFile("0", string.Format("Exception in method{0} with error{1}", "CheckControllerList", ex), MiriVel.DebugLevel.Exception, _objMiriVel.ConfiguredLoggingLevel);
                                        }
                                        
                                    });
                                    
                                }
                                else
                                {
                                    // Try connecting once even before missing our tolerance count.
                                    _objMiriVel.ConnectToController(strControllerId, _objMiriVel.ControllerPropertiesList[strControllerId].IpAddress);
                                    _objMiriVel.WriteLogFile(strControllerId,
                                        "HereIAm not received, but tolerated by EdgeService",
                                        DebugLevel.Low, _objMiriVel.ConfiguredLoggingLevel);
                                }
                            }
                            else
                            {
                                // To make sure that status message is sent when controller reconnects after some time
                                _objMiriVel.ControllerPropertiesList[strControllerId].HereIAmMissedCount = 0;
                            }
                        }
                    
                   
                }
                catch (Exception ex)
                {
                    _objMiriVel.WriteLogFile("0", string.Format("Exception in method{0} with error{1}", "CheckControllerList", ex), MiriVel.DebugLevel.Exception, _objMiriVel.ConfiguredLoggingLevel);
                    _objMiriVel.NotifySdServer(null, 121, new List<string>() {"", "", "", "", "CheckControllerList", @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandSDService + @"\" });
                }
            }

            /// <summary>
            /// Handler for the daily tick; each cleanup method catches its own exceptions, so a
            /// failure in one does not stop the other.
            /// </summary>
            private void ExecuteDailyTasks(object source, ElapsedEventArgs e)
            {
                DeleteOldLogFiles();
                DeleteFailedBatches();
            }

            private void DeleteFailedBatches()
            {
                try
                {
                    // Each parameter is a string array of name, SQL type name and value, with the
                    // value already converted to text; the procedure receives the status "Failed"
                    // and the preserve-day count.
                    var parameters = new List<Array>
                                         {
                                             new[] {"@sStatus", "NVarChar", "Failed"},
                                             new[] {"@iDays", "Int", _objMiriVel.FailedBatchPreserveDays.ToString(CultureInfo.InvariantCulture)}
                                         };
                    _objMiriVel.DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_DeleteOldBatches", parameters);
                }
                catch (Exception ex)
                {
                    _objMiriVel.WriteLogFile("0", string.Format("Exception in method{0} with error{1}", "DeleteFailedBatches", ex), DebugLevel.Exception, _objMiriVel.ConfiguredLoggingLevel);
                    _objMiriVel.NotifySdServer(null, 121, new List<string>() {"", "", "", "", "DeleteFailedBatches", @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandSDService + @"\" });
                }
            }

            private void DeleteOldLogFiles()
            {
                try
                {
                    var isFilesDeleted = false;
                    // AllDirectories covers the Edge-SD and per-controller subfolders WriteLogFile
                    // writes to; a missing log folder throws DirectoryNotFoundException, which is
                    // logged and reported below.
                    var logfiles = Directory.GetFiles(Path.Combine(_objMiriVel.LocalFileGenerationPath, _objMiriVel.LogFolderName), "*.log", SearchOption.AllDirectories);
                    foreach (var logfile in logfiles)
                    {
                        // Subtracting the midnight of the last write date from now gives whole
                        // elapsed days; with 7 preserve days, a file last written 8 calendar days
                        // ago has Days = 8 and is deleted, while one written 7 days ago is kept.
                        var modifiedDays = DateTime.Now - File.GetLastWriteTime(logfile).Date;
                        if (modifiedDays.Days > _objMiriVel.DaysToPreserveLogFiles)
                        {
                            File.Delete(logfile);
                            isFilesDeleted = true;
                        }
                    }
                    // Identifier 177 is sent once per run, and only when at least one file was
                    // removed.
                    if (isFilesDeleted)
                    {
                        _objMiriVel.NotifySdServer(null, 177, new List<string>() {"", "", "", "", "", ""});
                    }
                }
                catch (Exception ex)
                {
                    _objMiriVel.WriteLogFile("0", string.Format("Exception in method{0} with error{1}", "DeleteOldLogFiles", ex), DebugLevel.Exception, _objMiriVel.ConfiguredLoggingLevel);
                    _objMiriVel.NotifySdServer(null, 121, new List<string>() {"", "", "", "", "DeleteOldLogFiles", @"\\" + _objMiriVel.LogFolderName + @"\" + _objMiriVel.EdgeandSDService + @"\" });
                }
            }
        }
        #endregion
        #endregion Classes

        #region Methods

        #region PublicMethods

        #region SendCustomizedEvents

        /// <summary>
        /// Loads the naming rows for CurrentBatchId, so that must be set first; the result replaces
        /// any table loaded for an earlier batch and feeds the {Desc} and {ItemDesc} substitutions.
        /// </summary>
        public void LoadBatchNamingInformation()
        {
            var parameters = new List<Array> { new[] { "@iBatchID", "Int", CurrentBatchId } };
            _dtBatchNamingInformation = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetBatchNamingInformation", parameters);
        }

        #endregion SendCustomizedEvents

        #region GetWeekOfMonth

        /// <summary>
        /// Delegates with CurrentCulture, so the first day of the week and the week rule come from
        /// the thread's culture.
        /// </summary>
        public int GetWeekNumberOfMonth(DateTime date)
        {
            return GetWeekNumberOfMonth(date, CultureInfo.CurrentCulture);
        }

        #endregion GetWeekOfMonth

        #region GetConfigurations

        public void GetConfigurations(TelmeRa objDataAccessLayer)
        {
            try
            {
                // The data layer is stored before any query because GetRegistryValue and
                // GetResourceString, called further down, reach the database through
                // DataAccessLayer.
                DataAccessLayer = objDataAccessLayer;
                // Only row 0 is read; an empty result leaves every setting at its previous value
                // and logs a Critical line.
                using (var dtConfigurations = objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetConfigurations"))
                {
                    if (dtConfigurations.Rows.Count > 0)
                    {
                        TorvodorEdgeserviceIpAddress = dtConfigurations.Rows[0]["EC_TorvodorEdgeServiceIPAddress"].ToString();
                        // Convert.ToInt32 throws on a DBNull column, which skips the remaining
                        // assignments as well as the customized-event flag and resource names
                        // after this block; the catch then logs the error.
                        TorvodorEdgeCommunicationPort = Convert.ToInt32(dtConfigurations.Rows[0]["EC_TorvodorEdgeServiceCommunicationPort"]);
                        RetryConnectionWaitSeconds = Convert.ToInt32(dtConfigurations.Rows[0]["EC_RetryConnectionLoopMilliSeconds"]);
                        SdServerCommunicationPort = Convert.ToInt32(dtConfigurations.Rows[0]["EC_SDServerCommunicationPort"]);
                        ConfiguredLoggingLevel = Convert.ToInt16(dtConfigurations.Rows[0]["EC_DebugLoggingLevel"]);
                        ControllerResponseLoopMilliseconds = Convert.ToInt32(dtConfigurations.Rows[0]["EC_ControllerResponseLoopMilliSeconds"]);
                        ControllerResponseWaitMilliseconds = Convert.ToInt32(dtConfigurations.Rows[0]["EC_ControllerResponseWaitMilliSeconds"]);
                        HereIAmInterval = Convert.ToInt32(dtConfigurations.Rows[0]["EC_HereIAmIntervalMilliSeconds"]);
                        var encryptionMode = dtConfigurations.Rows[0]["EC_EncryptionMode"].ToString();
                        // Encryption is on only for the exact text "1"; any other value turns it
                        // off.
                        PerformEncryption = encryptionMode == "1"? true: false;
                        EncryptionKey = dtConfigurations.Rows[0]["EC_EncKey"].ToString();
                        SharedSeed = dtConfigurations.Rows[0]["EC_Seed"].ToString();
                        DaysToPreserveLogFiles = Convert.ToInt32(dtConfigurations.Rows[0]["EC_LogPreserveDays"]);
                        FailedBatchesDisplayInterval = Convert.ToInt32(dtConfigurations.Rows[0]["EC_FailedBatchesDisplayInterval"]);
                        FailedBatchPreserveDays = Convert.ToInt32(dtConfigurations.Rows[0]["EC_FailedBatchPreserveDays"]);
                        MaxLengthOfPendingConnectionsQueue = Convert.ToInt16(dtConfigurations.Rows[0]["EC_MaxPendingConnectionsAllowed"]);
                        MaxByteLength = Convert.ToInt32(dtConfigurations.Rows[0]["EC_MaxByteLength"]);
                        EventLogSourceName = dtConfigurations.Rows[0]["EC_EventLogSourceName"].ToString();
                        HereIAmCheckFrequency = Convert.ToInt32(dtConfigurations.Rows[0]["EC_TolerateHereIAmCount"]);
                        BatchExecutionDelaySeconds = Convert.ToInt32(dtConfigurations.Rows[0]["EC_BatchExecutionDelaySeconds"]);
                        ContactControllerPort = Convert.ToInt32(dtConfigurations.Rows[0]["EC_ContactControllerPort"]);
                        // GetRegistryValue reads these from the database, not the Windows
                        // registry, and returns an empty string on failure, so IPv6 stays off when
                        // the value cannot be read.
                        var ipV6Mode = GetRegistryValue("IPV6mode", "SDServer");
                        IsIPV6Enabled = ipV6Mode == "1" ? true : false;
                        MachineName = GetRegistryValue("RemoteIP", "SDServer");
                        CardType = Convert.ToInt32(dtConfigurations.Rows[0]["EC_Card_Type"]);
                    }
                    else
                    {
                        WriteLogFile("", "Configurations not available in table", DebugLevel.Critical, ConfiguredLoggingLevel);
                    }
                }
                var isSendCustomizedEvents = GetRegistryValue("SendCustomizedEvents", "SDServer");
                boolSendCustomizedEvents = isSendCustomizedEvents == "1";
                // Both names come from the same resource lookup; an id with no row leaves the name
                // as an empty string.
                EdgeShortName = GetResourceString("3870");
                EdgeFullName = GetResourceString("3871");
                WriteLogFile("", "All configurations fetched from Database", DebugLevel.Low, ConfiguredLoggingLevel);
            }
            catch (Exception ex)
            {
                // Level 0 is passed here so the error is written whatever ConfiguredLoggingLevel
                // holds, since it may not have been loaded yet.
                WriteLogFile("", string.Format("Unexpected exception in GetConfigurations(): {0}", ex), DebugLevel.Exception, 0);
            }
        }

        #endregion GetConfigurations

        //UpdateControllerStatus is wrapper to call SP to update status
        public void UpdateControllerStatus(string strControllerId, string strStatus)
        {
            // Values go in as strings tagged Int; there is no try block, so a database failure
            // propagates to the caller, and in PerformMessageDecoration its catch then drops the
            // whole message.
            var parameters = new List<Array>
                                 {
                                     new[] {"@iControllerId", "Int", strControllerId},
                                     new[] {"@iStatus", "Int", strStatus}
                                 };
            DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateControllerStatus", parameters);
            WriteLogFile("", "Updated controller(id " + strControllerId + ") online status to " + strStatus, DebugLevel.Low, ConfiguredLoggingLevel);
        }

        /// <summary>
        /// Reads the cached properties for this controller; an id missing from
        /// ControllerPropertiesList throws KeyNotFoundException to the caller before anything is
        /// written.
        /// </summary>
        public void UpdateControllerProperties(string strControllerId)
        {
            var parameters = new List<Array>
                                 {
                                     new[] {"@iControllerId", "Int", strControllerId},
                                     new[] {"@sFirmwareVersion", "NVarChar", ControllerPropertiesList[strControllerId].FirmwareVersion},
                                     new[] {"@sBuildDate", "NVarChar", ControllerPropertiesList[strControllerId].BuildDate},
                                     new[] {"@sModel", "NVarChar", ControllerPropertiesList[strControllerId].ModelName},
                                     new[] {"@iHereIAm", "Int", ControllerPropertiesList[strControllerId].HereIAmInterval.ToString()},
                                     new[] {"@sHostName", "NVarChar", ControllerPropertiesList[strControllerId].HostName}
                                 };
            DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateControllerProperties", parameters);
            WriteLogFile(strControllerId, "Updated controller properties. Firmwareversion: "+ ControllerPropertiesList[strControllerId].FirmwareVersion + " BuildDate: "+ ControllerPropertiesList[strControllerId].BuildDate 
                                            +" Model: " +ControllerPropertiesList[strControllerId].ModelName+ " HereIAm: " +ControllerPropertiesList[strControllerId].HereIAmInterval+" HostName: " +ControllerPropertiesList[strControllerId].HostName, 
                                            DebugLevel.Low, ConfiguredLoggingLevel);
        }

        public void UpdateLastAccessDetails(string strUniqueId, string strControllerId, string strDateTime)
        {
            // Expects a time HH:mm:ss, four more characters, a separator and a date MM/dd/yyyy;
            // removing the four characters at index 8 leaves the time in characters 0 to 7 and the
            // date in 9 to 18, so the input needs at least 23 characters.
            strDateTime = strDateTime.Remove(8, 4);
            var strTime = strDateTime.Substring(0, 8);
            var strDate = strDateTime.Substring(9, 10);
            // The format info supplies a month-first date with slash separators, so the parse
            // follows that layout rather than the current culture's date order.
            var mydateinfo = new DateTimeFormatInfo { ShortDatePattern = "MM/dd/yyyy", ShortTimePattern = "HH:mm:ss", DateSeparator = "/" };
            var dtDateTime = Convert.ToDateTime(strDate + " " + strTime, mydateinfo);
            // The access address is the controller address with .DR01 appended, the same door
            // address PerformMessageDecoration builds.
            var parameters = new List<Array>
                                 {
                                     new[] {"@iUniqueId", "Int", strUniqueId},
                                     new[] {"@AccessDateTime", "NVarChar", dtDateTime.ToString("yyyy-MM-dd HH:mm:ss")},
                                     new[] {"@AccessName", "NVarChar", ControllerPropertiesList[strControllerId].ControllerName},
                                     new[] {"@AccessAddress", "NVarChar", ControllerPropertiesList[strControllerId].ControllerAddress + ".DR01"}
                                 };
            DataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_UpdateLastAccessDetails", parameters);
            WriteLogFile(strControllerId, "Updated last access details. access date time: " + dtDateTime.ToString("dd-MMM-yy hh:mm:ss tt") + 
                " AccessName: " + ControllerPropertiesList[strControllerId].ControllerName + 
                " AccessAddress: " + ControllerPropertiesList[strControllerId].ControllerAddress + ".DR01", DebugLevel.Low, ConfiguredLoggingLevel);
        }

        public void ConnectToController(string strControllerId, string strIpAddress)
        {
            // Runs on a background task and returns at once; the caller learns nothing of the
            // outcome, which is only logged at Low level.
            Task.Factory.StartNew(() =>
            {
                Socket sender = null;
                try
                {
                    var hostEntry = Dns.GetHostAddresses(strIpAddress);
                    // Only the first resolved address is tried, and the socket below is IPv4, so
                    // the contact succeeds only when that first address is IPv4.
                    var address = hostEntry[0];
                    var endPoint = new IPEndPoint(address, ContactControllerPort);
                    WriteLogFile("", "Contacting Controller - " + strControllerId + " IP: " + address + " Port: " + ContactControllerPort, DebugLevel.Low, ConfiguredLoggingLevel);
                    //Create a socket, Specify the type AF_INET for internet protocol version 4 (IPv4)
                    sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sender.Connect(endPoint);
                    if (sender.Connected)
                    {
                        // Copies the ten characters of the literal one by one into bytes, which
                        // equals their ASCII encoding; the message is sent once and the socket
                        // disposed without reading any reply.
                        var msg = new byte[10];
                        for (var i = 0; i < 10; i++)
                        {
                            msg[i] = Convert.ToByte("0045;0010;".ToString().ToCharArray()[i]);
                        }
                        sender.Send(msg);
                        WriteLogFile("", "Contacted Controller - " + strControllerId, DebugLevel.Low, ConfiguredLoggingLevel);
                    }
                    sender.Dispose();
                }
                catch
                {
                    // Every failure, from name resolution through send, ends here; the socket is
                    // disposed if it was created and the failure is logged at Low level.
                    if (sender != null)
                    {
                        sender.Dispose();
                    }
                    WriteLogFile("", "Contact Controller failed for " + strControllerId, DebugLevel.Low, ConfiguredLoggingLevel);
                }
            });
        }

        /// <summary>
        /// Returns the first column of the first row, or an empty string when the query fails or
        /// returns no rows, because the IndexOutOfRangeException is caught and logged; a DBNull
        /// value also converts to an empty string.
        /// </summary>
        public string GetMiscProperty(string strName)
        {
            try
            {
                var parameters = new List<Array> { new[] { "@sName", "NVarChar", strName } };
                var misc = DataAccessLayer.GetDataSetByCommand("Edge_SP_MiscProperties", parameters);
                return Convert.ToString(misc.Rows[0][0]);
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "GetMiscProperty", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
            return "";
        }

        /// <summary>
        /// Uses the cipher built in LoadEventDefinitions, the same one that encrypts SD server
        /// traffic.
        /// </summary>
        public string GetDecryptedPassword(string strEncryptedPassword)
        {
            return TripleDes.Decrypt(strEncryptedPassword);
        }

        /// <summary>
        /// Same lookup-and-default pattern as GetMiscProperty, keyed by unique id through
        /// Edge_SP_GetHostId.
        /// </summary>
        public string GetHostId(string strUniqueId)
        {
            try
            {
                var parameters = new List<Array> { new[] { "@iUniqueId", "Int", strUniqueId } };
                var hostId = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetHostId", parameters);
                return Convert.ToString(hostId.Rows[0][0]);
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "GetHostId", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
            return "";
        }
        #region GetRegistryValue

        /// <summary>
        /// Despite its name this reads a setting from the database through
        /// Edge_SP_GetRegistryValue, keyed by property and application names; failures and missing
        /// rows return an empty string.
        /// </summary>
        public string GetRegistryValue(string strProperty, string strApplication)
        {
            try
            {
                var parameters = new List<Array>
                                 { 
                                     new[] { "@sName", "NVarChar", strProperty }, 
                                     new[] { "@sApplication", "NVarChar", strApplication } 
                                 };
                var regValue = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetRegistryValue", parameters);
                return Convert.ToString(regValue.Rows[0][0]);
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "GetRegistryValue", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
            return "";
        }

        #endregion

        #region GetResourceString

        /// <summary>
        /// Looks up a text by resource id in the database, returning an empty string when it is
        /// missing or the query fails.
        /// </summary>
        public string GetResourceString(string strResourceId)
        {
            try
            {
                var parameters = new List<Array>{ new[] { "@ResourceId", "NVarChar", strResourceId } };
                var resResource = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetResourceString", parameters);
                return Convert.ToString(resResource.Rows[0][0]);
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "GetResourceString", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
            return "";
        }

        #endregion

        #region GetAcknowledgementFromController

        /// <summary>
        /// Waits until the controller's acknowledgement has cleared its current CommandId: SUCCESSFUL when the command passed, FAILED when it failed, TIMEOUT when no answer came in ControllerResponseWaitMilliseconds
        /// </summary>
        public string GetAcknowledgementFromController(string strControllerId)
        {
            // Throws KeyNotFoundException when no execution entry exists for this controller.
            var objExecutionProperties = ControllerBatchExecutionPropertiesList[strControllerId];
            // The id is copied because the loop waits for CommandId to become null, after which
            // only this copy identifies the command.
            var strCommandId = objExecutionProperties.CommandId;
            var intWaitedMilliseconds = 0;
            while (objExecutionProperties.CommandId != null)
            {
                // Example: with a wait of 5000 ms and a step of 500 ms, the loop sleeps up to ten
                // times and returns TIMEOUT on the next check, about five seconds in.
                if (intWaitedMilliseconds >= ControllerResponseWaitMilliseconds)
                {
                    return "TIMEOUT";
                }
                Thread.Sleep(ControllerResponseLoopMilliseconds);
                intWaitedMilliseconds += ControllerResponseLoopMilliseconds;
            }
            // The copied id must appear as a whole comma-separated entry in PassedCommands; an id
            // found only in FailedCommands, or nowhere, yields FAILED.
            return objExecutionProperties.PassedCommands.ToString().Split(',').Contains(strCommandId) ? "SUCCESSFUL" : "FAILED";
        }

        #endregion

        #region Encryption decryption

        /// <summary>
        /// Called by NotifySdServer on every outgoing message, before padding and sending.
        /// </summary>
        public string EncryptMessage(string data)
        {
            return TripleDes.Encrypt(data);
        }

        public string DecryptMessage(string data)
        {
            return TripleDes.Decrypt(data);
        }

        #endregion

        #endregion PublicMethods
        #region Utilities

        #region WriteLogFile

        /// <summary>
        /// Writes the message to the EdgeService, SDService or controller log file when its level reaches the configured logging level
        /// </summary>
        public void WriteLogFile(string strControllerId, string strMessage, DebugLevel loggingLevel, short srtConfiguredLoggingLevel = 0)
        {
            try
            {
                // Messages below the configured level are dropped: with a configured level of 3,
                // Low (1) and Medium (2) are skipped while High, Critical and Exception are
                // written; the default of 0 writes everything.
                var intLoggingLevel = (int)loggingLevel;
                if (intLoggingLevel < srtConfiguredLoggingLevel)
                {
                    return;
                }

                var strTimeStamp = DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss.fff");
                // Critical entries are wrapped in line breaks and Exception entries in extra
                // carriage returns, which sets them off from neighbouring lines; other levels show
                // the enum name, which for aliased values is whichever name ToString picks.
                switch (loggingLevel)
                {
                    case DebugLevel.Critical:
                        strMessage = "\r\n" + strTimeStamp + "- (Critical) : " + strMessage + "\r\n";
                        break;
                    case DebugLevel.Exception:
                        strMessage = "\r\r\n" + strTimeStamp + "- (Exception) : " + strMessage + "\r\r\n";
                        break;
                    default:
                        strMessage = strTimeStamp + " - (" + loggingLevel + ") : " + strMessage;
                        break;
                }
                Debug.IndentLevel = 0;

                // File.WriteAllText and File.Open do not create folders, so the log folder and its
                // subfolders must already exist; otherwise the write throws and the error goes to
                // the event log.
                var strBasePath = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
                string strLogFolder;
                string strLogFileName;
                string strDescription;
                // Id "0" and the EdgeandSDService name both route to the Edge-SD subfolder, an
                // empty id to the log folder itself, and any other id to a per-controller folder;
                // names end with the date in ddMMMyyyy form, so a new file starts each day.
                if (strControllerId == "0" || strControllerId == EdgeandSDService)
                {
                    strLogFolder = Path.Combine(strBasePath, LogFolderName, EdgeandSDService);
                    strLogFileName = EdgeandSDService + "-" + DateTime.Now.ToString("ddMMMyyyy") + ".log";
                    strDescription = "Description: Logs related to communication between Velocity Edge EVO Service and SDService.";
                }
                else if (strControllerId == "")
                {
                    strLogFolder = Path.Combine(strBasePath, LogFolderName);
                    strLogFileName = "EdgeService-" + DateTime.Now.ToString("ddMMMyyyy") + ".log";
                    strDescription = "Description: Logs related to Velocity Edge EVO service alone.";
                }
                else
                {
                    var strControllerNumber = string.Empty;
                    if (ControllerPropertiesList != null && ControllerPropertiesList.ContainsKey(strControllerId))
                    {
                        // Example: an address of 1.2.7 gives 7, so the folder and file start with
                        // EdgeService-Controller(7); an id not in the list gives
                        // EdgeService-Controller(), and an address with fewer than three segments
                        // throws and goes to the event log.
                        strControllerNumber = ControllerPropertiesList[strControllerId].ControllerAddress.Split('.')[2];
                    }
                    strLogFolder = Path.Combine(strBasePath, LogFolderName, EdgeandController + strControllerNumber + ")");
                    strLogFileName = EdgeandController + strControllerNumber + ")-" + DateTime.Now.ToString("ddMMMyyyy") + ".log";
                    strDescription = "Description: Logs related to communication between Edge EVO Controller(" + strControllerId + ") and Velocity Edge EVO Service.";
                }

                var strLogFilePath = Path.Combine(strLogFolder, strLogFileName);
                lock (_lockLogfile)
                {
                    // The description and build number header is written only when the file does
                    // not exist yet, that is, once per file per day.
                    if (!new FileInfo(strLogFilePath).Exists)
                    {
                        File.WriteAllText(strLogFilePath, strDescription + Environment.NewLine + "Build No: " + Application.ProductVersion + Environment.NewLine);
                    }

                    // A named, auto-reset handle created signaled lets one holder through at a
                    // time across every process opening the same name; Set below releases it for
                    // the next writer.
                    var waitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, "7269DAEE-8069-47D5-81D0-14D22A337DB5");
                    waitHandle.WaitOne();
                    try
                    {
                        using (var fileStream = File.Open(strLogFilePath, FileMode.Append, FileAccess.Write))
                        using (var writer = new StreamWriter(fileStream))
                        {
                            writer.WriteLine(strMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Append failures are written to the Windows event log, and the handle is
                        // still set afterward so other writers are not left waiting.
                        EventLog.WriteEntry(EventLogSourceName, "WriteLog has failed unexpectedly with error: " + ex, EventLogEntryType.Error);
                    }
                    waitHandle.Set();
                    waitHandle.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the append, such as building the path or writing the header,
                // land here; this overload records an Information entry.
                EventLog.WriteEntry(EventLogSourceName, "WriteLog has failed unexpectedly with error: " + ex);
            }
        }

        #endregion WriteLogFile

        #region Notify events to SDServer

        public void NotifySdServer(string strMessageTime, int intEdgeMessageIdentifier, List<string> lstEventParameters)
        {
            try
            {
                // Events are dropped silently while no SD server socket exists.
                if (SocketSdServer != null)
                {
                    lock (_lockSdServerObject)
                    {
                        // Decoration runs inside the lock, so any database lookups it makes hold
                        // up other notifiers until this send has been started.
                        var strMessage = PerformMessageDecoration(strMessageTime, intEdgeMessageIdentifier, lstEventParameters);

                        // An empty result means the event is hidden, suppressed by a missing batch
                        // name, or failed to build, and nothing is sent.
                        if (!string.IsNullOrEmpty(strMessage))
                        {
                            strMessage = EncryptMessage(strMessage);
                            // Frames are padded with spaces to 1000 characters; PadRight never
                            // truncates, so encrypted text over 1000 characters is sent at its
                            // full length.
                            var byteData = Encoding.ASCII.GetBytes(strMessage.PadRight(1000, ' '));
                            // BeginSend returns before the data is written; completion and later
                            // socket errors are handled in SendCallback.
                            SocketSdServer.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, SendCallback, SocketSdServer);
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // A socket error only flags the connection for reconnection; other errors are
                // logged.
                boolReconnectSDServer = true;
            }
            catch (Exception ex)
            {
                WriteLogFile("", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "NotifySDServer", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
        }

        /// <summary>
        /// Builds one comma-separated line: event text, event id, event type, time, address, alarm
        /// flag, level, each parameter in order, event category and visibility. It also rewrites
        /// entries of lstEventParameters in place, so callers see the changed list afterward.
        /// </summary>
        public string PerformMessageDecoration(string strMessageTime, int intEdgeMessageIdentifier, List<string> lstEventParameters)
        {
            try
            {
                #region FormNotifyMessage

                var strMessage = new StringBuilder();
                if (_dtEventDetails != null)
                {
                    // Only the first definition row for the identifier is used; an identifier with
                    // no row yields an empty result and nothing is sent.
                    var lstRows = _dtEventDetails.Select("EED_EdgeMessageIdentifier = " + intEdgeMessageIdentifier);
                    if (lstRows.Length > 0)
                    {
                        var row = lstRows[0];
                        var intVisibility = Convert.ToInt32(row["EED_Visibility"]);
                        // A visibility of 4 suppresses the event entirely.
                        if (intVisibility == 4)
                        {
                            return "";
                        }
                        var strEvent = row["EED_MessageExpression"].ToString();
                        var strEventDescription = row["EED_Description"].ToString();
                        if (boolSendCustomizedEvents && strEventDescription != "")
                        {
                            strEvent = strEventDescription;
                        }

                        // The named placeholders become %NAME% before string.Format because a
                        // brace item that is not a number makes Format throw FormatException; they
                        // are restored right after so the substitutions below can find them.
                        strEvent = strEvent.Replace("{CN}", "%CN%").Replace("{UFN}", "%UFN%").Replace("{ULN}", "%ULN%").Replace("{RN}", "%RN%").Replace("{Result}", "%Result%").
                            Replace("{Status}", "%Status%").Replace("{LoggingLevel}", "%LoggingLevel%").Replace("{Desc}", "%Desc%").Replace("{ItemDesc}", "%ItemDesc%").
                            Replace("{PreserveDays}", "%PreserveDays%").Replace("{OEMReason}", "%OEMReason%");

                        // Numbered items such as {0} and {1} take the matching parameter; an item
                        // number beyond the list length throws FormatException, which the catch
                        // logs before returning an empty string.
                        var x = string.Format(strEvent, lstEventParameters.ToArray());
                        strEvent = x;

                        strEvent = strEvent.Replace("%CN%", "{CN}").Replace("%UFN%", "{UFN}").Replace("%ULN%", "{ULN}").Replace("%RN%", "{RN}").Replace("%Result%", "{Result}").
                            Replace("%Status%", "{Status}").Replace("%LoggingLevel%", "{LoggingLevel}").Replace("%Desc%", "{Desc}").Replace("%ItemDesc%", "{ItemDesc}").
                            Replace("%PreserveDays%", "{PreserveDays}").Replace("%OEMReason%", "{OEMReason}");

                        var intVelocityEventId = Convert.ToInt32(row["EED_VelocityEventID"]);
                        var strEvnType = row["EED_EdgeEventType"].ToString();
                        var intIsAlarm = Convert.ToInt32(row["EED_IsAlarm"]);
                        var boolIsAlarm = intIsAlarm != 0;
                        var intLevel = Convert.ToInt32(row["EED_Level"]);
                        var strAddressType = row["EED_AddressType"].ToString();

                        var strControllerAddress = string.Empty;
                        var strReaderAddress = string.Empty;
                        var strSoftwareAddress = @"\\Edge.001";
                        var strDoorAddress = string.Empty;
                        var strControllerName = string.Empty;

                        // Parameter 0 is read as the controller id, so the list needs at least one
                        // entry; an empty id skips all controller, reader and door addressing,
                        // leaving those addresses empty.
                        var strControllerId = lstEventParameters[0];
                        if (!string.IsNullOrEmpty(strControllerId))
                        {
                            if (ControllerPropertiesList.ContainsKey(strControllerId))
                            {
                                // For event ids 85001 and 85011 the text of parameter 3, with its
                                // leading space, is removed from the event unless the controller
                                // has ShowInvalidCardData set.
                                if (intVelocityEventId == 85001 || intVelocityEventId == 85011)
                                {
                                    if (!ControllerPropertiesList[strControllerId].ShowInvalidCardData)
                                    {
                                        strEvent = strEvent.Replace(" " + lstEventParameters[3], "");
                                    }
                                }
                                strControllerName = ControllerPropertiesList[strControllerId].ControllerName;
                                strControllerAddress = ControllerPropertiesList[strControllerId].ControllerAddress;
                                // Parameter 7 selects the reader: "0" gives .RD01, while any other
                                // value or a list of eight entries or fewer gives .RD02.
                                if (lstEventParameters.Count > 7 && lstEventParameters[7] == "0")
                                {
                                    strReaderAddress = strControllerAddress + ".RD01";
                                }
                                else
                                {
                                    strReaderAddress = strControllerAddress + ".RD02";
                                }

                                strDoorAddress = strControllerAddress + ".DR01";
                                strEvent = strEvent.Replace("{CN}", strControllerName);

                                // Parameter 1 is overwritten with the controller name, so the
                                // appended parameter list carries the name in that slot whatever
                                // the caller passed.
                                lstEventParameters[1] = strControllerName;
                            }
                            else
                            {
                                // Controllers not in the cache are looked up in the database; when
                                // that finds nothing, the whole event text becomes a not-found
                                // message that is still sent.
                                var parameters = new List<Array> { new[] { "@iControllerID", "Int", strControllerId } };
                                using (var dtController = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetControllerDetails", parameters))
                                {
                                    if (dtController.Rows.Count > 0)
                                    {
                                        strControllerName = dtController.Rows[0]["ECM_ControllerName"].ToString();
                                        strControllerAddress = dtController.Rows[0]["ECM_VelocityAddress"].ToString();
                                        if (lstEventParameters.Count > 7 && lstEventParameters[7] == "0")
                                        {
                                            strReaderAddress = strControllerAddress + ".RD01";
                                        }
                                        else
                                        {
                                            strReaderAddress = strControllerAddress + ".RD02";
                                        }

                                        strDoorAddress = strControllerAddress + ".DR01";
                                        if (strEvent.Contains("{CN}"))
                                        {
                                            strEvent = strEvent.Replace("{CN}", strControllerName);
                                        }

                                        lstEventParameters[1] = strControllerName;
                                    }
                                    else
                                    {
                                        WriteLogFile("", "Controller with ID(" + strControllerId + ") information not found in database", DebugLevel.Critical, ConfiguredLoggingLevel);
                                        strEvent = "Controller with ID(" + strControllerId + ") information not found in database";
                                    }
                                }
                            }
                        }

                        if (strEvent.Contains("{UFN}") || strEvent.Contains("{ULN}"))
                        {
                            // With seven or more parameters the unique id is read from slot 4,
                            // otherwise from slot 5; the user's credential id and names are then
                            // written back in the layout that matches the list length.
                            var strUniqueId = lstEventParameters.Count > 6 ? lstEventParameters[4] : lstEventParameters[5];
                            var parameters = new List<Array> { new[] { "@iUniqueId", "Int", strUniqueId } };
                            using (var dtUser = DataAccessLayer.GetDataSetByCommand("Edge_SP_GetUserDetails", parameters))
                            {
                                if (dtUser.Rows.Count > 0)
                                {
                                    #region Update cardnumber
                                    var strFirstName = dtUser.Rows[0]["FirstName"].ToString();
                                    var strLastName = dtUser.Rows[0]["LastName"].ToString();

                                    strEvent = strEvent.Replace("{UFN}", strFirstName);
                                    strEvent = strEvent.Replace("{ULN}", strLastName);
                                    // The unique id inside the text is swapped for the user's
                                    // credential id.
                                    strEvent = strEvent.Replace(strUniqueId, dtUser.Rows[0]["CredentialId"].ToString());
                                    if (lstEventParameters.Count > 6)
                                    {
                                        lstEventParameters[4] = dtUser.Rows[0]["CredentialId"].ToString();
                                        lstEventParameters[5] = strFirstName;
                                        lstEventParameters[6] = strLastName;
                                    }
                                    else
                                    {
                                        lstEventParameters[3] = strFirstName;
                                        lstEventParameters[4] = strLastName;
                                        lstEventParameters[5] = dtUser.Rows[0]["CredentialId"].ToString();
                                    }
                                    #endregion Update cardnumber
                                }
                                else
                                {
                                    // A missing user replaces the whole event text with a
                                    // not-found message, which is still decorated and sent.
                                    strEvent = "Credential information not found for credentialId (" + strUniqueId + ") in database";
                                    WriteLogFile("", "Credential information not found for credentialId (" + strUniqueId + ") in database", DebugLevel.Critical, ConfiguredLoggingLevel);
                                }
                            }
                        }

                        // Uses the same parameter 7 rule as the reader address; for a controller
                        // named X, a parameter 7 of "0" gives X-Reader 1 and anything else
                        // X-Reader 2.
                        if (strEvent.Contains("{RN}"))
                        {
                            if (lstEventParameters.Count > 7 && lstEventParameters[7] == "0")
                            {
                                strEvent = strEvent.Replace("{RN}", strControllerName + "-Reader 1");
                            }
                            else
                            {
                                strEvent = strEvent.Replace("{RN}", strControllerName + "-Reader 2");
                            }
                        }

                        // These event types need at least ten parameters, since slots 8 and 9
                        // receive the controller name and reader address.
                        if (strEvnType == EventTypeAccessTask || strEvnType == EventTypeIdentificationTask)
                        {
                            lstEventParameters[8] = strControllerName;
                            lstEventParameters[9] = strReaderAddress;
                        }

                        if (strEvent.Contains("{Result}"))
                        {
                            // Parameter 10 of "0" means Passed and any other value Failed; the
                            // slot is rewritten with the same word as the text.
                            if (lstEventParameters[10] == "0")
                            {
                                strEvent = strEvent.Replace("{Result}", "Passed");
                                lstEventParameters[10] = "Passed";
                            }
                            else
                            {
                                strEvent = strEvent.Replace("{Result}", "Failed");
                                lstEventParameters[10] = "Failed";
                            }
                        }
                        if (strEvent.Contains("{Status}"))
                        {
                            // {Status} reads parameter 3: "0" becomes Inactive and any other value
                            // Active, in both the text and the slot.
                            if (lstEventParameters[3] == "0")
                            {
                                strEvent = strEvent.Replace("{Status}", "Inactive");
                                lstEventParameters[3] = "Inactive";
                            }
                            else
                            {
                                strEvent = strEvent.Replace("{Status}", "Active");
                                lstEventParameters[3] = "Active";
                            }
                        }

                        if (strEvent.Contains("{OEMReason}"))
                        {
                            // Reason codes 1 to 3 in parameter 5 map to fixed texts; any other
                            // code leaves {OEMReason} unreplaced in the message.
                            switch (lstEventParameters[5])
                            {
                                case "1":
                                    strEvent = strEvent.Replace("{OEMReason}", "ID invalid");
                                    break;
                                case "2":
                                    strEvent = strEvent.Replace("{OEMReason}", "ID not in controller");
                                    break;
                                case "3":
                                    strEvent = strEvent.Replace("{OEMReason}", "Communication error");
                                    break;
                            }
                        }

                        if (strEvent.Contains("{LoggingLevel}"))
                        {
                            // Parameter 2 may be a level name or its number; Enum.Parse throws on
                            // anything else, which discards the whole message through the catch.
                            var loggingLevel = (DebugLevel)Enum.Parse(typeof(DebugLevel), lstEventParameters[2]);
                            strEvent = strEvent.Replace("{LoggingLevel}", loggingLevel.ToString());
                        }

                        // {Desc} is filled only while a batch is current; a current batch without
                        // a naming row returns an empty string, so the event is not sent, and a
                        // naming table never loaded throws and is dropped the same way.
                        if (strEvent.Contains("{Desc}") && !string.IsNullOrEmpty(CurrentBatchId))
                        {
                            if (_dtBatchNamingInformation.Rows.Count > 0)
                            {
                            var arrBatchNamings = _dtBatchNamingInformation.Select("EBM_BatchID = " + CurrentBatchId);

                                if (arrBatchNamings.Length > 0)
                                {
                                    strEvent = strEvent.Replace("{Desc}", arrBatchNamings[0]["EBM_Name"].ToString());
                                }
                                else
                                {
                                    return "";
                                }
                            }
                            else
                            {
                                return "";
                            }
                        }

                        // The same rule applies to {ItemDesc}, keyed by CurrentBatchItemId and
                        // filled with the batch item type.
                        if (strEvent.Contains("{ItemDesc}") && !string.IsNullOrEmpty(CurrentBatchItemId))
                        {
                            if (_dtBatchNamingInformation.Rows.Count > 0)
                            {
                                var arrBatchItems = _dtBatchNamingInformation.Select("EBI_BatchItemID = " + CurrentBatchItemId);

                                if (arrBatchItems.Length > 0)
                                {
                                    strEvent = strEvent.Replace("{ItemDesc}", arrBatchItems[0]["EBI_BatchItemType"].ToString());
                                }
                                else
                                {
                                    return "";
                                }
                            }
                            else
                            {
                                return "";
                            }
                        }

                        if (strEvent.Contains("{PreserveDays}"))
                        {
                            // Filled with the log preserve-day count in invariant digits.
                            strEvent = strEvent.Replace("{PreserveDays}", DaysToPreserveLogFiles.ToString(CultureInfo.InvariantCulture));
                        }
                        strMessage.Append(strEvent);

                        // Event 85036 sets the controller's database status to 1 and the five
                        // listed ids set it to 0; the id from parameter 0 is passed as is, and a
                        // database failure here discards the message.
                        if (intVelocityEventId == 85036)
                        {
                            UpdateControllerStatus(strControllerId, "1");
                        }
                        else if (intVelocityEventId == 85041 || intVelocityEventId == 85042 || intVelocityEventId == 85058 || intVelocityEventId == 85051 || intVelocityEventId == 85065)
                        {
                            UpdateControllerStatus(strControllerId, "0");
                        } 
                        strMessage.Append("," + intVelocityEventId);
                        // Append Event Type
                        strMessage.Append("," + strEvnType);

                        // MessageDateTime --> Convert Card readers time to 24 hour format, create message time
                        if (string.IsNullOrEmpty(strMessageTime))
                        {
                            // With no message time a fixed literal timestamp is appended; times of
                            // up to 22 characters pass through unchanged.
                            strMessage.Append(",01-Jan-1800 00:00:01 am");
                        }
                        else if (strMessageTime.Length <= 22)
                        {
                            strMessage.Append("," + strMessageTime);
                        }
                        else
                        {
                            // Longer times are parsed with the same layout as
                            // UpdateLastAccessDetails and re-emitted as yyyy-MM-dd HH:mm:ss.
                            strMessageTime = strMessageTime.Remove(8, 4);
                            var strTime = strMessageTime.Substring(0, 8);
                            var strDate = strMessageTime.Substring(9, 10);
                            var mydateinfo = new DateTimeFormatInfo
                            {
                                ShortDatePattern = "MM/dd/yyyy",
                                ShortTimePattern = "HH:mm:ss",
                                DateSeparator = "/"
                            };
                            var dtDateTime = Convert.ToDateTime(strDate + " " + strTime, mydateinfo);
                            strMessage.Append("," + dtDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture.DateTimeFormat));
                        }

                        // Append AddressType
                        switch (strAddressType)
                        {
                            // An address type outside these four appends nothing, so every later
                            // field in the line moves one place earlier.
                            case "Software":
                                strMessage.Append("," + strSoftwareAddress);
                                break;
                            case "Controller":
                                strMessage.Append("," + strControllerAddress);
                                break;
                            case "Reader":
                                strMessage.Append("," + strReaderAddress);
                                break;
                            case "Door":
                                strMessage.Append("," + strDoorAddress);
                                break;
                        }

                        // Append IsAlarm
                        strMessage.Append("," + boolIsAlarm);

                        // Append Level
                        strMessage.Append("," + intLevel);
                        // Parameters are appended after the rewrites above, so the line carries
                        // names and words where the caller passed ids and codes.
                        lstEventParameters.ForEach(strParam => strMessage.Append("," + strParam));

                        // Append Event Category
                        strMessage.Append("," + row["EED_VelocityEventType"]);
                        //Append Notification

                        strMessage.Append("," + row["EED_Visibility"]);
                    }
                }
                else
                {
                    // Without event definitions the line holds only this error text, which
                    // NotifySdServer still encrypts and sends.
                    WriteLogFile(EdgeandSDService, "Could not able to fetch Event definitions. Connecting to database failed. Check SDService permissions", DebugLevel.Critical, ConfiguredLoggingLevel);
                    strMessage.Append("Could not able to fetch Event definitions. Connecting to database failed. Check SDService permissions");
                }
                return strMessage.ToString();
                #endregion FormNotifyMessage
            }
            catch (Exception ex)
            {
                // Any exception yields an empty string, which NotifySdServer treats as nothing to
                // send.
                WriteLogFile("0", string.Format("Unexpected Exception - Method {0} failed in class {1} with error: {2}", "PerformMessageDecoration", "MiriVel", ex), DebugLevel.Exception, ConfiguredLoggingLevel);
            }
            return "";
        }

        /// <summary>
        /// Completes the asynchronous send started by NotifySdServer; a SocketException flags the
        /// SD server connection for reconnection and any other error is ignored.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                var client = ar.AsyncState as Socket;
                if (client != null)
                {
                    client.EndSend(ar);
                }
            }
            catch (SocketException)
            {
                boolReconnectSDServer = true;
            }
            catch (Exception)
            {
            }
        }
        #endregion Notify events to SDServer
        #region GetWeek

        /// <summary>
        /// Week of month is the date's week of year minus that of the month's first day, plus one;
        /// if the 1st falls in week 9 and the date in week 11, the result is 3.
        /// </summary>
        private static int GetWeekNumberOfMonth(DateTime date, CultureInfo culture)
        {
            return GetWeekNumber(date, culture) - GetWeekNumber(new DateTime(date.Year, date.Month, 1), culture) + 1;
        }

        /// <summary>
        /// Week numbers use the culture's calendar, CalendarWeekRule and FirstDayOfWeek, so the
        /// same date can fall in different weeks under different cultures.
        /// </summary>
        private static int GetWeekNumber(DateTime date, CultureInfo culture)
        {
            return culture.Calendar.GetWeekOfYear(date,culture.DateTimeFormat.CalendarWeekRule,culture.DateTimeFormat.FirstDayOfWeek);
        }

        #endregion GetWeek

        #endregion Utilities

        #endregion Methods
    }
}
