/*
 * Drives database upgrade steps for stored entities and VAW job templates over one connection
 * string. The constructor builds a DBProviderBR and an EntityProvider with a 30-minute timeout and
 * wraps the caller's callback in a LogAcceptor that every step shares. ProcessStaging,
 * RemoveEntityProperties, UpgradeEntitySystemNames and UpgradePolicies each log a failure and
 * rethrow it, while Cleanup only logs it. Steps that run stored procedures open their own
 * DbProvider on top of the shared EntityProvider and dispose it when done; Dispose releases the
 * EntityProvider.
 */
using System;

using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.MBP.EntityImpl.Vaw.Config;
using Cyleno.MBP.Utilities.Serialization;
using Cyleno.RCOP.DataAccess;
using Cyleno.RCOP.DataAccessObject.CompositeTypes;

namespace SPPSetupExtensions.EntityUpgrade
{
    internal class StoredEntitiesUpgrade :
        IDisposable
    {
        private readonly DBProviderBR _dBProviderBr;
        private readonly LogAcceptor _log;
        private readonly string _connectionString;
        private readonly EntityProvider _entityProvider;

        private const int DbTimeout = 30; // Minutes
        private const int DbRemoveEntityPropertiesTimeout = 60; //Minutes

        /// <summary>
        /// A null or empty connection string is rejected before any provider is created; the
        /// callback goes to LogAcceptor unchecked.
        /// </summary>
        public StoredEntitiesUpgrade(string connectionString, Action<string> callback)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            _connectionString = connectionString;

            _dBProviderBr = new DBProviderBR(connectionString, TimeSpan.FromMinutes(DbTimeout));
            _log = new LogAcceptor(callback);
            _entityProvider = new EntityProvider(_connectionString, TimeSpan.FromMinutes(DbTimeout));
        }

        public void ProcessStaging()
        {
            try
            {
                // Entity staging is processed before operation staging; if the first call throws,
                // the second does not run.
                var processor = new StagingProcessor(_entityProvider, _log);
                processor.EntityProcessStaging();
                processor.OperationProcessStaging();
            }
            catch (Exception ex)
            {
                _log.Write("Failed process staging", ex);
                throw;
            }
        }

        internal void RemoveEntityProperties()
        {
            _log.Write("Remove entity properties...");

            try
            {
                // Uses the longer 60-minute timeout. The CylenoOD procedure runs before the
                // CylenoBP one on the same provider.
                using (DbProvider dbProvider = new DbProvider(_entityProvider, _connectionString, TimeSpan.FromMinutes(DbRemoveEntityPropertiesTimeout)))
                {
                    dbProvider.ExecuteNonQuery("CylenoOD.RemoveEntityProperties");
                    dbProvider.ExecuteNonQuery("CylenoBP.RemoveEntityProperties");
                }
            }
            catch (Exception e)
            {
                _log.Write("Failed to update entity system names", e);
                throw;
            }
        }

        public void UpgradeEntitySystemNames()
        {
            _log.Write("Upgrade entity SystemNames...");

            // Update the system names of all entities
            try
            {
                using (var dbProvider = new DbProvider(_entityProvider, _connectionString, TimeSpan.FromMinutes(DbTimeout)))
                {
                    // The updater borrows this DbProvider, so it must finish before the using
                    // block disposes the provider.
                    var sysNamesUpdater = new EntitySysNamesUpdater(_entityProvider, dbProvider, _log);
                    sysNamesUpdater.Start();
                }
            }
            catch (Exception e)
            {
                _log.Write("Failed to update entity system names", e);
                throw;
            }
        }

        public void UpgradePolicies()
        {
            _log.Write("Upgrade policies begin");

            UpgradeVawJobTemplate();          

            _log.Write("Upgrade policies end");
        }

        #region IDisposable

        /// <summary>
        /// Only the EntityProvider is disposed here; each DbProvider is disposed by the method that
        /// creates it.
        /// </summary>
        public void Dispose()
        {
            _entityProvider?.Dispose();
        }

        #endregion

        #region private helpers

        private void UpgradeVawJobTemplate()
        {
            _log.Write("Upgrade VawJobTemplate table begin");

            try
            {
                // Always true, so every saved template is asked to update its instance UID.
                bool needUpdateInstanceUid = true;
                foreach (GetVawTemplateResult template in _dBProviderBr.GetVawTemplate())
                {
                    string xml;
                    EndpointJobConfigurationV2 vawJobTemplateJobConfigurationV2;

                    try
                    {
                        // Converts the template's stored XML, then parses the result so that its
                        // configuration id can be saved with it.
                        var xmlConvertor = new JobConfigurationXmlConvertor(template.TemplateData,
                            template.TemplateName,
                            _log);
                        xml = xmlConvertor.Convert();
                        vawJobTemplateJobConfigurationV2 = EndpointJobConfigurationV2.MakeJobConfiguration(xml, false);
                    }
                    catch
                    {
                        // Logs the raw template XML before rethrowing. The outer catch then ends
                        // the loop, so later templates are not processed, and this method does not
                        // undo templates it has already saved.
                        _log.Write("Errorneous XML:\n" + template.TemplateData);
                        throw;
                    }

                    // All other template fields are written back as they were read; only the
                    // configuration id and the XML change.
                    _dBProviderBr.SaveVawTemplate(template.TemplateId,
                                                  template.InstanceUid,
                                                  vawJobTemplateJobConfigurationV2.GetConfigId(),
                                                  template.TemplateName,
                                                  template.TemplateType,
                                                  template.AccessMode,
                                                  template.Description,
                                                  template.CompanyID,
                                                  template.CreatorType,
                                                  xml,
                                                  template.TemplateSettings,
                                                  template.RepositoryQuotaGB,
                                                  template.CreateSubFolders,
                                                  template.CreateSubtenants,
                                                  template.Revision,
                                                  needUpdateInstanceUid);
                }
            }
            catch (Exception ex)
            {
                _log.Write("Failed to update VawJobTemplate table", ex);
                throw;
            }

            _log.Write("Upgrade VawJobTemplate table end");
        }

        #endregion

        public void Cleanup()
        {
            _log.Write("RemoveTemporaryUpgradeData begin");

            try
            {
                // No timeout is passed, so this provider uses its default.
                using (var dbProvider = new DbProvider(_entityProvider, _connectionString))
                {
                    dbProvider.ExecuteNonQuery("CylenoOD.UpgradeCleanup");

                    // Drops the cleanup procedure after it has run; OBJECT_ID with type 'P' skips
                    // the drop when no such procedure exists.
                    dbProvider.ExecuteSqlCommand("IF OBJECT_ID('[CylenoOD].[UpgradeCleanup]','P') is not null DROP PROCEDURE [CylenoOD].[UpgradeCleanup]");
                }
            }
            catch (Exception e)
            {
                // The failure is not rethrown; the log instead tells the operator to run the
                // procedure by hand.
                _log.Write("Failed to clean temporary upgrade data", e);
                _log.Write("Call [CylenoOD].[UpgradeCleanup] stored procedure manually");
            }

            _log.Write("RemoveTemporaryUpgradeData end");
        }
    }
}
