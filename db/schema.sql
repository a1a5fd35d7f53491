-- The Edge tables of the Velocity database (MariaDB). Loaded by db/setup.sh before procedures.sql and seed.sql.

CREATE TABLE Edge_Configurations (
    EC_ConfigurationID INT PRIMARY KEY,
    EC_TorvodorEdgeServiceIPAddress VARCHAR(100) NOT NULL,
    EC_TorvodorEdgeServiceCommunicationPort INT NOT NULL,
    EC_SDServerCommunicationPort INT NOT NULL,
    EC_RetryConnectionLoopMilliSeconds INT NOT NULL,
    EC_DebugLoggingLevel INT NOT NULL,
    EC_ControllerResponseLoopMilliSeconds INT NOT NULL,
    EC_ControllerResponseWaitMilliSeconds INT NOT NULL,
    EC_HereIAmIntervalMilliSeconds INT NOT NULL,
    EC_EncryptionMode INT NOT NULL,
    EC_EncKey VARCHAR(100) NOT NULL,
    EC_Seed VARCHAR(100) NOT NULL,
    EC_LogPreserveDays INT NOT NULL,
    EC_FailedBatchesDisplayInterval INT NOT NULL,
    EC_FailedBatchPreserveDays INT NOT NULL,
    EC_MaxPendingConnectionsAllowed INT NOT NULL,
    EC_MaxByteLength INT NOT NULL,
    EC_EventLogSourceName VARCHAR(100) NOT NULL,
    EC_TolerateHereIAmCount INT NOT NULL,
    EC_BatchExecutionDelaySeconds INT NOT NULL,
    EC_ContactControllerPort INT NOT NULL,
    EC_Card_Type INT NOT NULL
);

CREATE TABLE Edge_RegistryValues (
    ERV_Application VARCHAR(50) NOT NULL,
    ERV_Name VARCHAR(50) NOT NULL,
    ERV_Value VARCHAR(200) NOT NULL,
    PRIMARY KEY (ERV_Application, ERV_Name)
);

CREATE TABLE Edge_ResourceStrings (
    ERS_ResourceID VARCHAR(20) PRIMARY KEY,
    ERS_Text VARCHAR(200) NOT NULL
);

CREATE TABLE Edge_MiscProperties (
    EMP_Name VARCHAR(50) PRIMARY KEY,
    EMP_Value VARCHAR(200) NOT NULL
);

CREATE TABLE Edge_TimeZones (
    ETZ_DisplayName VARCHAR(100) PRIMARY KEY,
    ETZ_TimeZone VARCHAR(100) NOT NULL,
    ETZ_EdgeAbbreviation VARCHAR(20) NOT NULL,
    ETZ_DaylightApplicable BOOLEAN NOT NULL
);

CREATE TABLE Edge_EventDefinitions (
    EED_EdgeMessageIdentifier INT PRIMARY KEY,
    EED_MessageExpression VARCHAR(300) NOT NULL,
    EED_Description VARCHAR(300) NOT NULL DEFAULT '',
    EED_VelocityEventID INT NOT NULL,
    EED_EdgeEventType VARCHAR(50) NOT NULL,
    EED_IsAlarm INT NOT NULL DEFAULT 0,
    EED_Level INT NOT NULL DEFAULT 1,
    EED_AddressType VARCHAR(20) NOT NULL,
    EED_VelocityEventType VARCHAR(50) NOT NULL,
    EED_Visibility INT NOT NULL DEFAULT 1
);

