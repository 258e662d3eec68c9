/*
 * Runs the upgrade steps in a fixed order on one StoredEntitiesUpgrade built with the callback,
 * and disposes it even if a step throws.
 */
using System;

namespace SPPSetupExtensions.EntityUpgrade
{
    public static class EntityUpgradeExtension
    {
        public static void Run(string connectionString, Action<string> callback)
        {
            using (var upgrade = new StoredEntitiesUpgrade(connectionString, callback))
            {
                upgrade.ProcessStaging();
                upgrade.UpgradeEntitySystemNames();
                upgrade.RemoveEntityProperties();
                upgrade.UpgradePolicies();
                upgrade.Cleanup();
            }
        }
    }
}
