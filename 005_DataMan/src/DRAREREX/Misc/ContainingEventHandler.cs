/*
 * Declares a generic event handler delegate taking ContainingEventArgs of T.
 */
namespace DRAREREX.Misc
{
	public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
