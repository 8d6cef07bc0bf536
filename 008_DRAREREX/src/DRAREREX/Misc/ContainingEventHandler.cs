/*
 * Delegate signature for handlers that receive a sender and generic ContainingEventArgs.
 */
namespace DRAREREX.Misc
{
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
