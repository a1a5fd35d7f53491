-- The Edge_SP_* stored procedures that the Edge service and VelocityToEdge call through TelmeRa (MariaDB).
-- Parameter names are the callers' names without '@'.

DELIMITER //

-- Configuration, registry values, resources, events and time zones

CREATE PROCEDURE Edge_SP_GetConfigurations()
    SELECT * FROM Edge_Configurations ORDER BY EC_ConfigurationID LIMIT 1 //

CREATE PROCEDURE Edge_SP_UpdateDebugLogLevel(IN iLoggingLevel INT)
    UPDATE Edge_Configurations SET EC_DebugLoggingLevel = iLoggingLevel //

CREATE PROCEDURE Edge_SP_GetRegistryValue(IN sName NVARCHAR(50), IN sApplication NVARCHAR(50))
    SELECT ERV_Value FROM Edge_RegistryValues WHERE ERV_Name = sName AND ERV_Application = sApplication //

CREATE PROCEDURE Edge_SP_GetResourceString(IN ResourceId NVARCHAR(20))
    SELECT ERS_Text FROM Edge_ResourceStrings WHERE ERS_ResourceID = ResourceId //

CREATE PROCEDURE Edge_SP_MiscProperties(IN sName NVARCHAR(50))
    SELECT EMP_Value FROM Edge_MiscProperties WHERE EMP_Name = sName //

CREATE PROCEDURE Edge_SP_GetEventDefinitions()
    SELECT * FROM Edge_EventDefinitions //

CREATE PROCEDURE Edge_SP_GetBTimeZones()
    SELECT * FROM Edge_TimeZones //

-- Controllers

CREATE PROCEDURE Edge_SP_GetAllControllers()
    SELECT * FROM Edge_ControllerMaster ORDER BY ECM_ControllerId //

CREATE PROCEDURE Edge_SP_GetControllerDetails(IN iControllerID INT)
    SELECT * FROM Edge_ControllerMaster WHERE ECM_ControllerId = iControllerID //

-- Controller 0 stands for all controllers
CREATE PROCEDURE Edge_SP_UpdateControllerStatus(IN iControllerId INT, IN iStatus INT)
    UPDATE Edge_ControllerMaster SET ECM_Online = iStatus WHERE iControllerId = 0 OR ECM_ControllerId = iControllerId //

CREATE PROCEDURE Edge_SP_UpdateControllerProperties(IN iControllerId INT, IN sFirmwareVersion NVARCHAR(50), IN sBuildDate NVARCHAR(50),
    IN sModel NVARCHAR(50), IN iHereIAm INT, IN sHostName NVARCHAR(100))
    UPDATE Edge_ControllerMaster SET ECM_FirmwareVersion = sFirmwareVersion, ECM_BuildDate = sBuildDate, ECM_Model = sModel,
        ECM_HereIAm = iHereIAm, ECM_HostName = sHostName
    WHERE ECM_ControllerId = iControllerId //

CREATE PROCEDURE Edge_SP_GetReaders(IN iControllerID INT)
    SELECT ER_ReaderID, ER_InterfaceID, ER_InterfaceFormat, ER_AccessMode, ER_AccessModeSchedule, ER_PinSupport, ER_PinCommand,
        ER_ReaderType, ER_Elevator, ER_AntiPassbackType, ER_Timeout, ER_AntiPassbackAttempts, ER_InputID, ER_OutputID, ER_Lookup
    FROM Edge_Readers WHERE ER_ControllerID = iControllerID ORDER BY ER_ReaderID //

CREATE PROCEDURE Edge_SP_GetDoorGroups(IN iControllerID INT)
    SELECT DISTINCT g.EVDGR_VelocityDoorGroupID
    FROM Edge_VelocityDoorGroupReaders g JOIN Edge_Readers r ON r.ER_ReaderID = g.EVDGR_VelocityReaderID
    WHERE r.ER_ControllerID = iControllerID ORDER BY g.EVDGR_VelocityDoorGroupID //

CREATE PROCEDURE Edge_SP_GetDoorGroupInformation(IN iControllerId INT, IN iDoorGroupID INT)
    SELECT g.EVDGR_VelocityReaderID, g.EVDGR_ScheduleID
    FROM Edge_VelocityDoorGroupReaders g JOIN Edge_Readers r ON r.ER_ReaderID = g.EVDGR_VelocityReaderID
    WHERE r.ER_ControllerID = iControllerId AND g.EVDGR_VelocityDoorGroupID = iDoorGroupID ORDER BY g.EVDGR_VelocityReaderID //

