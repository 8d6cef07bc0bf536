/*
 * Carries one typed payload through an event argument, declares a handler delegate and an
 * error-reporting interface built on it, and offers static helpers that raise an event only when a
 * handler is attached. The BeginInvoke overloads all end in DoBeginInvoke. It posts the delegate
 * to an ISynchronizeInvoke target's thread when that target reports InvokeRequired, and otherwise
 * runs it at once on the calling thread.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
    public class ContainingEventArgs<T> : EventArgs
    {
        public ContainingEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }

        /// <summary>
        /// Forwards to the payload's ToString, so a null payload throws NullReferenceException.
        /// </summary>
        public override string ToString()
        {
            return Data.ToString();
        }
    }

    public delegate void ContainingEventHandler<T>(Object sender, ContainingEventArgs<T> e);

    public interface IErrorReporter
    {
        event ContainingEventHandler<Exception> OnError;
    }

    public static class CSU
    {
        public static void Call(Object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        public static void Call(Object sender, EventHandler handler, EventArgs argument)
        {
            if (handler != null)
                handler(sender, argument);
        }

        public static void Call<T>(Object sender, EventHandler<T> handler, T argument) where T : EventArgs
        {
            if (handler != null)
                handler(sender, argument);
        }

        /// <summary>
        /// The raw argument is wrapped in a new ContainingEventArgs on each call, so handlers read
        /// it from Data.
        /// </summary>
        public static void Call<T>(Object sender, ContainingEventHandler<T> handler, T argument)
        {
            if (handler != null)
                handler(sender, new ContainingEventArgs<T>(argument));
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

        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del,
                                               T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, Object[] args)
        {
            // A null delegate is ignored. A posted call runs later and its outcome is not seen
            // here. A direct call goes through DynamicInvoke, which wraps any exception from the
            // delegate in TargetInvocationException.
            if (del != null)
            {
                // With no target passed, the delegate's own object is tried; static methods have a
                // null Target and so always run directly.
                if (synchronize == null) synchronize = del.Target as ISynchronizeInvoke;
                if (synchronize != null && synchronize.InvokeRequired)
                    synchronize.BeginInvoke(del, args);
                else
                    del.DynamicInvoke(args);
            }
        }
    }
}
