/*
 * Builds folder paths next to the executing assembly's file. folder() returns that assembly's
 * directory, and each other method appends one fixed subfolder name to it, for example Logs for
 * folderLog(). Nothing here creates the folders; PLogger creates its own log folder.
 */
using System.IO;
using System.Reflection;

namespace PluginPathHelper
{
    public static class PathHelper
    {
        private const string SETTINGS_PATH = "Settings";
        private const string TRANSFOR_PATH = "Transformations";
        private const string PLUGIN_LOG_PATH = "Logs";
        private const string PLUGIN_OUTPUT_PATH = "Temp";

        public static string folder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string folderTransformations()
        {
            return Path.Combine(folder(), TRANSFOR_PATH);
        }

        public static string folderSettings()
        {
            return Path.Combine(folder(), SETTINGS_PATH);
        }

        public static string folderLog()
        {
            return Path.Combine(folder(), PLUGIN_LOG_PATH);
        }

        public static string folderTemp()
        {
            return Path.Combine(folder(), PLUGIN_OUTPUT_PATH);
        }

    }
}
