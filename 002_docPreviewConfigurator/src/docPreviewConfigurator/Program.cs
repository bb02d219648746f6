/*
 * Runs the local storage bootstrap and prints each message it returns; any exception is printed as
 * an error and sets the process exit code to 1.
 */
using System;

namespace docPreviewConfigurator
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                foreach (string sMessage in LocalStorageBootstrap.Ensure())
                    Console.WriteLine(sMessage);
            }
            catch (Exception Ex)
            {
                Console.WriteLine("ERROR: Local storage bootstrap failed. " + Ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
