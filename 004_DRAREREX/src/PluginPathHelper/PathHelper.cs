/*
 * Builds the plugin's working folder paths by combining fixed subfolder names with the directory
 * that holds this helper's assembly. Each call recomputes the base folder, and nothing checks that
 * the folders exist.
 */
using System.Reflection;
using System.IO;

namespace PluginPathHelper
{
	public static class PathHelper {
		private static readonly string SETTINGS_PATH = @"Settings";
		private static readonly string TRANSFOR_PATH = @"Transformations";
		private static readonly string PLUGIN_LOG_PATH = @"Logs";
		private static readonly string PLUGIN_OUTPUT_PATH = @"Temp";
		
		public static string folder()
		{
			// Location is the file path of the assembly containing this class, so the results
			// follow where that assembly is deployed.
			return Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
		}

		public static string folderTransformations()
		{
			return Path.Combine( folder(), TRANSFOR_PATH );
		}

		public static string folderSettings()
		{
			return Path.Combine( folder(), SETTINGS_PATH );
		}

		public static string folderLog()
		{
			return Path.Combine( folder(), PLUGIN_LOG_PATH );
		}
		
		public static string folderTemp()
		{
			return Path.Combine( folder(), PLUGIN_OUTPUT_PATH);
		}
	}
}
