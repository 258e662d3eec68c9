/*
 * Reads and writes template records through two stored procedures, opening a fresh EntityProvider,
 * and so a fresh connection, for each call and releasing it when the call returns. GetVawTemplate
 * maps each result row onto a GetVawTemplateResult by matching column names to property names.
 * SaveVawTemplate passes its sixteen arguments as named procedure parameters.
 */
using System;
using System.Collections.Generic;
using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.RCOP.DataAccessObject.CompositeTypes;

namespace Cyleno.RCOP.DataAccess
{
    public class DBProviderBR
    {
        private readonly string _connectionString;
        private readonly TimeSpan _timeout;

        public DBProviderBR(string connectionString, TimeSpan timeout)
        {
            _connectionString = connectionString;
            _timeout = timeout;
        }

        public List<GetVawTemplateResult> GetVawTemplate()
        {
            using (var entityProvider = new EntityProvider(_connectionString, _timeout))
            {
                // ExecuteQuery reads the whole result into a list before the using block disposes
                // the provider, so the returned list stays usable after the connection is closed.
                return entityProvider.DbProvider.ExecuteQuery<GetVawTemplateResult>("CylenoBP.GetVawTemplate");
            }
        }

        public void SaveVawTemplate(int templateId, Guid instanceUid, Guid configId, string templateName, int templateType,
            int accessMode, string description, int companyId, int creatorType, string templateData, string templateSettings,
            int repositoryQuotaGb, bool createSubFolders, bool createSubtenants, int revision, bool needUpdateInstanceUid)
        {
            // Each key becomes a parameter name with an "@" prefix, and a null string such as
            // description is sent as DBNull.
            var parameters = new Dictionary<string, object>
            {
                { "TemplateId", templateId },
                { "InstanceUid", instanceUid },
                { "ConfigId", configId },
                { "TemplateName", templateName },
                { "TemplateType", templateType },
                { "AccessMode", accessMode },
                { "Description", description },
                { "CompanyID", companyId },
                { "CreatorType", creatorType },
                { "TemplateData", templateData },
                { "TemplateSettings", templateSettings },
                { "RepositoryQuotaGB", repositoryQuotaGb },
                { "CreateSubFolders", createSubFolders },
                { "CreateSubtenants", createSubtenants },
                { "Revision", revision },
                { "NeedUpdateInstanceUid", needUpdateInstanceUid }
            };

            using (var entityProvider = new EntityProvider(_connectionString, _timeout))
            {
                entityProvider.DbProvider.ExecuteNonQuery("CylenoBP.SaveVawTemplate", parameters);
            }
        }
    }
}

namespace Cyleno.RCOP.DataAccessObject.CompositeTypes
{
    /// <summary>
    /// Row shape for GetVawTemplate: ExecuteQuery looks up each property by name, so every property
    /// needs a column of the same name, or reading the row throws.
    /// </summary>
    public class GetVawTemplateResult
    {
        public int TemplateId { get; set; }
        public Guid InstanceUid { get; set; }
        public string TemplateName { get; set; }
        public int TemplateType { get; set; }
        public int AccessMode { get; set; }
        public string Description { get; set; }
        public int CompanyID { get; set; }
        public int CreatorType { get; set; }
        public string TemplateData { get; set; }
        public string TemplateSettings { get; set; }
        public int RepositoryQuotaGB { get; set; }
        public bool CreateSubFolders { get; set; }
        public bool CreateSubtenants { get; set; }
        public int Revision { get; set; }
    }
}
