/*
 * Tests how the service uses the database. It checks what OnStart loads into MiriVel and how
 * PerformMessageDecoration builds a transaction event from event definitions, controller
 * properties and credential rows. It also checks how TelmeRa behaves for a missing procedure and
 * for a controller id with no rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace VeltaTor.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void ServiceStartReadsConfigurationEventsAndControllers()
        {
            Helpers.ResetDatabase();
            using (var objService = new Helpers.RunningService())
            {
                var objMiriVel = objService.MiriVel;

                Assert.Equal("127.0.0.1", objMiriVel.TorvodorEdgeserviceIpAddress);
                Assert.Equal(9810, objMiriVel.TorvodorEdgeCommunicationPort);
                Assert.True(objMiriVel.PerformEncryption);
                Assert.Equal("Velocity Edge EVO", objMiriVel.EdgeFullName);
                // A SortedSet makes the comparison independent of the dictionary's key order.
                Assert.Equal(new[] { "1", "2" }, new SortedSet<string>(objMiriVel.ControllerPropertiesList.Keys));
                Assert.Equal("127.0.0.3", objMiriVel.ControllerPropertiesList["2"].IpAddress);
                Assert.Equal("America/New_York", objMiriVel.ControllerPropertiesList["2"].TimeZoneInfo.Id);
                Assert.True(objMiriVel.ControllerBatchExecutionPropertiesList.ContainsKey("1"));
                // The first parameter is the controller id, which is matched against controller
                // 1's name.
                Assert.Equal("Controller Front Door is online", objMiriVel.PerformMessageDecoration(null, 192, new List<string> { "1", "", "", "", "", "" }).Split(',')[0]);
            }
        }

        [Fact]
        public void TransactionEventNamesTheControllerReaderAndUser()
        {
            // MiriVel is built without the service, so configuration and event definitions are
            // loaded by hand in this order. Controller 1's properties are set directly, without a
            // connection.
            var objMiriVel = Helpers.NewMiriVel();
            var objDataAccessLayer = new TelmeRa(Helpers.ConnectionString);
            objMiriVel.GetConfigurations(objDataAccessLayer);
            objMiriVel.LoadEventDefinitions();
            objMiriVel.ControllerPropertiesList["1"] = new MiriVel.ControllerProperties { ControllerName = "Front Door", ControllerAddress = "1.1.1" };

            // Index 0 is controller 1 and index 4 is credential 1001. The other fields are empty
            // or zero.
            var lstParameters = new List<string> { "1", "", "0", "", "1001", "", "", "0", "", "" };
            var arrMessage = objMiriVel.PerformMessageDecoration("10:15:30.123 12/11/2026", 11220, lstParameters).Split(',');

            Assert.Equal("Access granted to Ada Lovelace at Front Door-Reader 1", arrMessage[0]);
            // Code 11220 turns into event code 96220. The date "12/11/2026" is read day first,
            // giving 2026-12-11, and the address is controller address 1.1.1 followed by .DR01.
            Assert.Equal(new[] { "96220", "Access Task", "2026-12-11 10:15:30", "1.1.1.DR01", "False", "1" }, arrMessage.Skip(1).Take(6));
            Assert.Equal(new[] { "1", "Front Door", "0", "", "1001", "Ada", "Lovelace", "0", "Front Door", "1.1.1.RD01" }, arrMessage.Skip(7).Take(10));
        }

        [Fact]
        public void FailingProcedureRaisesSqlException()
        {
            var objDataAccessLayer = new TelmeRa(Helpers.ConnectionString);
            objDataAccessLayer.TestConnection();

            var ex = Assert.Throws<SqlException>(() => objDataAccessLayer.ExecuteNonQueryByCommand("Edge_SP_NoSuchProcedure"));
            Assert.Contains("Edge_SP_NoSuchProcedure", ex.Message);
            // Controller id 99 has no row, so the table is empty and the single-value call returns
            // an empty string rather than null.
            Assert.Equal(0, objDataAccessLayer.GetDataSetByCommand("Edge_SP_GetControllerDetails", new List<Array> { new[] { "@iControllerID", "Int", "99" } }).Rows.Count);
            Assert.Equal("", objDataAccessLayer.GetExecuteNonQueryByCommand("Edge_SP_GetControllerDetails", new List<Array> { new[] { "@iControllerID", "Int", "99" } }));
        }
    }
}