CREATE PROCEDURE Edge_SP_GetSchedules()
    SELECT ES_ScheduleID, ES_Segment, ES_Days, ES_Interval, ES_StartHour, ES_StartMinute, ES_StartSecond, ES_EndHour, ES_EndMinute, ES_EndSecond
    FROM Edge_Schedules ORDER BY ES_ScheduleID, ES_Segment //

CREATE PROCEDURE Edge_SP_GetHolidays()
    SELECT EH_HolidayID, EH_Month, EH_Day, EH_Year FROM Edge_Holidays ORDER BY EH_HolidayID //

-- Users and credentials; a unique id is the id the controllers know a credential by (Edge_CredentialsInfo)

CREATE PROCEDURE Edge_SP_GetUserDetails(IN iUniqueId INT)
    SELECT u.EU_FirstName AS FirstName, u.EU_LastName AS LastName, c.EC_CredentialID AS CredentialId
    FROM Edge_CredentialsInfo i JOIN Edge_Credentials c ON c.EC_CredentialID = i.ECI_CredentialID JOIN Edge_Users u ON u.EU_UserID = c.EC_UserID
    WHERE i.ECI_UniqueId = iUniqueId ORDER BY i.ECI_RowID DESC LIMIT 1 //

-- The credential of a unique id; -1 when none is known, -2 when it is deactivated
CREATE PROCEDURE Edge_SP_GetHostId(IN iUniqueId INT)
    SELECT COALESCE((SELECT IF(c.EC_Deactivated, -2, c.EC_CredentialID)
        FROM Edge_CredentialsInfo i JOIN Edge_Credentials c ON c.EC_CredentialID = i.ECI_CredentialID
        WHERE i.ECI_UniqueId = iUniqueId ORDER BY i.ECI_RowID DESC LIMIT 1), -1) //

CREATE PROCEDURE Edge_SP_GetCredentialDisabledStatus(IN iUniqueId INT)
    SELECT c.EC_Deactivated AS fDeactivated
    FROM Edge_CredentialsInfo i JOIN Edge_Credentials c ON c.EC_CredentialID = i.ECI_CredentialID
    WHERE i.ECI_UniqueId = iUniqueId ORDER BY i.ECI_RowID DESC LIMIT 1 //

CREATE PROCEDURE Edge_SP_GetDeletedMatchCode(IN iUniqueId INT)
    SELECT ECI_MatchCode FROM Edge_CredentialsInfo WHERE ECI_UniqueId = iUniqueId ORDER BY ECI_RowID DESC LIMIT 1 //

CREATE PROCEDURE Edge_SP_UpdateLastAccessDetails(IN iUniqueId INT, IN AccessDateTime NVARCHAR(30), IN AccessName NVARCHAR(100), IN AccessAddress NVARCHAR(100))
    UPDATE Edge_Credentials SET EC_LastAccessDateTime = AccessDateTime, EC_LastAccessName = AccessName, EC_LastAccessAddress = AccessAddress
    WHERE EC_CredentialID = (SELECT ECI_CredentialID FROM Edge_CredentialsInfo WHERE ECI_UniqueId = iUniqueId ORDER BY ECI_RowID DESC LIMIT 1) //

-- The first three columns are the credential's flags; the ones after them form the controller's credential record
CREATE PROCEDURE Edge_SP_GetAllCredentialInformation(IN iCredentialID INT)
    SELECT EC_HostExpirationUsed AS HostExpirationUsed, EC_Deactivated AS fDeactivated, EC_IDF AS IDF, EC_CredentialID, EC_CardNumber AS CardNumber,
        EC_PinNumber AS PinNumber, EC_HostActivationDate AS HostActivationDate, EC_HostExpirationDate AS HostExpirationDate
    FROM Edge_Credentials WHERE EC_CredentialID = iCredentialID //

CREATE PROCEDURE Edge_SP_GetAllCredentials()
    SELECT EC_CredentialID, EC_CardNumber AS CardNumber, EC_IDF AS IDF, EC_PinNumber AS PinNumber, EC_HostActivationDate AS HostActivationDate,
        EC_HostExpirationDate AS HostExpirationDate, EC_HostExpirationUsed AS HostExpirationUsed, EC_Deactivated AS fDeactivated
    FROM Edge_Credentials ORDER BY EC_CredentialID //

CREATE PROCEDURE Edge_SP_GetCredentialsInfo(IN iCredentialId INT)
    SELECT ECI_UniqueId, ECI_MatchCode, ECI_IDF FROM Edge_CredentialsInfo WHERE ECI_CredentialID = iCredentialId ORDER BY ECI_RowID DESC LIMIT 1 //

