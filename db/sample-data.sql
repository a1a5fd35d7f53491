-- Sample rows for runs and tests (MariaDB): two controllers on their own loopback addresses, users, credentials, readers,
-- door groups, schedules, holidays and one batch of each type.

INSERT INTO Edge_ControllerMaster (ECM_ControllerId, ECM_ControllerName, ECM_VelocityAddress, ECM_IPAddress, ECM_MACAddress, ECM_TimeZone, ECM_Password, ECM_EnableSSH) VALUES
(1, 'Front Door', '1.1.1', '127.0.0.2', '00:0E:1A:00:00:01', '(UTC+00:00) Dublin, Edinburgh, Lisbon, London', 'admin1', TRUE),
(2, 'Back Door', '1.1.2', '127.0.0.3', '00:0E:1A:00:00:02', '(UTC-05:00) Eastern Time (US & Canada)', '', FALSE);

INSERT INTO Edge_Readers (ER_ReaderID, ER_ControllerID, ER_InterfaceID) VALUES (11, 1, 0), (12, 1, 1), (21, 2, 0);

INSERT INTO Edge_VelocityDoorGroupReaders VALUES (1, 11, 1), (1, 12, 1), (2, 12, 2), (2, 21, 2);

INSERT INTO Edge_Schedules VALUES (1, 1, 'MTWTF', 0, 8, 0, 0, 18, 0, 0), (2, 1, 'SS', 0, 10, 0, 0, 14, 0, 0);

INSERT INTO Edge_Holidays VALUES (1, 12, 25, 2026), (2, 1, 1, 2027);

INSERT INTO Edge_Users VALUES (1, 'Ada', 'Lovelace'), (2, 'Alan', 'Turing');

-- IDF 2 is a card credential, 1 an interlock that the controllers don't hold
INSERT INTO Edge_Credentials (EC_CredentialID, EC_UserID, EC_CardNumber, EC_IDF, EC_HostActivationDate, EC_HostExpirationDate, EC_HostExpirationUsed, EC_Deactivated) VALUES
(1001, 1, '12345', 2, '2026-01-01', '2027-12-31', TRUE, FALSE),
(1002, 2, '67890', 2, '2026-01-01', '2027-12-31', FALSE, FALSE),
(1003, 2, '55555', 1, '2026-01-01', '2027-12-31', FALSE, TRUE);

-- Ada's card as the controllers know it
INSERT INTO Edge_CredentialsInfo (ECI_CredentialID, ECI_MatchCode, ECI_IDF, ECI_UniqueId, ECI_Downloaded) VALUES (1001, '12345', 2, 1001, 1);

INSERT INTO Edge_BatchMaster (EBM_BatchID, EBM_Name, EBM_BatchType) VALUES
(1, 'Access Configurations', 'AccessConfiguration'),
(2, 'Credential Changes', 'Credential'),
(3, 'All Credentials to All Controllers', 'Credential'),
(4, 'Other Access Modes', 'Controller'),
(5, 'Edge Configuration', 'EdgeServerConfiguration');

INSERT INTO Edge_BatchItems (EBI_BatchItemID, EBI_BatchID, EBI_BatchItemType, EBI_BatchItemValue) VALUES
(11, 1, 'Door Groups', '1'), (12, 1, 'Schedules', '0'), (13, 1, 'Holiday Groups', '0'), (14, 1, 'Properties', '1'), (15, 1, 'IO Rules', '1'), (16, 1, 'DisableOtherAccessModes', '1'),
(21, 2, 'AddModCredential', '1002'), (22, 2, 'DeleteCredential', '1001'), (23, 2, 'AddModCredential', '1003'),
(31, 3, 'All Credentials', '0'), (32, 3, 'Clear All Credentials', '0'),
(41, 4, 'EnableOtherAccessModes', '0'),
(51, 5, 'SaveConfiguration', '1');
