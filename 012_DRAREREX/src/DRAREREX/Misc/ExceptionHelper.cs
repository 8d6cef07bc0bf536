/*
 * Flattens exception chains into text or finds their innermost exception; TRACE is defined so the
 * Trace.TraceError call is compiled in.
 */
#define TRACE
using System;
using System.Diagnostics;

namespace DRAREREX.Misc {

	public static class ExceptionHelper {

		public static string ToString(Exception ex) {
			string exceptionMessage = string.Empty;
			while(ex != null) {
				// Messages go outermost first, one per line; a null exception yields an empty
				// string.
				exceptionMessage += ex.Message + Environment.NewLine;
				ex = ex.InnerException;
			}
			return exceptionMessage;
		}

		public static void Trace(Exception ex) {
			System.Diagnostics.Trace.TraceError(ToString(ex));
		}

		public static Exception InnerException(Exception ex) {
			while(ex.InnerException != null) {
				ex = ex.InnerException;
			}
			return ex;
		}
	}
}
