/*
 * Lets callers raise events without checking for null handlers, and runs delegates on the thread
 * of a synchronizing object when one needs it. Each Call overload invokes its handler only when
 * the handler is non-null. The ContainingEventHandler overload first wraps the plain value in a
 * ContainingEventArgs. Every BeginInvoke overload ends in DoBeginInvoke, which posts the delegate
 * asynchronously when the synchronizer reports InvokeRequired and otherwise runs it at once on the
 * calling thread.
 */
using System;

namespace DRAREREX.Misc
{
    public class ContainingEventArgs<T> : EventArgs
    {
        public ContainingEventArgs(T data)
        {
            this.Data = data;
        }
        public T Data { get; private set; }

        public override string ToString()
        {
            return Data.ToString();
        }
    }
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

        public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs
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
            // Passing a null synchronizer makes DoBeginInvoke look for one on the delegate's
            // target instead.
            BeginInvoke(null, del, param);
        }

        public static void BeginInvoke(Action del)
        {
            // A null argument array suits the parameterless Action when DynamicInvoke runs it.
            DoBeginInvoke(null, del, null);
        }

        public static void BeginInvoke(System.ComponentModel.ISynchronizeInvoke synchronize, Action del)
        {
            DoBeginInvoke(synchronize, del, null);
        }

        public static void BeginInvoke<T>(System.ComponentModel.ISynchronizeInvoke synchronize, Action<T> del, T param)
        {
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        public static void BeginInvoke<T1, T2>(System.ComponentModel.ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        public static void DoBeginInvoke(System.ComponentModel.ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            if (del != null)
            {
                // If the delegate is bound to an instance that implements ISynchronizeInvoke, such
                // as a Windows Forms control, that instance is used. A static method has a null
                // Target, so it runs inline.
                if (synchronize == null)
                    synchronize = del.Target as System.ComponentModel.ISynchronizeInvoke;

                if ((synchronize != null) && synchronize.InvokeRequired)
                {
                    // This returns without waiting for the delegate to finish.
                    synchronize.BeginInvoke(del, args);
                }
                else
                {
                    // This runs synchronously on the current thread. DynamicInvoke wraps an
                    // exception thrown by the target in a TargetInvocationException.
                    del.DynamicInvoke(args);
                }
            }
        }
    }
}
