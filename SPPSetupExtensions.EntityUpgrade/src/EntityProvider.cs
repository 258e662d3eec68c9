/*
 * Creates opened database connections through the static ProviderFactory, which is SQL Server's
 * unless replaced. It creates one shared DbProvider, with the given timeout, on the first read of
 * DbProvider, and Dispose closes that provider's connection if it was ever created.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Cyleno.AC.EntityCore.DbProvider
{
    public class EntityProvider : IDisposable
    {
        private readonly TimeSpan _timeout;
        private DbProvider _dbProvider;

        public EntityProvider(string connectionString, TimeSpan timeout)
        {
            ConnectionString = connectionString;
            _timeout = timeout;
        }

        /// <summary>
        /// Because it is static, a replacement factory applies to every connection any
        /// EntityProvider creates afterwards.
        /// </summary>
        public static DbProviderFactory ProviderFactory { get; set; } = SqlClientFactory.Instance;

        public string ConnectionString { get; }

        internal DbProvider DbProvider
        {
            get
            {
                if (_dbProvider == null)
                {
                    _dbProvider = new DbProvider(this, ConnectionString, _timeout);
                }

                return _dbProvider;
            }
        }

        internal DbConnection CreateConnection(string connectionString)
        {
            DbConnection connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
            _dbProvider?.Dispose();
        }
    }
}
