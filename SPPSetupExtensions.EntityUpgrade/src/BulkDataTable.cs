/*
 * One bulk insert: the target table, the source rows, and a map from each source column to its
 * target column.
 */
using System.Collections.Generic;
using System.Data;

namespace Cyleno.MBP.DeploymentManager.Deployment
{
    public class BulkDataTable
    {
        public string TableName { get; set; }
        public DataTable Table { get; set; }
        public Dictionary<string, string> TableMap { get; set; }
    }
}
