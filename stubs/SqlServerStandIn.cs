// Stand-in for the product's SQL Server database, for the example and the tests: an in-memory
// ADO.NET provider that records every command, answers a stored procedure with the rows of the
// ResultSets table named after it, and knows no SQL beside DROP PROCEDURE.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.RCOP.DataAccessObject.CompositeTypes;
using Microsoft.Data.SqlClient;

namespace Stubs
{
    public class SqlServerStandIn : DbProviderFactory
    {
        private readonly HashSet<string> _droppedProcedures = new HashSet<string>();

        public SqlServerStandIn()
        {
            ResultSets.Tables.Add(CreateTable("CylenoOD.GetPlainedObjectEntityByType", typeof(GetContainmentObjectEntityByType)));
            ResultSets.Tables.Add(CreateTable("CylenoBP.GetVawTemplate", typeof(GetVawTemplateResult)));
        }

        public DataSet ResultSets { get; } = new DataSet("Database");

        public List<KeyValuePair<string, Dictionary<string, object>>> Calls { get; } = new List<KeyValuePair<string, Dictionary<string, object>>>();

        public override DbConnection CreateConnection()
        {
            return new Connection(this);
        }

        private static DataTable CreateTable(string name, Type rowType)
        {
            var table = new DataTable(name);

            foreach (PropertyInfo property in rowType.GetProperties())
            {
                table.Columns.Add(property.Name, property.PropertyType);
            }

            return table;
        }

        private DataTable Execute(DbCommand command)
        {
            string text = command.CommandText;

            if (_droppedProcedures.Contains(text))
            {
                // SQL Server reports a missing procedure as a SqlException; this stub throws
                // InvalidOperationException instead.
                throw new InvalidOperationException("Could not find stored procedure '" + text + "'.");
            }

            Dictionary<string, object> parameters = command.Parameters.Cast<SqlParameter>()
                .ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value);
            Calls.Add(new KeyValuePair<string, Dictionary<string, object>>(text, parameters));

            Match drop = Regex.Match(text, @"DROP PROCEDURE \[(\w+)\]\.\[(\w+)\]");

            if (drop.Success)
            {
                _droppedProcedures.Add(drop.Groups[1].Value + "." + drop.Groups[2].Value);
            }

            var result = new DataTable();

            if (ResultSets.Tables.Contains(text))
            {
                DataTable table = ResultSets.Tables[text];
                result = table.Clone();

                foreach (DataRow row in table.Rows)
                {
                    if (parameters.All(p => !table.Columns.Contains(p.Key) || Equals(row[p.Key], p.Value)))
                    {
                        result.ImportRow(row);
                    }
                }
            }

            return result;
        }

        private class Connection : DbConnection
        {
            private readonly SqlServerStandIn _database;

            public Connection(SqlServerStandIn database)
            {
                _database = database;
            }

            public override string ConnectionString { get; set; }
            public override string Database { get { return "StandIn"; } }
            public override string DataSource { get { return "StandIn"; } }
            public override string ServerVersion { get { return "StandIn"; } }
            /// <summary>
            /// Always reports Open, even before Open or after Close, unlike SqlConnection, which
            /// reports Closed then.
            /// </summary>
            public override ConnectionState State { get { return ConnectionState.Open; } }

            public override void ChangeDatabase(string databaseName)
            {
            }

            public override void Open()
            {
            }

            /// <summary>
            /// Does nothing, so the connection keeps working after Close; SqlConnection closes and
            /// then rejects commands.
            /// </summary>
            public override void Close()
            {
            }

            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
            {
                throw new NotSupportedException();
            }

            protected override DbCommand CreateDbCommand()
            {
                return new Command(_database) { Connection = this };
            }
        }

        private class Command : DbCommand
        {
            private readonly SqlServerStandIn _database;
            private readonly SqlParameterCollection _parameters = new SqlCommand().Parameters;

            public Command(SqlServerStandIn database)
            {
                _database = database;
            }

            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get; set; }
            protected override DbTransaction DbTransaction { get; set; }
            protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

            public override void Cancel()
            {
            }

            public override void Prepare()
            {
            }

            /// <summary>
            /// Returns the number of result rows that matched, whereas SqlCommand returns the rows
            /// affected by INSERT, UPDATE or DELETE.
            /// </summary>
            public override int ExecuteNonQuery()
            {
                return _database.Execute(this).Rows.Count;
            }

            public override object ExecuteScalar()
            {
                // Not supported here, unlike SqlCommand, which returns the first column of the
                // first row.
                throw new NotSupportedException();
            }

            protected override DbParameter CreateDbParameter()
            {
                return new SqlParameter();
            }

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                return _database.Execute(this).CreateDataReader();
            }
        }
    }
}
