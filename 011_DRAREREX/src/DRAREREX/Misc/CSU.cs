/*
 * Helpers for raising events and running delegates. The Call overloads invoke a handler only when
 * it is non-null. The BeginInvoke overloads pack their arguments into an object array and hand it
 * to DoBeginInvoke, which picks the thread. DoBeginInvoke queues the delegate on an
 * ISynchronizeInvoke when that object reports InvokeRequired. In every other case it runs the
 * delegate at once on the calling thread.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
    public static class CSU
    {
        /// <summary>
        /// Безопасный вызов
        /// </summary>
        public static void Call(object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        /// <summary>
        /// Безопасный вызов
        /// </summary>
        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            // The handler arrives as a parameter, so the null check and the call use the same
            // delegate value.
            if (handler != null)
                handler(sender, argument);
        }

        /// <summary>
        /// Безопасный вызов
        /// </summary>
        public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs
        {
            if (handler != null)
                handler(sender, argument);
        }

        /// <summary>
        /// Безопасный вызов
        /// </summary>
        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
        {
            // The bare argument is wrapped in a new ContainingEventArgs, so subscribers read it
            // from e.Data.
            if (handler != null)
                handler(sender, new ContainingEventArgs<T>(argument));
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void BeginInvoke<T>(Action<T> del, T param)
        {
            // With null given, this call resolves to the generic ISynchronizeInvoke overload, so
            // the target is picked later from the delegate's own Target.
            BeginInvoke(null, del, param);
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void BeginInvoke(Action del)
        {
            DoBeginInvoke(null, del, null);
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del)
        {
            DoBeginInvoke(synchronize, del, null);
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param)
        {
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        /// <summary>
        /// Асинхронный вызов выполнения делегата
        /// </summary>
        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            if (del == null)
                return;
            // If no synchronizing object was given, the object that owns the delegate's method is
            // used when it implements ISynchronizeInvoke.
            if (synchronize == null)
                synchronize = del.Target as ISynchronizeInvoke;
            // BeginInvoke on the synchronizing object only queues the call and returns without
            // waiting for it.
            if (synchronize != null && synchronize.InvokeRequired)
            {
                synchronize.BeginInvoke(del, args);
            }
            else
            {
                // Runs synchronously on the current thread; DynamicInvoke wraps an exception
                // thrown by the delegate in a TargetInvocationException.
                del.DynamicInvoke(args);
            }
        }
    }
}