CREATE PROCEDURE Edge_SP_InsertCredentialsInfo(IN iCredentialId INT, IN sMatchCode NVARCHAR(50), IN iIDF INT, IN iDownloaded INT)
    INSERT INTO Edge_CredentialsInfo (ECI_CredentialID, ECI_MatchCode, ECI_IDF, ECI_UniqueId, ECI_Downloaded)
    VALUES (iCredentialId, sMatchCode, iIDF, iCredentialId, iDownloaded) //

CREATE PROCEDURE Edge_SP_UpdateCredentialsInfo(IN iCredentialId INT, IN sMatchCode NVARCHAR(50), IN iIDF INT, IN iUniqueId INT, IN iDownloaded INT)
    UPDATE Edge_CredentialsInfo SET ECI_MatchCode = sMatchCode, ECI_IDF = iIDF, ECI_UniqueId = iUniqueId, ECI_Downloaded = iDownloaded
    WHERE ECI_CredentialID = iCredentialId ORDER BY ECI_RowID DESC LIMIT 1 //

CREATE PROCEDURE Edge_SP_TruncateCredentialInfo()
    DELETE FROM Edge_CredentialsInfo //

-- Batches

CREATE PROCEDURE Edge_SP_GetBatchInformation(IN iBatchID INT)
    SELECT m.EBM_BatchID, m.EBM_Name, m.EBM_BatchType, i.EBI_BatchItemID, i.EBI_BatchItemType, i.EBI_BatchItemValue
    FROM Edge_BatchMaster m JOIN Edge_BatchItems i ON i.EBI_BatchID = m.EBM_BatchID
    WHERE m.EBM_BatchID = iBatchID ORDER BY i.EBI_BatchItemID //

CREATE PROCEDURE Edge_SP_GetBatchNamingInformation(IN iBatchID INT)
    SELECT m.EBM_BatchID, m.EBM_Name, i.EBI_BatchItemID, i.EBI_BatchItemType
    FROM Edge_BatchMaster m JOIN Edge_BatchItems i ON i.EBI_BatchID = m.EBM_BatchID
    WHERE m.EBM_BatchID = iBatchID //

CREATE PROCEDURE Edge_SP_UpdateBatchStatus(IN sStatus NVARCHAR(20), IN iBatchID INT)
    UPDATE Edge_BatchMaster SET EBM_Status = sStatus, EBM_StatusDate = NOW() WHERE EBM_BatchID = iBatchID //

CREATE PROCEDURE Edge_SP_DeleteBatch(IN iBatchId NVARCHAR(20))
BEGIN
    DELETE FROM Edge_CommandsQueue WHERE CQ_BatchID = iBatchId;
    DELETE FROM Edge_BatchItems WHERE EBI_BatchID = iBatchId;
    DELETE FROM Edge_BatchMaster WHERE EBM_BatchID = iBatchId;
END //

CREATE PROCEDURE Edge_SP_DeleteOldBatches(IN sStatus NVARCHAR(20), IN iDays INT)
BEGIN
    CREATE TEMPORARY TABLE Edge_OldBatches AS
        SELECT EBM_BatchID FROM Edge_BatchMaster WHERE EBM_Status = sStatus AND EBM_StatusDate < NOW() - INTERVAL iDays DAY;
    DELETE FROM Edge_CommandsQueue WHERE CQ_BatchID IN (SELECT EBM_BatchID FROM Edge_OldBatches);
    DELETE FROM Edge_BatchItems WHERE EBI_BatchID IN (SELECT EBM_BatchID FROM Edge_OldBatches);
    DELETE FROM Edge_BatchMaster WHERE EBM_BatchID IN (SELECT EBM_BatchID FROM Edge_OldBatches);
    DROP TEMPORARY TABLE Edge_OldBatches;
END //

-- Complete when every command of the batch passed, else Incomplete
CREATE PROCEDURE Edge_SP_UpdateBatchPostExecution(IN iBatchID INT)
    UPDATE Edge_BatchMaster SET EBM_StatusDate = NOW(),
        EBM_Status = IF(EXISTS (SELECT 1 FROM Edge_CommandsQueue WHERE CQ_BatchID = iBatchID AND CQ_Status <> 'Passed'), 'Incomplete', 'Complete')
    WHERE EBM_BatchID = iBatchID //

