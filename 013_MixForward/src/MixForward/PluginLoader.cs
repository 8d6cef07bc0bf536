using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;

using ForwardContracts;

namespace MixForward
{
	/// <summary>
	/// Finds the plugin classes (public or not) in the DLLs of a folder and keeps them by the
	/// type each one reports. Each DLL is loaded from its own file, so a plugin's
	/// Assembly.Location is its path.
	/// </summary>
	class PluginLoader : IModuleLoader<Type[]>
	{
		public static readonly PluginLoader Instance = new PluginLoader();

		private readonly Dictionary<string, Type> _plugins = new Dictionary<string, Type>();
		private readonly Dictionary<string, FileInfo> _files = new Dictionary<string, FileInfo>();

		public event LoadEnd OnLoadEnd;

		public event LoadError OnLoadError;

		/// <summary>
		/// Loads every DLL of the folder; a missing folder throws DirectoryNotFoundException.
		/// A DLL without a plugin, or whose plugins cannot be created, is reported through
		/// OnLoadError.
		/// </summary>
		public void LoadPlugins(string folder)
		{
			foreach (string dll in GetDlls(folder))
			{
				int loaded = 0;
				string error = null;
				foreach (Type type in LoadLibrary(dll))
				{
					try
					{
						var plugin = (IBasePosPlugin)Activator.CreateInstance(type, true);
						var name = plugin.GetPluginType();
						lock (_plugins)
						{
							_plugins[name] = type;
							_files[name] = new FileInfo(dll);
						}
						loaded++;
						dispose(plugin);
					}
					catch (Exception ex)
					{
						error = (ex.InnerException ?? ex).Message;
					}
				}

				if (loaded == 0)
					OnLoadError?.Invoke(error == null ? dll : string.Format("{0} ({1})", dll, error));
			}

			OnLoadEnd?.Invoke(_plugins.Count);
		}

		/// <summary>
		/// The instance made to read a plugin's type is not used further.
		/// </summary>
		private static void dispose(IBasePosPlugin plugin)
		{
			try
			{
				(plugin as IDisposable)?.Dispose();
			}
			catch (Exception)
			{
			}
		}

		public StringCollection GetDlls(string basePath)
		{
			var dlls = new StringCollection();
			dlls.AddRange(Directory.GetFiles(basePath, "*.dll"));
			return dlls;
		}

		/// <summary>
		/// The concrete classes of the DLL that implement a plugin interface; empty when the file
		/// is not a loadable assembly.
		/// </summary>
		public Type[] LoadLibrary(string fullModulePath)
		{
			try
			{
				Type[] types;
				try
				{
					types = Assembly.LoadFrom(fullModulePath).GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types.Where(t => t != null).ToArray();
				}

				return types.Where(t => t.IsClass && !t.IsAbstract && typeof(IBasePosPlugin).IsAssignableFrom(t)).ToArray();
			}
			catch (Exception)
			{
				return new Type[0];
			}
		}

		public bool IsLoadedPlugin(string type)
		{
			lock (_plugins)
			{
				return type != null && _plugins.ContainsKey(type);
			}
		}

		public IEnumerable<string> GetLoadedPluginsTypes()
		{
			lock (_plugins)
			{
				return _plugins.Keys.ToList();
			}
		}

		/// <summary>
		/// The DLL a plugin type came from, or null.
		/// </summary>
		public FileInfo GetPluginFileInfo(string type)
		{
			FileInfo file;
			lock (_plugins)
			{
				_files.TryGetValue(type, out file);
			}
			return file;
		}

		/// <summary>
		/// A new plugin instance on every call, since each client keeps its own; null for an
		/// unknown type.
		/// </summary>
		public IBasePosPlugin GetPosTranslator(string type)
		{
			Type pluginType;
			lock (_plugins)
			{
				if (type == null || !_plugins.TryGetValue(type, out pluginType))
					return null;
			}
			return (IBasePosPlugin)Activator.CreateInstance(pluginType, true);
		}
	}
}
