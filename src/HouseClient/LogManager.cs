/*
 * Appends errors to HouseClient.log beside the program.
 */
using System;
using System.IO;

namespace HouseClient
{
    public static class LogManager
    {
        /// <summary>
        /// The log file sits in the program's base directory, whatever the current directory is.
        /// </summary>
        private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HouseClient.log");

        public static void Error(string message)
        {
            // Locking the shared path string makes concurrent calls in this process append one
            // line at a time.
            lock (LogFile)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " ERROR " + message + Environment.NewLine);
            }
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString text follows the message after one space.
            Error(message + " " + ex);
        }
    }
}
