/*
 * Builds the plugin's folder paths relative to the directory of the assembly that contains this
 * class: the base folder plus the Settings, Transformations, Logs and Temp subfolders. These
 * methods only build paths and do not create the folders.
 */
using System.IO;
using System.Reflection;

namespace PluginPathHelper
{
    public static class PathHelper
    {
        //настроки плагина
        private const string SETTINGS_PATH = "Settings";
        private const string TRANSFOR_PATH = "Transformations";
        //путь к логам плагина
        private const string PLUGIN_LOG_PATH = "Logs";
        //путь к сгенерированным файлам плагином
        private const string PLUGIN_OUTPUT_PATH = "Temp";
        
        public static string folder()
        {
            // GetExecutingAssembly returns the assembly holding PathHelper, not the assembly of
            // the caller.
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
