/*
 * Raises events and runs delegates, and skips any handler that is null. Each Call overload checks
 * the handler for null before invoking it. The parameterless one passes EventArgs.Empty, and the
 * ContainingEventHandler one wraps the raw value in a ContainingEventArgs. The BeginInvoke
 * overloads pack their arguments into an object array and pass them to DoBeginInvoke. That method
 * marshals the call onto an ISynchronizeInvoke's thread when one requires it, and otherwise calls
 * the delegate directly.
 */
namespace DRAREREX.Misc
{
	/// <summary>
	/// Helper коллекция статических методов для вызова события.
	/// </summary>
	public static class CSU
	{
		/// <summary>
		/// Вызывает событие.
		/// </summary>
		/// <param name="sender">Отправитель.</param>
		/// <param name="handler">Событие.</param>
		public static void Call(object sender, System.EventHandler handler)
		{
			Call(sender, handler, System.EventArgs.Empty);
		}

		/// <summary>
		/// Вызывает событие.
		/// </summary>
		/// <param name="sender">Отправитель.</param>
		/// <param name="handler">Событие.</param>
		/// <param name="argument">Параметры.</param>
		public static void Call(object sender,
								System.EventHandler handler,
								System.EventArgs argument)
		{
			if (handler != null) handler(sender, argument);
		}

		/// <summary>
		/// Вызывает событие.
		/// </summary>
		/// <typeparam name="T">Event arguments type.</typeparam>
		/// <param name="sender">Отправитель.</param>
		/// <param name="handler">Событие.</param>
		/// <param name="argument">Параметры.</param>
		public static 
		void Call<T>(object sender, 
			System.EventHandler<T> handler, T argument) 
			where T:System.EventArgs
		{
			if (handler != null) handler(sender, argument);
		}

		/// <summary>
		/// Вызывает событие.
		/// </summary>
		/// <typeparam name="T">Тип данных.</typeparam>
		/// <param name="sender">Отправитель.</param>
		/// <param name="handler">Событие.</param>
		/// <param name="argument">Параметры.</param>
		public static void Call<T>
		(
			object sender,
			ContainingEventHandler<T> handler, T argument)
		{
			// The argument is wrapped only after the null check, so no ContainingEventArgs is
			// created when nobody listens.
			if (handler != null) 
				handler(sender, new ContainingEventArgs<T>(argument));
		}

        public static void BeginInvoke<T>(System.Action<T> del, T param)
        {
            // No synchronizer is given here, so DoBeginInvoke falls back to the delegate's target
            // when that target implements ISynchronizeInvoke.
            BeginInvoke<T>(null, del, param);
        }

        public static void BeginInvoke(System.Action del)
        {
            DoBeginInvoke(null, del, null);
        }

        public static void BeginInvoke(System.ComponentModel.ISynchronizeInvoke synchronize, System.Action del)
        {
            DoBeginInvoke(synchronize, del, null);
        }

        public static void BeginInvoke<T>(System.ComponentModel.ISynchronizeInvoke synchronize, System.Action<T> del, T param)
        {
            DoBeginInvoke(synchronize, del, new object[] { param });
        }

        public static void BeginInvoke<T1, T2>(System.ComponentModel.ISynchronizeInvoke synchronize, System.Action<T1, T2> del, T1 param1, T2 param2)
        {
            DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
        }

        public static void DoBeginInvoke(System.ComponentModel.ISynchronizeInvoke synchronize, System.Delegate del, object[] args)
        {
            if (del != null)
            {
                // A synchronizer passed in explicitly takes precedence. The target is checked only
                // when none was passed, so a static method or a target that is a plain object
                // leaves synchronize null.
                if (synchronize == null && del.Target is System.ComponentModel.ISynchronizeInvoke)
                {
                    synchronize = (System.ComponentModel.ISynchronizeInvoke)del.Target;
                }

                // BeginInvoke queues the call and returns at once, so the caller does not wait for
                // the delegate to run.
                if (synchronize != null && synchronize.InvokeRequired)
                {
                    synchronize.BeginInvoke(del, args);
                }
                else
                {
                    // DynamicInvoke binds args by position, and the parameterless overloads pass
                    // null, which fits a delegate with no parameters. Exceptions thrown by the
                    // target arrive wrapped in TargetInvocationException.
                    del.DynamicInvoke(args);
                }
            }
        }
    } // class CSU
} // namespace DRAREREX.Misc
