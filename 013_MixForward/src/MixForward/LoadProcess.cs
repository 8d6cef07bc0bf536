/*
 * Callback reporting a module being loaded and overall progress in percent.
 */
namespace MixForward
{
	public delegate void LoadProcess(string szNameModule, int nPercent);
}
