using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс-хелпер для вызова обработчиков событий и делегатов.
    /// </summary>
    public static class CSU
    {
        #region Methods...

        /// <summary>
        /// Вызвать.
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="handler">Обработчик</param>
        public static void Call(object sender, EventHandler handler)
        {
            // Sends EventArgs.Empty so that handlers never receive null arguments.
            Call(sender, handler, EventArgs.Empty);
        }

        /// <summary>
        /// Вызвать.
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="handler">Обработчик</param>
        /// <param name="argument">Аргумент события</param>
        public static void Call(object sender, EventHandler handler, EventArgs argument)
        {
            // A null handler means the event has no subscribers, and then the call does nothing.
            if (handler != null)
                handler.Invoke(sender, argument);
        }

        /// <summary>
        /// Вызвать.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sender">Отправитель</param>
        /// <param name="handler">Обработчик</param>
        /// <param name="argument">Аргумент события</param>
        public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs
        {
            if (handler != null)
                handler.Invoke(sender, argument);
        }

        /// <summary>
        /// Вызвать.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sender">Отправитель</param>
        /// <param name="handler">Обработчик</param>
        /// <param name="argument">Аргумент события</param>
        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
        {
            // Wraps the payload in a new ContainingEventArgs on each call. The wrapper is not
            // created when nobody is subscribed.
            if (handler != null)
                handler.Invoke(sender, new ContainingEventArgs<T>(argument));
        }

        /// <summary>
        /// Вызвать делегат в потоке породившем объект.
        /// </summary>
        /// <typeparam name="T">Тип параметра</typeparam>
        /// <param name="del">Делегат</param>
        /// <param name="param">Параметр</param>
        public static void BeginInvoke<T>(Action<T> del, T param)
        {
            // A null synchronizer makes DoBeginInvoke use the delegate's target as the
            // synchronizer, if the target implements ISynchronizeInvoke.
            BeginInvoke((ISynchronizeInvoke)null, del, param);
        }

        /// <summary>
        /// Вызвать делегат в определенном потоке.
        /// </summary>
        /// <param name="del">Делегат</param>
        public static void BeginInvoke(Action del)
        {
            BeginInvoke((ISynchronizeInvoke)null, del);
        }

        /// <summary>
        /// Вызвать делегат в определенном потоке.
        /// </summary>
        /// <param name="synchronize"><see cref="ISynchronizeInvoke"/></param>
        /// <param name="del">Делегат</param>
        public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del)
        {
            DoBeginInvoke(synchronize, del, null);
        }

        /// <summary>
        /// Вызвать делегат в определенном потоке.
        /// </summary>
        /// <typeparam name="T">Тип параметра</typeparam>
        /// <param name="synchronize"><see cref="ISynchronizeInvoke"/></param>
        /// <param name="del">Делегат</param>
        /// <param name="param">Параметр</param>
        public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param)
        {
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        /// <summary>
        /// Вызвать делегат в определенном потоке.
        /// </summary>
        /// <typeparam name="T1">Тип первого параметра</typeparam>
        /// <typeparam name="T2">Тип второго параметра</typeparam>
        /// <param name="synchronize"><see cref="ISynchronizeInvoke"/></param>
        /// <param name="del">Делегат</param>
        /// <param name="param1">Первый параметр</param>
        /// <param name="param2">Второй параметр</param>
        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        /// <summary>
        /// Вызвать.
        /// </summary>
        /// <param name="synchronize"></param>
        /// <param name="del">Делегат</param>
        /// <param name="args">Аргументы вызова</param>
        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            if (del != null)
            {
                // If no synchronizer is passed, it falls back to the object that owns the
                // delegate's method. For static or lambda targets this is usually null.
                if (synchronize == null)
                    synchronize = del.Target as ISynchronizeInvoke;
                // The call is marshalled only when another thread owns the target. That path is
                // asynchronous and its result is not awaited. Otherwise the delegate runs
                // synchronously here, and exceptions come back wrapped in
                // TargetInvocationException.
                if (synchronize != null && synchronize.InvokeRequired)
                    synchronize.BeginInvoke(del, args); // do not process exception in thread
                else
                    del.DynamicInvoke(args);
            }
        }

        #endregion
    }
}
