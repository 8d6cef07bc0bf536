/*
 * Builds plugin folder paths from the directory of the assembly holding this code, adding fixed
 * subfolder names for settings, transformations, logs and temp files. The paths are recomputed on
 * every call, and nothing here checks that the folders exist.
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
            // GetExecutingAssembly gives the assembly containing PathHelper, not the one that
            // calls it.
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
