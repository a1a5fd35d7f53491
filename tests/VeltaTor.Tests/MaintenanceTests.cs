using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VeltaTor.Tests
{
    public class MaintenanceTests
    {
        /// <summary>
        /// A MiriVel configured from the database as the service's start does it
        /// </summary>
        private static MiriVel ConfiguredMiriVel()
        {
            var objMiriVel = new MiriVel();
            var objDataAccessLayer = new TelmeRa(Helpers.ConnectionString);
            objDataAccessLayer.TestConnection();
            objMiriVel.GetConfigurations(objDataAccessLayer);
            objMiriVel.LoadEventDefinitions();
            objMiriVel.InitializeProperties();
            return objMiriVel;
        }

        [Fact]
        public void MissedHereIAmIsToleratedThenTheControllerIsDroppedAndContacted()
        {
            // The listener takes the controller's IP and the ContactControllerPort set below, so
            // each contact attempt lands here.
            var objContacts = new TcpListener(IPAddress.Parse("127.0.0.2"), 9822);
            objContacts.Start();
            var intContacts = 0;
            // Counts each accepted connection; stopping the listener at the end makes
            // AcceptTcpClient throw, which ends the loop and the thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        objContacts.AcceptTcpClient().Close();
                        Interlocked.Increment(ref intContacts);
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            using (var objSdServer = new Helpers.SdServerEvents())
            {
                var objMiriVel = ConfiguredMiriVel();
                // Connects to the port the SdServerEvents helper listens on, so offline notices
                // can be read back with WaitFor.
                objMiriVel.SocketSdServer = new TcpClient("127.0.0.1", 9811).Client;
                objMiriVel.HereIAmCheckFrequency = 1;
                objMiriVel.ContactControllerPort = 9822;
                // LastMessageReceivedTime an hour back makes the controller count as silent from
                // the first check.
                objMiriVel.ControllerPropertiesList["1"] = new MiriVel.ControllerProperties
                {
                    ControllerName = "Front Door", ControllerAddress = "1.1.1", IpAddress = "127.0.0.2", HereIAmInterval = 1,
                    TolerateHereIAmCount = 2, ContactControllerInterval = 1, ContactControllerLimit = 1, LastMessageReceivedTime = DateTime.Now.AddHours(-1)
                };
                objMiriVel.ConnectedControllers.Add("1");

                new MiriVel.MaintenanceTasks(objMiriVel).Start();

                // The first contact comes while the controller is still listed as connected, so
                // the missed messages are still being tolerated.
                Assert.True(Helpers.WaitUntil(() => intContacts == 1));
                Assert.Contains("1", objMiriVel.ConnectedControllers);
                // Field 1 of the reported message is the event id.
                Assert.Equal("85041", objSdServer.WaitFor("Controller Front Door is offline")[1]);
                Assert.DoesNotContain("1", objMiriVel.ConnectedControllers);
                // Contacting goes on after the controller has been dropped from
                // ConnectedControllers.
                Assert.True(Helpers.WaitUntil(() => intContacts == 2));

                // the check goes on after a controller was dropped from the list it iterates
                objMiriVel.ControllerPropertiesList["2"] = new MiriVel.ControllerProperties
                {
                    ControllerName = "Back Door", ControllerAddress = "1.1.2", IpAddress = "127.0.0.3", HereIAmInterval = 1,
                    TolerateHereIAmCount = 1, ContactControllerLimit = 0, LastMessageReceivedTime = DateTime.Now.AddHours(-1)
                };
                objMiriVel.ConnectedControllers.Add("2");
                // Getting this second notice shows the check loop survived the earlier removal.
                objSdServer.WaitFor("Controller Back Door is offline");
            }
            objContacts.Stop();
        }

        [Fact]
        public void DailyTasksDeleteOldLogsAndFailedBatches()
        {
            Helpers.ResetDatabase();
            // Batch 4 failed eight days ago; batch 5 below failed but keeps its status date.
            Helpers.Query("UPDATE Edge_BatchMaster SET EBM_Status = 'Failed', EBM_StatusDate = NOW() - INTERVAL 8 DAY WHERE EBM_BatchID = 4");
            Helpers.Query("UPDATE Edge_BatchMaster SET EBM_Status = 'Failed' WHERE EBM_BatchID = 5");
            var objMiriVel = ConfiguredMiriVel();
            var strOldLog = Path.Combine(objMiriVel.LocalFileGenerationPath, objMiriVel.LogFolderName, "old.log");
            Directory.CreateDirectory(Path.GetDirectoryName(strOldLog));
            File.WriteAllText(strOldLog, "");
            // Backdated 31 days so it counts as an old log.
            File.SetLastWriteTime(strOldLog, DateTime.Now.AddDays(-31));

            // The assertions follow Start with no wait, so the test expects the daily cleanup to
            // be finished when Start returns.
            new MiriVel.MaintenanceTasks(objMiriVel).Start();

            Assert.False(File.Exists(strOldLog));
            // Only batch 4 is gone: the recently failed batch 5 and the batches that never failed
            // remain.
            Assert.Equal("1 2 3 5", Helpers.Query("SELECT GROUP_CONCAT(EBM_BatchID ORDER BY EBM_BatchID SEPARATOR ' ') FROM Edge_BatchMaster"));
        }
    }
}
