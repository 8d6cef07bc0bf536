using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс, реализующий дополнительные функции по работе с событиями.
    /// </summary>
    public static class CSU // Events Sender Helper
    {
        /// <summary>
        /// Производит вызов обработчика события <paramref name="handler"/> как синхронный вызов.
        /// </summary>
        /// <param name="sender">Объект, генерирующий событие.</param>
        /// <param name="handler">Обработчик события.</param>
        public static void Call(object sender, EventHandler handler)
        {
            Call(sender, handler, EventArgs.Empty);
        }

        /// <summary>
        /// Производит вызов обработчика события <paramref name="handler"/> как синхронный вызов.
        /// </summary>
        /// <param name="sender">Объект, генерирующий событие.</param>
        /// <param name="handler">Обработчик события.</param>
        /// <param name="argument">Аргументы события.</param>
        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            // A null handler means no subscribers; the call does nothing.
            if (handler != null)
            {
                handler(sender, argument);
            }
        }

        /// <summary>
        /// Производит вызов обработчика события <paramref name="handler"/> как синхронный вызов.
        /// </summary>
        /// <typeparam name="T">Тип аргументов событий.</typeparam>
        /// <param name="sender">Объект, генерирующий событие.</param>
        /// <param name="handler">Обработчик события.</param>
        /// <param name="argument">Аргументы события.</param>
        public static void Call<T>(object sender, EventHandler<T> handler, T argument)
            where T : EventArgs
        {
            if (handler != null)
            {
                // The handler is passed in as a value, so subscribers leaving during the call do
                // not cause a null invocation.
                handler(sender, argument);
            }
        }

        /// <summary>
        /// Производит вызов обработчика события <paramref name="handler"/> как синхронный вызов.
        /// </summary>
        /// <typeparam name="T">Тип данных события.</typeparam>
        /// <param name="sender">Объект, генерирующий событие.</param>
        /// <param name="handler">Обработчик события.</param>
        /// <param name="argument">Аргументы события.</param>
        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
        {
            if (handler != null)
            {
                // Wraps the bare value so it fits the ContainingEventHandler signature.
                handler(sender, new ContainingEventArgs<T>(argument));
            }
        }

        /// <summary>
        /// Выполняется метод <paramref name="del"/> как асинхронный вызов 
        /// с входным параметром <paramref name="param"/>.
        /// </summary>
        /// <typeparam name="T">Тип входного параметра.</typeparam>
        /// <param name="del">Делегат, вызываемый асинхронно.</param>
        /// <param name="param">Входной параметр.</param>
        public static void BeginInvoke<T>(Action<T> del, T param)
        {
            // No explicit target; DoBeginInvoke then tries the delegate's own target.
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
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        /// <summary>
        /// Runs asynchronously only when a synchronizing object needs marshalling; otherwise the
        /// delegate runs synchronously on the calling thread.
        /// </summary>
        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            if (del != null)
            {
                if (synchronize == null)
                {
                    // если объект, в котором был определён обработчик
                    // реализует интерфейс ISynchronizeInvoke, то вызываем обработчик через него
                    synchronize = del.Target as ISynchronizeInvoke;
                }

                if (synchronize != null
                    && synchronize.InvokeRequired)
                {
                    // BeginInvoke marshals to the owner's thread and returns without waiting.
                    synchronize.BeginInvoke(del, args);
                }
                else
                {
                    // DynamicInvoke wraps exceptions thrown by the delegate in
                    // TargetInvocationException.
                    del.DynamicInvoke(args);
                }
            }
        }
    }
}
