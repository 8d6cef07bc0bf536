/*
 * Creates contexts by looking up the type BelnoRio.Messaging.Context by name at run time and
 * invoking its static CreateContext with the parameter map. Every failure leaves as a
 * MessageException: one already of that type passes through, and any other is wrapped with its
 * cause.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BelnoRio.Messaging
{
    public class ContextFactory
    {

        // Hide constructor in order to not allow instantiation
        private ContextFactory()
        {
        }

        public static IContext CreateContext(IDictionary<string,object> paramMap)
        {
            Type contextType = null;
            try
            {
                contextType = System.Type.GetType("BelnoRio.Messaging.Context");
                 return (IContext)contextType.InvokeMember("CreateContext", 
                    BindingFlags.InvokeMethod, 
                    null, 
                     null, new Object[] { paramMap });
            }
            catch (TargetInvocationException e)
            {
                // GetBaseException gives the innermost exception thrown inside CreateContext. The
                // message built below adds that exception's type name, message and stack trace.
                Exception cause = e.GetBaseException();
                if (cause is MessageException)
                {
                    throw cause;
                }
                Exception chain = cause;
                while (chain.InnerException != null)
                {
                    chain = chain.InnerException;
                }
                String msg = "Problem creating context \n --> " +
                chain.GetType().FullName + ": " +
                chain.Message + "\n" +
                chain.StackTrace;
                throw new MessageException(msg, cause);
            }
            catch (Exception e)
            {
                // Also covers failures outside the invoked method, such as a type name that cannot
                // be resolved.
                if (e is MessageException)
                {
                    throw e;
                }
                else
                {
                    throw new MessageException("Problem creating context", e);
                }
            }
            
            
        }
    }
}
