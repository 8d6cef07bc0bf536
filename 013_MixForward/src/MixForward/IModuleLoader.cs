/*
 * Contract for listing DLL paths under a folder and loading one as a plugin.
 */
using System.Collections.Specialized;

namespace MixForward
{
	public interface IModuleLoader<PluginT> where PluginT :class
	{
		StringCollection GetDlls(string basePath);

		PluginT LoadLibrary(string fullModulePath);
	}
}
