/*
 * Provides null-tolerant helpers for raising events and for running delegates on the thread that
 * an ISynchronizeInvoke object requires. The Call overloads pass a sender and arguments to a
 * handler only when it has subscribers, and one overload wraps a plain value in
 * ContainingEventArgs<T>. Every BeginInvoke overload packs its parameters into an object array and
 * routes to DoBeginInvoke, which picks a synchronizing object and then either queues the call or
 * runs it at once.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Event signature whose arguments carry a single value of any type, with no EventArgs
    /// constraint on T.
    /// </summary>
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    public class ContainingEventArgs<T> : EventArgs
    {
        public T Data { get; private set; }

        public ContainingEventArgs(T data)
        {
            Data = data;
        }

        public override string ToString()
        {
            return Data.ToString();
        }
    }

    /// <summary>
    /// Вспомогательный класс для работы с событиями
    /// </summary>
    public static class CSU
    {
        /// <summary>
        /// Вызывает событие без возникновения ошибок. Пример использования: CSU.Call( this, this.SomethingCompleted );
        /// </summary>
        /// <param name="sender">Объект, генерирующий событие (в примере this)</param>
        /// <param name="handler">Вызываемое событие, может быть определено как стандартно SomethingCompleted?.Invoke(this, EventArgs.Empty ), так и через Call</param>
        public static void Call(object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            // The null check and the call use the same delegate value passed in, so a handler list
            // emptied by another thread after the caller read it cannot make this call fail.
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
                // The raw value is wrapped here, so callers pass T itself instead of building the
                // event arguments.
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
                    // With no explicit object, a delegate bound to an instance method of an
                    // ISynchronizeInvoke object, such as a Windows Forms control, uses that
                    // object; other delegates fall through to a direct call.
                    synchronize = del.Target as ISynchronizeInvoke;
                }
                if (synchronize != null && synchronize.InvokeRequired)
                {
                    // Queued on the owning thread; the caller does not wait for the delegate to
                    // run.
                    synchronize.BeginInvoke(del, args);
                    return;
                }
                else
                {
                    // Runs synchronously on the current thread, with args left null for
                    // parameterless delegates.
                    del.DynamicInvoke(args);
                }
            }
        }
    }
}
