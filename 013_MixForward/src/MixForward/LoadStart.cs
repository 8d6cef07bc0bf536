/*
 * Callback raised when loading begins, given the folder being scanned.
 */
namespace MixForward
{
	public delegate void LoadStart(string szFolder);
}
