/*
 * One entity whose system name changes from OldSysName to NewSysName, together with a property
 * sysname and value that identify it.
 */
using System;

namespace SPPSetupExtensions.EntityUpgrade
{
    public class SysNameUpgradeItem
    {
        public Type EntityType { get; set; }
        public string OldSysName { get; set; }
        public string NewSysName { get; set; }
        public string IdPropertySysName { get; set; }
        public string IdPropertyValue { get; set; }
    }
}
