/*
 * Base class for entities that carry an agent id, a guid, a creation time and child entities, with
 * reflection helpers that map sysnames from attributes to entity types and properties.
 * GetPropertyByPropertySysname finds the type through GetTypeBySysnameEntityType, which searches
 * only the assembly that declares BaseEntity. SetValue then writes a value, optionally converted,
 * into the property it found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Cyleno.MBP.EntityCore.EntityAttributes;

namespace Cyleno.MBP.EntityCore.EntityClass
{
    public abstract class BaseEntity
    {
        private readonly List<BaseEntity> _childEntities = new List<BaseEntity>();

        protected BaseEntity(Guid agentId)
        {
            AgentId = agentId;
        }

        public Guid AgentId { get; }
        public Guid EntityGuid { get; set; }
        public DateTime TimeCreated { get; set; }
        public abstract string SystemName { get; }

        public void AddChildEntity(BaseEntity child)
        {
            _childEntities.Add(child);
        }

        public static Type GetTypeBySysnameEntityType(string entityTypeSysName, Type targetType)
        {
            // Returns the first type in targetType's assembly that is assignable to targetType and
            // declares, not inherits, an EntityTypeAttribute whose sysname matches exactly, or
            // null when there is none.
            return targetType.Assembly.GetTypes().FirstOrDefault(type => targetType.IsAssignableFrom(type)
                && type.GetCustomAttributes<EntityTypeAttribute>(false).Any(a => a.EntityTypeSysName == entityTypeSysName));
        }

        public static PropertyInfo GetPropertyByPropertySysname(string entityTypeSysName, string propertySysName)
        {
            Type entityType = GetTypeBySysnameEntityType(entityTypeSysName, typeof(BaseEntity));

            if (entityType == null)
            {
                return null;
            }

            return entityType.GetProperties().FirstOrDefault(property =>
                property.GetCustomAttributes<EntityPropertyAttribute>(false).Any(a => a.PropSysName == propertySysName));
        }

        public static void SetValue(BaseEntity entity, PropertyInfo property, object value, object defaultValue, bool convert)
        {
            // A null value falls back to defaultValue, and if both are null then null is written
            // without conversion. Conversion uses the invariant culture, so "1.5" becomes 1.5 for
            // a double property under any machine locale.
            object newValue = value ?? defaultValue;

            if (convert && newValue != null)
            {
                newValue = TypeDescriptor.GetConverter(property.PropertyType).ConvertFrom(null, CultureInfo.InvariantCulture, newValue);
            }

            property.SetValue(entity, newValue);
        }
    }

    public interface IEntitySystemName
    {
        string Id { get; set; }
    }
}