-- The batches that still have commands to run on the controller
CREATE PROCEDURE Edge_SP_GetIncompleteBatches(IN iControllerID INT)
    SELECT DISTINCT m.EBM_BatchID, m.EBM_Name
    FROM Edge_BatchMaster m JOIN Edge_CommandsQueue q ON q.CQ_BatchID = m.EBM_BatchID
    WHERE q.CQ_ControllerID = iControllerID AND q.CQ_Status <> 'Passed' AND m.EBM_Status IN ('Pending', 'Processing', 'Incomplete')
    ORDER BY m.EBM_BatchID //

-- Commands

-- Each command the service generates is a controller command run as it is (EXECUTEEXE)
CREATE PROCEDURE Edge_SP_InsertCommandsForBatch(IN iBatchID INT, IN iBatchItemID INT, IN iControllerID INT, IN sCommand NVARCHAR(4000),
    IN iPriority INT, IN sCommandName NVARCHAR(100))
    INSERT INTO Edge_CommandsQueue (CQ_BatchID, CQ_BatchItemID, CQ_ControllerID, CQ_CommandType, CQ_CommandName, CQ_Executable, CQ_Priority)
    VALUES (iBatchID, iBatchItemID, iControllerID, 1, sCommandName, sCommand, iPriority) //

CREATE PROCEDURE Edge_SP_GetCommandType(IN sCommandType INT)
    SELECT ECT_CommandType AS CommandType FROM Edge_CommandTypes WHERE ECT_CommandTypeID = sCommandType //

-- Controller 0 stands for all controllers
CREATE PROCEDURE Edge_SP_UpdateCommandStatus(IN sStatus NVARCHAR(20), IN iBatchItemID INT, IN iControllerID INT)
    UPDATE Edge_CommandsQueue SET CQ_Status = sStatus WHERE CQ_BatchItemID = iBatchItemID AND (iControllerID = 0 OR CQ_ControllerID = iControllerID) //

CREATE PROCEDURE Edge_SP_UpdateCommandExecutionStatus(IN sStatus NVARCHAR(20), IN sCommandID INT, IN iReason NVARCHAR(50))
    UPDATE Edge_CommandsQueue SET CQ_Status = sStatus, CQ_Reason = iReason WHERE CQ_CommandID = sCommandID //

CREATE PROCEDURE Edge_SP_UpdateCommandGeneratedCount(IN iCount INT, IN iTimeElapsed INT, IN iBatchItemID INT)
    UPDATE Edge_BatchItems SET EBI_CommandsGenerated = iCount, EBI_GenerationMilliSeconds = iTimeElapsed WHERE EBI_BatchItemID = iBatchItemID //

CREATE PROCEDURE Edge_SP_UpdateCommandExecutedCount(IN iExecutedCount INT, IN iTimeElapsed INT, IN iPassedCount INT, IN iFailedCount INT, IN iBatchItemID INT)
    UPDATE Edge_BatchItems SET EBI_CommandsExecuted = iExecutedCount, EBI_ExecutionMilliSeconds = iTimeElapsed,
        EBI_CommandsPassed = iPassedCount, EBI_CommandsFailed = iFailedCount
    WHERE EBI_BatchItemID = iBatchItemID //

-- The commands of the batch that have not passed yet
CREATE PROCEDURE Edge_SP_GetBatchCommands(IN iBatchID INT)
    SELECT * FROM Edge_CommandsQueue WHERE CQ_BatchID = iBatchID AND CQ_Status <> 'Passed' ORDER BY CQ_Priority, CQ_CommandID //

CREATE PROCEDURE Edge_SP_GetDistinctBatchItemsInBatch(IN iBatchID INT)
    SELECT DISTINCT CQ_BatchItemID FROM Edge_CommandsQueue WHERE CQ_BatchID = iBatchID AND CQ_Status <> 'Passed' ORDER BY CQ_BatchItemID //

CREATE PROCEDURE Edge_SP_GetDistinctControllersInBatch(IN iBatchItemID INT)
    SELECT DISTINCT CQ_ControllerID FROM Edge_CommandsQueue WHERE CQ_BatchItemID = iBatchItemID AND CQ_Status <> 'Passed' ORDER BY CQ_ControllerID //

CREATE PROCEDURE Edge_SP_GetDistinctCommandsForController(IN iBatchItemID INT, IN iControllerID INT)
    SELECT * FROM Edge_CommandsQueue WHERE CQ_BatchItemID = iBatchItemID AND CQ_ControllerID = iControllerID AND CQ_Status <> 'Passed'
    ORDER BY CQ_Priority, CQ_CommandID //

DELIMITER ;
