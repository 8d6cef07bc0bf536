/*
 * Raises events only when a handler is attached, and runs delegates either directly or marshalled
 * onto the thread of an ISynchronizeInvoke object. The Call overloads pass sender and arguments
 * straight to the handler, wrapping the value in ContainingEventArgs for the containing handler.
 * Every BeginInvoke overload ends in DoBeginInvoke. When no synchronizing object is given,
 * DoBeginInvoke falls back to the delegate's target. It posts asynchronously only when that object
 * reports InvokeRequired, and otherwise invokes synchronously on the calling thread.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;

namespace DRAREREX.Misc
{

    public static class CSU
    {
        public static void Call(object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            if (handler != null)
            {
                handler(sender, argument);
            }
        }

        public static void Call<T>(object sender, EventHandler<T> handler, T argument)
            where T : EventArgs
        {
            if (handler != null)
            {
                handler(sender, argument);
            }
        }

        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
        {
            if (handler != null)
            {
                handler(sender, new ContainingEventArgs<T>(argument));
            }
        }

        public static void BeginInvoke<T>(Action<T> del, T param)
        {
            BeginInvoke(null, del, param);
        }

        public static void BeginInvoke(Action del)
        {
            DoBeginInvoke(null, del, null);
        }

        public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del)
        {
            DoBeginInvoke(synchronize, del, null);
        }

        public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param)
        {
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            if (del != null)
            {
                if (synchronize == null)
                {
                    // A delegate to a static method has a null Target, so with no object passed in
                    // it always runs directly.
                    synchronize = del.Target as ISynchronizeInvoke;
                }
                if ((synchronize != null) && synchronize.InvokeRequired)
                {
                    // The returned IAsyncResult is not kept, so the call returns without waiting
                    // for the delegate to run.
                    synchronize.BeginInvoke(del, args);
                }
                else
                {
                    // With args null this suits the parameterless Action; a delegate that throws
                    // surfaces wrapped in a TargetInvocationException on this thread.
                    del.DynamicInvoke(args);
                }
            }
        }
    }
}
