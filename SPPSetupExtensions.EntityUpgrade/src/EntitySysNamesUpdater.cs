/*
 * Writes changed endpoint system names to the database through a staging table. Start takes from
 * GetModifiedSysnames the items whose stored and recomputed names differ and groups them by entity
 * type. For each type it fills a fresh DataTable with every name next to its SHA-1 hash, bulk
 * inserts it into CylenoBP.UpdateSysNameStaging and then runs CylenoOD.UpgradeEntitySysNames. The
 * procedure therefore runs once per type, right after that type's rows are inserted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.MBP.DeploymentManager.Deployment;
using Cyleno.MBP.EntityCore.EntityClass;
using Cyleno.MBP.EntityImpl.Vaw;

namespace SPPSetupExtensions.EntityUpgrade
{
    class EntitySysNamesUpdater
    {
        private readonly EntityProvider _enProvider;
        private readonly DbProvider _dbProvider;
        private readonly LogAcceptor _log;

        /// <summary>
        /// All three dependencies are required; this class neither creates nor disposes them.
        /// </summary>
        public EntitySysNamesUpdater(EntityProvider enProvider, DbProvider dbProvider, LogAcceptor log)
        {
            if (enProvider == null)
            {
                throw new ArgumentNullException("enProvider");
            }
            if (dbProvider == null)
            {
                throw new ArgumentNullException("dbProvider");
            }
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            _enProvider = enProvider;
            _dbProvider = dbProvider;
            _log = log;
        }


        public void Start()
        {
            _log.Write("EntitySysNamesUpdater.Start begin");

            // GroupBy buffers all modified items before the first group is written.
            foreach (IGrouping<Type, SysNameUpgradeItem> items in GetModifiedSysnames().GroupBy(x => x.EntityType))
            {
                _log.Write("Upgrade " + items.Key.Name + " type entities");

                // A new table per group keeps one type's rows from being inserted again together
                // with the next type.
                BulkDataTable sysNameUpgradeTable = CreateBulkTable();

                foreach (SysNameUpgradeItem item in items)
                {
                    AddItem(sysNameUpgradeTable, item);
                }

                _dbProvider.BulkInsert(sysNameUpgradeTable);
                _dbProvider.ExecuteNonQuery("CylenoOD.UpgradeEntitySysNames");
            }

            _log.Write("EntitySysNamesUpdater.Start end");
        }

        private static BulkDataTable CreateBulkTable()
        {
            // Column order matters, because AddItem supplies values by position in this same
            // order. TableMap sends each column to a destination column of the same name.
            return new BulkDataTable
               {
                   TableName = "CylenoBP.UpdateSysNameStaging",
                   Table = new DataTable("CylenoBP.UpdateSysNameStaging") { Columns = 
                {
                    { "OldSysName", typeof(string) },
                    { "OldSysNameHash", typeof(SqlBinary) },
                    { "NewSysName", typeof(string) },
                    { "NewSysNameHash", typeof(SqlBinary) },
                    { "IdPropertySysName", typeof(string) },
                    { "IdPropertyValue", typeof(string) },
                    { "IdPropertyValueHash", typeof(SqlBinary) }
                } },

                   TableMap = new Dictionary<string, string>
                {                    
                    { "OldSysName", "OldSysName" },
                    { "OldSysNameHash", "OldSysNameHash" },
                    { "NewSysName", "NewSysName" },
                    { "NewSysNameHash", "NewSysNameHash" },
                    { "IdPropertySysName", "IdPropertySysName" },
                    { "IdPropertyValue", "IdPropertyValue" },
                    { "IdPropertyValueHash", "IdPropertyValueHash" }
                }
               };
        }

        private static void AddItem(BulkDataTable table, SysNameUpgradeItem item)
        {
            table.Table.Rows.Add(new object[]
               {
                   item.OldSysName,
                   GetHash(item.OldSysName),
                   item.NewSysName,
                   GetHash(item.NewSysName),
                   item.IdPropertySysName,
                   item.IdPropertyValue,
                   GetHash(item.IdPropertyValue)
               });
        }

        /// <summary>
        /// Returns the 20-byte SHA-1 of the UTF-8 bytes, or an empty array for null or empty input,
        /// so a missing Id value is stored with an empty hash.
        /// </summary>
        private static byte[] GetHash(string input)
        {
            var retVal = new byte[0];

            if (!string.IsNullOrEmpty(input))
            {
                using (var s = new SHA1Managed())
                {
                    retVal = s.ComputeHash(Encoding.UTF8.GetBytes(input));
                }
            }

            return retVal;
        }

        private IEnumerable<SysNameUpgradeItem> GetModifiedSysnames()
        {
            _log.Write("GetModifiedSysnames begin");

            using (var entityLoader = new EntityLoader(_enProvider))
            {
                _log.Write("EntityLoader initialized");

                // Only Endpoint entities are examined.
                IEnumerable<SysNameUpgradeItem> endpoints = entityLoader.GetOldToNewSystemNameCollation<Endpoint>();

                _log.Write("Old to new SystemName collation created");

                // The comparison is ordinal and ignores case, so "Ep1" becoming "EP1" is not
                // treated as a change. The filter is deferred and runs when Start enumerates it.
                IEnumerable<SysNameUpgradeItem> changedSysnames = endpoints.Where(x => !string.Equals(x.OldSysName, x.NewSysName, StringComparison.OrdinalIgnoreCase));

                _log.Write("GetModifiedSysnames end");
                return changedSysnames;
            }

        }
    }
}
