/*
 * Attributes that tag entity classes and their properties with sysnames, which BaseEntity's
 * lookups compare by exact, case-sensitive equality.
 */
using System;

namespace Cyleno.MBP.EntityCore.EntityAttributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EntityTypeAttribute : Attribute
    {
        public EntityTypeAttribute(string entityTypeSysName)
        {
            EntityTypeSysName = entityTypeSysName;
        }

        public string EntityTypeSysName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public EntityPropertyAttribute(string propSysName)
        {
            PropSysName = propSysName;
        }

        public string PropSysName { get; }
    }
}
