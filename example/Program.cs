using System;
using Cyleno.AC.VacConnectionChecker;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "check")
            {
                Check(args[1], int.Parse(args[2]));
            }
            else
            {
                Console.WriteLine("Usage: check \"HOST;HOST\" PORT");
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
    }
}
