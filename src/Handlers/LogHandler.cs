using System;
using System.IO;
using PayAtTableService.Models;

namespace PayAtTableService.Handlers
{
    /// <summary>
    /// Writes lines with time and level to the console and to PayAtTableService.log in the
    /// settings folder.
    /// </summary>
    public static class LogHandler
    {
        private static readonly object logLock = new object();

        public static string FullPathToLog
        {
            get { return Path.Combine(Path.GetDirectoryName(SettingsHandler.FullPathToSettings), "PayAtTableService.log"); }
        }

        public static void LogStatus(string text)
        {
            Log("STATUS", text);
        }

        public static void LogInfo(string text)
        {
            Log("INFO", text);
        }

        public static void LogWarning(string text)
        {
            Log("WARNING", text);
        }

        public static void LogError(string text)
        {
            Log("ERROR", text);
        }

        public static void LogError(Exception ex)
        {
            Log("ERROR", ex.ToString());
        }

        public static void LogRequest(Message message, string id)
        {
            Log("REQUEST", id + "\n" + SerializationHandler.SerializeToXmlString(message));
        }

        public static void LogResponse(Message message, string id)
        {
            Log("RESPONSE", id + "\n" + SerializationHandler.SerializeToXmlString(message));
        }

        public static void StartLogSection(string text)
        {
            Log("STATUS", ">>> " + text);
        }

        public static void EndLogSection(string text)
        {
            Log("STATUS", "<<< " + text);
        }

        private static void Log(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            lock (logLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(FullPathToLog, line + Environment.NewLine);
            }
        }
    }
}
