using System;
using System.IO;
using PayAtTableService.Models;

namespace PayAtTableService.Handlers
{
    public static class SettingsHandler
    {
        /// <summary>
        /// Settings.xml in the program's folder.
        /// </summary>
        public static string FullPathToSettings
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"); }
        }

        public static Settings LoadSettings()
        {
            return SerializationHandler.DeSerializeXmlFromString<Settings>(File.ReadAllText(FullPathToSettings));
        }

        public static void SaveSettings(Settings settings)
        {
            File.WriteAllText(FullPathToSettings, SerializationHandler.SerializeToXmlString(settings));
        }
    }
}
