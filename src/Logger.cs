using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Documents;

namespace CommunicationsClients
{
    /// <summary>
    /// Lines are buffered in memory until Enable is called, then flushed to the file. This way,
    /// messages logged before the command line is parsed still reach the file.
    /// </summary>
    static class Logger
    {
        static List<string> cached = new List<string>();
        static string logFile = string.Empty;
        static bool enabled = false;

        internal static void Enable(string logFile)
        {
            // If the argument is an existing directory, install.log is written inside it.
            // Otherwise it is treated as a file path and its parent directory is created; a bare
            // file name lies in the working directory.
            if (!string.IsNullOrEmpty(logFile.Trim()))
            {
                if (Directory.Exists(logFile))
                    Logger.logFile = Path.Combine(logFile, "install.log");
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
                    Logger.logFile = logFile;
                }
            }

            if (string.IsNullOrEmpty(logFile.Trim()))
                Logger.logFile = "install.log";    
            
            enabled = true;
            Flush();
        }

        private static void Flush()
        {
            // The cache is not cleared after flushing. Calling Enable a second time would write
            // these lines again.
            foreach (string record in cached)
                File.AppendAllText(Logger.logFile, record + "\r\n");
        }

        /// <summary>
        /// Appends a message to log
        /// </summary>
        /// <param name="message">The message to log</param>
        internal static void Info(string message)
        {
            Log("  ", message);
        }

        /// <summary>
        /// Appends a warning (message with WN) prefixed message to log
        /// </summary>
        /// <param name="message">The message to log</param>
        internal static void Warning(string message)
        {
            Log("WN", message);
        }

        /// <summary>
        /// Writes given message to the log file or memory (when not enabled)
        /// </summary>
        /// <param name="code">The message code</param>
        /// <param name="message">The message to log</param>
        private static void Log(string code, string message)
        {
            // The time is in short format only, with no date or seconds.
            var line = "[" + DateTime.Now.ToShortTimeString() + "] [" + code + "] " + message;
            Debug.WriteLine(line);
            Console.WriteLine(line);

            if (!enabled)
                cached.Add(line);
            else
            {
                File.AppendAllText(logFile, line + "\r\n");
            }
        }
    }
}
