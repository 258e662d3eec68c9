/*
 * Runs the whole upgrade against a SqlServerStandIn seeded by CreateDatabase and judges it by the
 * recorded calls and log messages. The first test checks the order of commands, the staged rename
 * with its SHA-1 name hash, and the saved template. The second covers an empty connection string,
 * a repeated run, and unreadable template XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Cyleno.AC.EntityCore.DbProvider;
using SPPSetupExtensions.EntityUpgrade;
using Stubs;
using Xunit;

namespace Tests
{
    public class EntityUpgradeTests
    {
        private const string ConnectionString = "Server=localhost;Database=Cyleno";
        private static readonly Guid ConfigId = Guid.NewGuid();

        [Fact]
        public void RunUpgradesChangedSystemNamesAndTemplatesThenCleansUp()
        {
            // Gives the old root element and this test's ConfigId, so the saved template must show
            // the renamed root and the same id.
            SqlServerStandIn database = CreateDatabase("<EndpointJobConfiguration><ConfigId>" + ConfigId + "</ConfigId></EndpointJobConfiguration>");

            EntityUpgradeExtension.Run(ConnectionString, message => { });

            // Compares only the first word of each command text: "INSERT" is the staged row and
            // "IF" the statement ending in DROP PROCEDURE.
            Assert.Equal(new[]
            {
                "CylenoOD.EntityProcessStaging", "CylenoOD.OperationProcessStaging", "CylenoOD.GetPlainedObjectEntityByType",
                "INSERT", "CylenoOD.UpgradeEntitySysNames", "CylenoOD.RemoveEntityProperties", "CylenoBP.RemoveEntityProperties",
                "CylenoBP.GetVawTemplate", "CylenoBP.SaveVawTemplate", "CylenoOD.UpgradeCleanup", "IF"
            }, database.Calls.Select(c => c.Key.Split(' ')[0]));

            Dictionary<string, object> staged = database.Calls.Single(c => c.Key.StartsWith("INSERT INTO CylenoBP.UpdateSysNameStaging")).Value;
            // Laptop01's stored name lacks the "Acme" prefix carried by its source Acme\Office.
            // Server01 already has it, and Single confirms that only one row is staged.
            Assert.Equal("Office\\Laptop01", staged["OldSysName"]);
            Assert.Equal("Acme\\Office\\Laptop01", staged["NewSysName"]);
            Assert.Equal(SHA1.HashData(Encoding.UTF8.GetBytes("Acme\\Office\\Laptop01")), ((SqlBinary)staged["NewSysNameHash"]).Value);
            Assert.Equal("Id", staged["IdPropertySysName"]);
            Assert.Equal("Acme\\Office", staged["IdPropertyValue"]);

            Dictionary<string, object> saved = database.Calls.Single(c => c.Key == "CylenoBP.SaveVawTemplate").Value;
            Assert.Equal("EndpointJobConfigurationV2", XDocument.Parse((string)saved["TemplateData"]).Root.Name);
            Assert.Equal(ConfigId, saved["ConfigId"]);

            Assert.EndsWith("DROP PROCEDURE [CylenoOD].[UpgradeCleanup]", database.Calls.Last().Key);
        }

        [Fact]
        public void RunFailsOnMissingConnectionOrBrokenTemplateAndOnlyLogsAFailedCleanup()
        {
            CreateDatabase("<EndpointJobConfigurationV2/>");
            var log = new List<string>();

            Assert.Throws<ArgumentNullException>(() => EntityUpgradeExtension.Run("", log.Add));

            EntityUpgradeExtension.Run(ConnectionString, log.Add);
            Assert.DoesNotContain(log, m => m.Contains("manually"));
            EntityUpgradeExtension.Run(ConnectionString, log.Add);
            Assert.Contains("Call [CylenoOD].[UpgradeCleanup] stored procedure manually", log);

            CreateDatabase("<EndpointJobConfiguration>");
            log.Clear();

            // The unclosed root makes the template XML unreadable, which must fail the run after a
            // log message.
            Assert.ThrowsAny<Exception>(() => EntityUpgradeExtension.Run(ConnectionString, log.Add));
            Assert.Contains(log, m => m.StartsWith("Errorneous XML"));
        }

        private static SqlServerStandIn CreateDatabase(string templateData)
        {
            var database = new SqlServerStandIn();
            DataTable entities = database.ResultSets.Tables["CylenoOD.GetPlainedObjectEntityByType"];
            // Columns in order: entity system name, entity type, source id, property sysname,
            // value; the trailing columns left out stay DBNull.
            entities.Rows.Add("Acme\\Office", "Endpoint", "", "Id", "Acme");
            entities.Rows.Add("Acme\\Office", "Endpoint", "", "Name", "Office");
            entities.Rows.Add("Office\\Laptop01", "Endpoint", "Acme\\Office", "Name", "Laptop01");
            entities.Rows.Add("Acme\\Office\\Server01", "Endpoint", "Acme\\Office", "Name", "Server01");
            database.ResultSets.Tables["CylenoBP.GetVawTemplate"].Rows.Add(1, Guid.NewGuid(), "Daily backup", 1, 0, "", 1, 0, templateData);
            EntityProvider.ProviderFactory = database;
            return database;
        }
    }
}
