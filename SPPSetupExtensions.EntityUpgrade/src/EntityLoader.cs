/*
 * Rebuilds stored entities of one entity type from flat property rows and pairs each entity's
 * stored system name with the one it computes now. GetOldToNewSystemNameCollation fetches the rows
 * for the type through the inherited loader. GetObjects groups the rows into entity instances,
 * sets their properties and links children to parents, so each child's Id takes its parent's
 * recomputed SystemName. Each resulting entity becomes a SysNameUpgradeItem with its old and new
 * names plus the system name and value of its Id property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.MBP.EntityCore.EntityAttributes;
using Cyleno.MBP.EntityCore.EntityClass;
using Cyleno.MBP.EntityImpl.Vaw;

namespace SPPSetupExtensions.EntityUpgrade
{
    class EntityLoader : EntityFirstTimeLoader
    {
        public EntityLoader(EntityProvider enProvider) 
            : base(enProvider)
        {
        }

        public IEnumerable<SysNameUpgradeItem> GetOldToNewSystemNameCollation<TUpLevelEntity>()
            where TUpLevelEntity : BaseEntity
        {
            Type entityType = typeof (TUpLevelEntity);
            // The attribute is read only from TUpLevelEntity itself, not from its base types;
            // without it no rows are queried.
            var entityTypeAttribute = entityType.GetCustomAttributes(typeof (EntityTypeAttribute), false).FirstOrDefault() as EntityTypeAttribute;

            if (entityTypeAttribute != null)
            {
                ICollection<GetContainmentObjectEntityByType> queryResult = GetPlainedObjectEntityByType(entityTypeAttribute.EntityTypeSysName);

                // The Select is deferred, so GetIdProperty runs only when the caller enumerates;
                // the entities themselves are already built by GetObjects.
                return GetObjects(entityType, queryResult)
                    .Select(x =>
                    {
                        string idPropertySysName;
                        string idPropertyValue;
                        GetIdProperty(x.Entity as IEntitySystemName, out idPropertySysName, out idPropertyValue);
                        return new SysNameUpgradeItem
                        {
                            EntityType = x.Entity.GetType(),
                            OldSysName = x.StoredSystemName,
                            NewSysName = x.Entity.SystemName,
                            IdPropertySysName = idPropertySysName,
                            IdPropertyValue = idPropertyValue
                        };
                    });

            }

            // A type without EntityTypeAttribute yields null, not an empty sequence.
            return null;
        }

        /// <summary>
        /// Holds the system name as read from storage next to the entity, whose SystemName can
        /// differ once properties and a parent Id are applied.
        /// </summary>
        internal class EntityContainer
        {
            public string StoredSystemName { get; set; }
            public BaseEntity Entity { get; set; }
        }
        /// <summary>
        /// Each row holds one property value of one entity. Only entities with a non-empty SourceId
        /// are returned, because root entities are removed from the map before the final
        /// flattening.
        /// </summary>
        private static List<EntityContainer> GetObjects(Type targetType,
           IEnumerable<GetContainmentObjectEntityByType> resultSet)
        {
            var entityContainers = new Dictionary<string, EntityContainer>();
            var entitySourceMap = new Dictionary<string, List<EntityContainer>>();

            foreach (GetContainmentObjectEntityByType coe in resultSet)
            {
                // Rows for the same entity share this key: names A, type T and source S give
                // "A:T:S", so a second row with that key only sets another property.
                string key = coe.EntitySystemName + ":" + coe.EntityTypeSystemName + ":" + coe.SourceId;
                EntityContainer entityContainer;

                // Create a new entity container if there is not one already
                if (!entityContainers.TryGetValue(key, out entityContainer))
                {
                    entityContainer = new EntityContainer();
                    entityContainer.StoredSystemName = coe.EntitySystemName;

                    Type realType = BaseEntity.GetTypeBySysnameEntityType(coe.EntityTypeSystemName, targetType);

                    // An unresolvable type skips this row without storing a container, so the next
                    // row with the same key tries the lookup again.
                    if (realType == null)
                    {
                        continue;
                    }

                    entityContainer.Entity = (BaseEntity)Activator.CreateInstance(realType, coe.AgentId);
                    entityContainer.Entity.EntityGuid = coe.EntityGuid;
                    entityContainer.Entity.TimeCreated = coe.TimeCreated;

                    entityContainers[key] = entityContainer;

                    List<EntityContainer> containerList;

                    // Containers are grouped by SourceId, which GetRelatedObject later matches
                    // against a parent's stored system name.
                    if (!entitySourceMap.TryGetValue(coe.SourceId, out containerList))
                    {
                        containerList = new List<EntityContainer>();
                    }

                    containerList.Add(entityContainer);

                    entitySourceMap[coe.SourceId] = containerList;
                }

                // And set its property
                PropertyInfo prop = BaseEntity.GetPropertyByPropertySysname(coe.EntityTypeSystemName, coe.EntityTypePropertySystemName);

                if (null != prop && prop.CanWrite)
                {
                    BaseEntity.SetValue(entityContainer.Entity, prop, coe.Value, coe.Value, true);
                }
            }

            // Now add the child entities to their parent entities
            List<EntityContainer> rootEntities = GetRootObjects(entitySourceMap);
            // Roots are collected before this removal, so they are still linked to their children
            // but are left out of the returned list.
            entitySourceMap.Remove(string.Empty);

            foreach (EntityContainer rootEntity in rootEntities)
            {
                GetRelatedObject(rootEntity, entitySourceMap);
            }

            // Children that no root reaches stay in the map and are returned without the Id that
            // linking would set.
            return entitySourceMap.Values.SelectMany(x => x).Distinct().ToList();
        }

        private static List<EntityContainer> GetRootObjects(Dictionary<string, List<EntityContainer>> childs)
        {
            var res = new List<EntityContainer>();

            foreach (string key in childs.Keys.Where(source => string.IsNullOrEmpty(source)))
            {
                res.AddRange(childs[key]);
            }

            return res;
        }

        /// <summary>
        /// Works depth-first. Each child's Id is set from the parent's current SystemName before
        /// the child is recursed into, so grandchildren see the child's updated name.
        /// </summary>
        private static void GetRelatedObject(EntityContainer root, Dictionary<string, List<EntityContainer>> childs)
        {
            List<EntityContainer> children;

            if (childs.TryGetValue(root.StoredSystemName, out children))
            {
                foreach (EntityContainer child in children)
                {
                    var childEntity = child.Entity as IEntitySystemName;

                    if (childEntity != null)
                    {
                        childEntity.Id = root.Entity.SystemName;
                    }

                    root.Entity.AddChildEntity(child.Entity);
                    GetRelatedObject(child, childs);
                }
            }
        }

        /// <summary>
        /// Both outputs stay null unless the entity has a non-null Id and a public Id property
        /// marked with EntityPropertyAttribute; that attribute's PropSysName becomes the output
        /// name.
        /// </summary>
        private static void GetIdProperty(IEntitySystemName entity, out string idSysName, out string idValue)
        {
            idSysName = null;
            idValue = null;

            if (entity == null || entity.Id == null)
            {
                return;
            }

            PropertyInfo idProperty = entity.GetType().GetProperty("Id");
            var propAttr = idProperty == null ? null : idProperty.GetCustomAttribute<EntityPropertyAttribute>();

            if (propAttr == null)
            {
                return;
            }

            idSysName = propAttr.PropSysName;
            idValue = entity.Id;
        }
    }
}
