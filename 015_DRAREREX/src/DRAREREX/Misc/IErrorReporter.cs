/*
 * Contract for objects that report exceptions through an event instead of throwing them.
 */
using System;

namespace DRAREREX.Misc
{
	public interface IErrorReporter
	{
		event ContainingEventHandler<Exception> OnError;
	}
}