CREATE TABLE Edge_ControllerMaster (
    ECM_ControllerId INT PRIMARY KEY,
    ECM_ControllerName VARCHAR(100) NOT NULL,
    ECM_VelocityAddress VARCHAR(50) NOT NULL,
    ECM_IPAddress VARCHAR(50) NOT NULL,
    ECM_MACAddress VARCHAR(50) NOT NULL,
    ECM_TimeZone VARCHAR(100) NOT NULL,
    ECM_Password VARCHAR(100) NOT NULL DEFAULT '',
    ECM_RootPassword VARCHAR(100) NOT NULL DEFAULT '',
    ECM_RelayDurationMilliSeconds INT NOT NULL DEFAULT 5000,
    ECM_ExtDoorModeTime INT NOT NULL DEFAULT 10000,
    ECM_DoorHeldTime INT NOT NULL DEFAULT 30000,
    ECM_RexOpenTime INT NOT NULL DEFAULT 5000,
    ECM_RQEMode VARCHAR(50) NOT NULL DEFAULT 'Trigger Relay and Mask Alarm',
    ECM_TolerateHereIAmCount INT NOT NULL DEFAULT 3,
    ECM_ContactControllerInterval INT NOT NULL DEFAULT 5,
    ECM_ContactControllerLimit INT NOT NULL DEFAULT 3,
    ECM_TimeSyncScheduleHour INT NOT NULL DEFAULT 2,
    ECM_EnableSSH BOOLEAN NOT NULL DEFAULT FALSE,
    ECM_ShowInvalidCardData BOOLEAN NOT NULL DEFAULT TRUE,
    ECM_ControllerState BOOLEAN NOT NULL DEFAULT TRUE,
    ECM_ScheduleID INT NOT NULL DEFAULT 1,
    ECM_Online BOOLEAN NOT NULL DEFAULT FALSE,
    ECM_FirmwareVersion VARCHAR(50) NOT NULL DEFAULT '',
    ECM_BuildDate VARCHAR(50) NOT NULL DEFAULT '',
    ECM_Model VARCHAR(50) NOT NULL DEFAULT '',
    ECM_HereIAm INT NOT NULL DEFAULT 0,
    ECM_HostName VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE Edge_Readers (
    ER_ReaderID INT PRIMARY KEY,
    ER_ControllerID INT NOT NULL,
    ER_InterfaceID INT NOT NULL,
    ER_InterfaceFormat INT NOT NULL DEFAULT 0,
    ER_AccessMode INT NOT NULL DEFAULT 0,
    ER_AccessModeSchedule INT NOT NULL DEFAULT 0,
    ER_PinSupport INT NOT NULL DEFAULT 0,
    ER_PinCommand INT NOT NULL DEFAULT 0,
    ER_ReaderType INT NOT NULL DEFAULT 0,
    ER_Elevator INT NOT NULL DEFAULT 0,
    ER_AntiPassbackType INT NOT NULL DEFAULT 0,
    ER_Timeout INT NOT NULL DEFAULT 5,
    ER_AntiPassbackAttempts INT NOT NULL DEFAULT 0,
    ER_InputID INT NOT NULL DEFAULT 0,
    ER_OutputID INT NOT NULL DEFAULT 0,
    ER_Lookup INT NOT NULL DEFAULT 0
);

CREATE TABLE Edge_VelocityDoorGroupReaders (
    EVDGR_VelocityDoorGroupID INT NOT NULL,
    EVDGR_VelocityReaderID INT NOT NULL,
    EVDGR_ScheduleID INT NOT NULL,
    PRIMARY KEY (EVDGR_VelocityDoorGroupID, EVDGR_VelocityReaderID)
);

CREATE TABLE Edge_Schedules (
    ES_ScheduleID INT NOT NULL,
    ES_Segment INT NOT NULL,
    ES_Days VARCHAR(20) NOT NULL,
    ES_Interval INT NOT NULL,
    ES_StartHour INT NOT NULL,
    ES_StartMinute INT NOT NULL,
    ES_StartSecond INT NOT NULL,
    ES_EndHour INT NOT NULL,
    ES_EndMinute INT NOT NULL,
    ES_EndSecond INT NOT NULL,
    PRIMARY KEY (ES_ScheduleID, ES_Segment)
);

CREATE TABLE Edge_Holidays (
    EH_HolidayID INT PRIMARY KEY,
    EH_Month INT NOT NULL,
    EH_Day INT NOT NULL,
    EH_Year INT NOT NULL
);

CREATE TABLE Edge_Users (
    EU_UserID INT PRIMARY KEY,
    EU_FirstName VARCHAR(100) NOT NULL,
    EU_LastName VARCHAR(100) NOT NULL
);

CREATE TABLE Edge_Credentials (
    EC_CredentialID INT PRIMARY KEY,
    EC_UserID INT NOT NULL,
    EC_CardNumber VARCHAR(50) NOT NULL,
    EC_IDF INT NOT NULL,
    EC_PinNumber VARCHAR(20) NOT NULL DEFAULT '',
    EC_HostActivationDate DATETIME NOT NULL,
    EC_HostExpirationDate DATETIME NOT NULL,
    EC_HostExpirationUsed BOOLEAN NOT NULL DEFAULT FALSE,
    EC_Deactivated BOOLEAN NOT NULL DEFAULT FALSE,
    EC_LastAccessDateTime DATETIME NULL,
    EC_LastAccessName VARCHAR(100) NULL,
    EC_LastAccessAddress VARCHAR(100) NULL
);

-- What the Edge service has downloaded to the controllers for each credential (the unique id the controllers know it by)
CREATE TABLE Edge_CredentialsInfo (
    ECI_RowID INT AUTO_INCREMENT PRIMARY KEY,
    ECI_CredentialID INT NOT NULL,
    ECI_MatchCode VARCHAR(50) NOT NULL,
    ECI_IDF INT NOT NULL,
    ECI_UniqueId INT NOT NULL,
    ECI_Downloaded INT NOT NULL
);

CREATE TABLE Edge_BatchMaster (
    EBM_BatchID INT PRIMARY KEY,
    EBM_Name VARCHAR(100) NOT NULL,
    EBM_BatchType VARCHAR(50) NOT NULL,
    EBM_Status VARCHAR(20) NOT NULL DEFAULT 'Queued',
    EBM_StatusDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE Edge_BatchItems (
    EBI_BatchItemID INT PRIMARY KEY,
    EBI_BatchID INT NOT NULL,
    EBI_BatchItemType VARCHAR(50) NOT NULL,
    EBI_BatchItemValue VARCHAR(50) NOT NULL,
    EBI_CommandsGenerated INT NOT NULL DEFAULT 0,
    EBI_GenerationMilliSeconds INT NOT NULL DEFAULT 0,
    EBI_CommandsExecuted INT NOT NULL DEFAULT 0,
    EBI_CommandsPassed INT NOT NULL DEFAULT 0,
    EBI_CommandsFailed INT NOT NULL DEFAULT 0,
    EBI_ExecutionMilliSeconds INT NOT NULL DEFAULT 0
);

CREATE TABLE Edge_CommandTypes (
    ECT_CommandTypeID INT PRIMARY KEY,
    ECT_CommandType VARCHAR(50) NOT NULL
);

CREATE TABLE Edge_CommandsQueue (
    CQ_CommandID INT AUTO_INCREMENT PRIMARY KEY,
    CQ_BatchID INT NOT NULL,
    CQ_BatchItemID INT NOT NULL,
    CQ_ControllerID INT NOT NULL,
    CQ_CommandType INT NOT NULL,
    CQ_CommandName VARCHAR(100) NOT NULL,
    CQ_Executable TEXT NOT NULL,
    CQ_CurrentFileName VARCHAR(200) NOT NULL DEFAULT '',
    CQ_NewFileName VARCHAR(200) NOT NULL DEFAULT '',
    CQ_CredentialID INT NOT NULL DEFAULT 0,
    CQ_Priority INT NOT NULL,
    CQ_Status VARCHAR(20) NOT NULL DEFAULT 'Preparing',
    CQ_Reason VARCHAR(50) NOT NULL DEFAULT ''
);
