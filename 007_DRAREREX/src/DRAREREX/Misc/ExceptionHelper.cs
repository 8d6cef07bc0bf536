/*
 * Flattens exception chains. ToString joins every message, outermost first, one per line. Trace
 * writes that text as a trace error. InnerException follows the chain down to its deepest cause.
 */
using System;
using System.Diagnostics;

namespace DRAREREX.Misc
{
    public static class ExceptionHelper
    {
        public static string ToString(Exception ex)
        {
            string s = String.Empty;
            while(ex != null)
            {
                s += ex.Message + Environment.NewLine;
                ex = ex.InnerException;
            }
            return s;
        }

        public static void Trace(Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ToString(ex));
        }

        /// <summary>
        /// ex must not be null. An exception with no inner exception is returned as it is.
        /// </summary>
        public static Exception InnerException(Exception ex)
        {
            while(ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
