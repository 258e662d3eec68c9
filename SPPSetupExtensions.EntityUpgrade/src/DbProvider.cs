/*
 * Wraps one open DbConnection and runs commands on it: stored procedures with or without results,
 * plain SQL text, and inserts built row by row from a BulkDataTable. Every public method goes
 * through CreateCommand, which applies the timeout and turns a name/value dictionary into
 * parameters prefixed with "@". The connection arrives already opened from
 * EntityProvider.CreateConnection and is closed by Dispose, so commands work only between
 * construction and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Cyleno.MBP.DeploymentManager.Deployment;

namespace Cyleno.AC.EntityCore.DbProvider
{
    public class DbProvider : IDisposable
    {
        private readonly DbConnection _connection;
        private readonly TimeSpan _timeout;

        /// <summary>
        /// Uses a 30-second command timeout.
        /// </summary>
        public DbProvider(EntityProvider entityProvider, string connectionString)
            : this(entityProvider, connectionString, TimeSpan.FromSeconds(30))
        {
        }

        public DbProvider(EntityProvider entityProvider, string connectionString, TimeSpan timeout)
        {
            _connection = entityProvider.CreateConnection(connectionString);
            _timeout = timeout;
        }

        public void ExecuteNonQuery(string procedureName, IDictionary<string, object> parameters = null)
        {
            using (DbCommand command = CreateCommand(procedureName, CommandType.StoredProcedure, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        public void ExecuteSqlCommand(string sql)
        {
            using (DbCommand command = CreateCommand(sql, CommandType.Text, null))
            {
                command.ExecuteNonQuery();
            }
        }

        public List<T> ExecuteQuery<T>(string procedureName, IDictionary<string, object> parameters = null)
            where T : new()
        {
            var result = new List<T>();

            using (DbCommand command = CreateCommand(procedureName, CommandType.StoredProcedure, parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Each row becomes a new T whose public properties are filled by column name, with
                // DBNull turned into null.
                while (reader.Read())
                {
                    var item = new T();

                    foreach (PropertyInfo property in typeof(T).GetProperties())
                    {
                        object value = reader[property.Name];
                        property.SetValue(item, value == DBNull.Value ? null : value);
                    }

                    result.Add(item);
                }
            }

            return result;
        }

        public void BulkInsert(BulkDataTable table)
        {
            // Builds one statement for all rows. With table T and map {Src: Dst, Qty: Amount} it
            // reads "INSERT INTO T (Dst, Amount) VALUES (@Src, @Qty)", because a dictionary's Keys
            // and Values enumerate in the same order.
            string sql = "INSERT INTO " + table.TableName + " (" + string.Join(", ", table.TableMap.Values)
                + ") VALUES (@" + string.Join(", @", table.TableMap.Keys) + ")";

            foreach (DataRow row in table.Table.Rows)
            {
                var parameters = new Dictionary<string, object>();

                foreach (string column in table.TableMap.Keys)
                {
                    parameters[column] = row[column];
                }

                using (DbCommand command = CreateCommand(sql, CommandType.Text, parameters))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            _connection.Close();
        }

        private DbCommand CreateCommand(string text, CommandType commandType, IDictionary<string, object> parameters)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = text;
            command.CommandType = commandType;
            // Keeps whole seconds only, so a 1.9-second timeout becomes 1, and 0 means ADO.NET
            // waits without limit.
            command.CommandTimeout = (int)_timeout.TotalSeconds;

            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    DbParameter dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = "@" + parameter.Key;
                    // A null value is sent as DBNull.Value, the value providers need for SQL NULL.
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
            }

            return command;
        }
    }
}
