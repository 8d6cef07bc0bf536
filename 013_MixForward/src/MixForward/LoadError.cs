/*
 * Callback raised for a module that failed to load, given its name.
 */
namespace MixForward
{
	public delegate void LoadError(string szErrorModule);
}
