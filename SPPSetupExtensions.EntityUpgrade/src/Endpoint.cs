/*
 * Entity registered under the type sysname "Endpoint". Its SystemName joins Id and Name with a
 * backslash, so Id "Acme" and Name "Office" give "Acme\Office".
 */
using System;
using Cyleno.MBP.EntityCore.EntityAttributes;
using Cyleno.MBP.EntityCore.EntityClass;

namespace Cyleno.MBP.EntityImpl.Vaw
{
    [EntityType("Endpoint")]
    public class Endpoint : BaseEntity, IEntitySystemName
    {
        public Endpoint(Guid agentId)
            : base(agentId)
        {
        }

        [EntityProperty("Id")]
        public string Id { get; set; }

        [EntityProperty("Name")]
        public string Name { get; set; }

        public override string SystemName
        {
            get { return Id + "\\" + Name; }
        }
    }
}
