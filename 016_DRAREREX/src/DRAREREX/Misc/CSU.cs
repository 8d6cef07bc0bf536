/*
 * Helpers for raising events without a null check at each call site, and for running delegates on
 * the thread that owns an ISynchronizeInvoke object. The Call overloads run the handler at once on
 * the calling thread, and the ContainingEventHandler overload first wraps a plain value in
 * ContainingEventArgs. The BeginInvoke overloads pack their parameters into an object array and
 * all end in DoBeginInvoke.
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

        public override string ToString()
        {
            return Data.ToString();
        }
    }

    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    public static class CSU
    {
        public static void Call(object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            // The handler arrives as a parameter, so the null check and the call see the same
            // delegate even if the event loses its last subscriber in between.
            if (handler != null)
                handler(sender, argument);
        }

        public static void Call<T>(object sender, EventHandler<T> handler, T argument)
            where T : EventArgs
        {
            if (handler != null)
                handler(sender, argument);
        }

        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
        {
            if (handler != null)
                handler(sender, new ContainingEventArgs<T>(argument));
        }

        public static void BeginInvoke<T>(Action<T> del, T param)
        {
            // Passing null as the synchronizer makes DoBeginInvoke take the delegate's own target
            // instead.
            BeginInvoke<T>(null, del, param);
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
            // Parameters are boxed into an array for DynamicInvoke, while the parameterless
            // overloads pass null, which matches a delegate with no arguments.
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
                // A static method has a null Target, so with no synchronizer given it simply runs
                // inline.
                if (synchronize == null)
                    synchronize = del.Target as ISynchronizeInvoke;
                // BeginInvoke queues the call on the owning thread and returns at once, while
                // DynamicInvoke runs it now and passes any exception to the caller wrapped in
                // TargetInvocationException.
                if (synchronize != null && synchronize.InvokeRequired)
                    synchronize.BeginInvoke(del, args);
                else
                    del.DynamicInvoke(args);
            }
        }
    }
}
