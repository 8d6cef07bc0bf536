/*
 * Lets a component report exceptions to subscribers through an event carrying the exception.
 */
using System;

namespace DRAREREX.Misc
{
	public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

	public interface IErrorReporter
	{
		event ContainingEventHandler<Exception> OnError;
	}
}
