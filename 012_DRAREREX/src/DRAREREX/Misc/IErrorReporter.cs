/*
 * Contract for objects that report failures as an event instead of throwing.
 */
using System;

namespace DRAREREX.Misc {

	public interface IErrorReporter {
		event ContainingEventHandler<Exception> OnError;
	}
}
