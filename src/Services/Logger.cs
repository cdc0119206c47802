/*
 * Appends one timestamped line per call to RemedyGate.log beside the application. The static lock
 * serializes writers within this process so that their lines don't interleave.
 */
using System;
using System.IO;

namespace RemedyGate.Services
{
    /// <summary>
    /// Appends timestamped lines to RemedyGate.log in the application's folder
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemedyGate.log");

        public static void Log(string message)
        {
            lock (Lock)
            {
                // AppendAllText opens, appends and closes the file on each call, so no handle
                // stays open between calls.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
    }
}
