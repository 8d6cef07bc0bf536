/*
 * Resolves plugin folders as subfolders of the directory holding the executing assembly. The path
 * is recomputed on each call, and none of these methods creates a folder.
 */
using System.IO;
using System.Reflection;

namespace PluginPathHelper
{
    public static class PathHelper
    {
        #region PRIVATE

        /// <summary>Папка для настроек</summary>
        private const string SETTINGS_PATH = "Settings";
        /// <summary>Папка для схем трансформации</summary>
        private const string TRANSFOR_PATH = "Transformations";

        /// <summary>Подпапка для хранения логов</summary>
        private const string PLUGIN_LOG_PATH = "Logs";

        /// <summary>Промежуточный каталог</summary>
        private const string PLUGIN_OUTPUT_PATH = "Temp";

        #endregion

        #region Methods...

        public static string folder()
        {
            // GetExecutingAssembly returns the assembly containing PathHelper, so the result
            // follows where this library is loaded from, which may differ from the host process's
            // directory.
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
            // PLogger adds a per-logger subfolder under this path and creates it.
            return Path.Combine(folder(), PLUGIN_LOG_PATH);
        }

        public static string folderTemp()
        {
            return Path.Combine(folder(), PLUGIN_OUTPUT_PATH);
        }

        #endregion
    }
}
