/*
 * Callback raised when loading finishes, with the count of modules loaded.
 */
namespace MixForward
{
	public delegate void LoadEnd(int nModuleLoaded);
}
