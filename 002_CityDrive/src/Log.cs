/*
 * Writes diagnostic messages to the game's debug output panel, prefixed with the mod name, or as
 * lines in a local text file at Config.logPath. Every method does nothing unless Config.debug is
 * true.
 */
using ColossalFramework.Plugins;

namespace CityDrive
{
    using System.IO;

    public static class Log
    {
        private static string modName = Config.modName;
        private static readonly string textPath = Config.logPath;

        // Сообщения в лог разработчика:
        public static void Message(string s)
        {
            if (Config.debug)
            {
                DebugOutputPanel.AddMessage(PluginManager.MessageType.Message, modName + ": " + s);
            }
        }
        public static void Error(string s)
        {
            if (Config.debug)
            {
                DebugOutputPanel.AddMessage(PluginManager.MessageType.Error, modName + ": " + s);
            }
        }
        public static void Warning(string s)
        {
            if (Config.debug)
            {
                DebugOutputPanel.AddMessage(PluginManager.MessageType.Warning, modName + ": " + s);
            }
        }

        // Сообщения в локальный файл:
        public static void InitText()
        {
            if (Config.debug)
            {
                // File.CreateText overwrites any existing log, so each call starts a fresh file
                // headed by the mod name.
                using (StreamWriter writer = File.CreateText(textPath))
                {
                    writer.WriteLine(modName);
                }
            }
        }
        public static void AppendText(string s)
        {
            if (Config.debug)
            {
                // The file is opened and closed on each call, so every line is written out before
                // the call returns.
                using (StreamWriter writer = File.AppendText(textPath))
                {
                    writer.WriteLine(s);
                }
            }
        }
    }
}
