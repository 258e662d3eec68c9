/*
 * Opens its own DbProvider as soon as it is constructed, separate from the one the EntityProvider
 * caches, using that provider's connection string and the 30-second default timeout. It lets
 * subclasses query plain object entity rows by entity type sysname, and Dispose closes that
 * connection. Each GetContainmentObjectEntityByType row carries one property sysname and its value
 * for an entity.
 */
using System;
using System.Collections.Generic;

namespace Cyleno.AC.EntityCore.DbProvider
{
    public class EntityFirstTimeLoader : IDisposable
    {
        private readonly DbProvider _dbProvider;

        public EntityFirstTimeLoader(EntityProvider enProvider)
        {
            _dbProvider = new DbProvider(enProvider, enProvider.ConnectionString);
        }

        protected ICollection<GetContainmentObjectEntityByType> GetPlainedObjectEntityByType(string entityTypeSysName)
        {
            return _dbProvider.ExecuteQuery<GetContainmentObjectEntityByType>("CylenoOD.GetPlainedObjectEntityByType",
                new Dictionary<string, object> { { "EntityTypeSystemName", entityTypeSysName } });
        }

        public void Dispose()
        {
            _dbProvider.Dispose();
        }
    }

    public class GetContainmentObjectEntityByType
    {
        public string EntitySystemName { get; set; }
        public string EntityTypeSystemName { get; set; }
        public string SourceId { get; set; }
        public string EntityTypePropertySystemName { get; set; }
        public string Value { get; set; }
        public Guid AgentId { get; set; }
        public Guid EntityGuid { get; set; }
        public DateTime TimeCreated { get; set; }
    }
}
