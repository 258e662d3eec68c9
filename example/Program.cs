/*
 * Command-line example with two modes. Check tests whether a port can be reached on a
 * semicolon-separated list of hosts. Upgrade runs the entity upgrade against an in-memory database
 * loaded from an XML file, then prints every command the upgrade sent with its parameters; any
 * other arguments print the usage line.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Cyleno.AC.EntityCore.DbProvider;
using Cyleno.AC.VacConnectionChecker;
using SPPSetupExtensions.EntityUpgrade;
using Stubs;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "check")
            {
                // int.Parse throws FormatException if the port is not a number.
                Check(args[1], int.Parse(args[2]));
            }
            else if (args.Length == 2 && args[0] == "upgrade")
            {
                Upgrade(args[1]);
            }
            else
            {
                Console.WriteLine("Usage: check \"HOST;HOST\" PORT | upgrade DATABASE.xml");
            }
        }

        private static void Check(string hostNames, int port)
        {
            string errorMessage;

            if (new Checker().TestConnection(hostNames, port, out errorMessage))
            {
                Console.WriteLine("Connected on port " + port);
            }
            else
            {
                Console.WriteLine("Not connected on port " + port + ": " + errorMessage);
            }
        }

        private static void Upgrade(string databaseFile)
        {
            var database = new SqlServerStandIn();
            // Expects DataSet XML whose tables are named after the stored procedures they answer.
            database.ResultSets.ReadXml(databaseFile);
            // Must be set before Run, because every connection the upgrade opens comes from this
            // factory.
            EntityProvider.ProviderFactory = database;

            EntityUpgradeExtension.Run("Server=localhost;Database=Cyleno", Console.WriteLine);

            Console.WriteLine();
            Console.WriteLine("Calls:");

            foreach (KeyValuePair<string, Dictionary<string, object>> call in database.Calls)
            {
                Console.WriteLine(call.Key);

                foreach (KeyValuePair<string, object> parameter in call.Value)
                {
                    // Binary parameters, such as hashes, print as hex text rather than SqlBinary's
                    // own text.
                    object value = parameter.Value is SqlBinary ? Convert.ToHexString(((SqlBinary)parameter.Value).Value) : parameter.Value;
                    Console.WriteLine("    " + parameter.Key + " = " + value);
                }
            }
        }
    }
}
