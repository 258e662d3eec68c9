/*
 * Runs two staging stored procedures without parameters on the EntityProvider's shared connection,
 * logging a begin line and an end line around each.
 */
using Cyleno.AC.EntityCore.DbProvider;

namespace SPPSetupExtensions.EntityUpgrade
{
    public class StagingProcessor
    {
        private readonly EntityProvider _entityProvider;
        private readonly LogAcceptor _log;

        public StagingProcessor(EntityProvider entityProvider, LogAcceptor log)
        {
            _entityProvider = entityProvider;
            _log = log;
        }

        public void EntityProcessStaging()
        {
            Execute("CylenoOD.EntityProcessStaging");
        }

        public void OperationProcessStaging()
        {
            Execute("CylenoOD.OperationProcessStaging");
        }

        private void Execute(string procedureName)
        {
            _log.Write(procedureName + " begin");
            _entityProvider.DbProvider.ExecuteNonQuery(procedureName);
            // The end line is written only when the procedure returns, so after a failure the log
            // shows just the begin line.
            _log.Write(procedureName + " end");
        }
    }
}
