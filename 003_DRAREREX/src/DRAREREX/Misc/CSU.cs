using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
	/// <summary>
	/// Event call extensions.
	/// </summary>
	public static class CSU
	{
		/// <summary>
		/// Calls event.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="handler">Event delegate.</param>
		public static void Call(object sender, EventHandler handler)
		{
			Call(sender, handler, EventArgs.Empty);
		}
		
		/// <summary>
		/// Calls event.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="handler">Event delegate.</param>
		/// <param name="argument">Event argument value.</param>
		public static void Call(object sender, EventHandler handler, EventArgs argument)
		{
			// A null handler means no subscribers, so the event is skipped rather than throwing.
			if (handler != null)
			{
				handler(sender, argument);
			}
		}
		
		/// <summary>
		/// Calls event.
		/// </summary>
		/// <typeparam name="T">Event argument class that inherits <see cref="EventArgs"/> class.</typeparam>
		/// <param name="sender">Event sender.</param>
		/// <param name="handler">Event delegate.</param>
		/// <param name="argument">Event argument value.</param>
		public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs
		{
			if (handler != null)
			{
				handler(sender, argument);
			}
		}
		
		/// <summary>
		/// Calls event.
		/// </summary>
		/// <typeparam name="T">Event argument class that does not inherit <see cref="EventArgs"/> class.</typeparam>
		/// <param name="sender">Event sender.</param>
		/// <param name="handler">Event delegate.</param>
		/// <param name="argument">Event argument value.</param>
		public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
		{
			if (handler != null)
			{
				handler(sender, new ContainingEventArgs<T>(argument));
			}
		}

		/// <summary>
		/// Calls event; extension form of <see cref="Call{T}(object, EventHandler{T}, T)"/>.
		/// </summary>
		public static void Call<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
		{
			Call(sender, handler, args);
		}

		/// <summary>
		/// Calls event; extension form of <see cref="Call{T}(object, ContainingEventHandler{T}, T)"/>.
		/// </summary>
		public static void Call<T>(this ContainingEventHandler<T> handler, object sender, T args)
		{
			Call(sender, handler, args);
		}

		/// <summary>
		/// Call function in multithreading mode.
		/// If del.Target is ISynchronizeInvoke,
		/// function will be executed through del.Target.
		/// </summary>
		/// <typeparam name="T">Parameter type of the del parameter.</typeparam>
		/// <param name="del">Delegate of the function that will be executed.</param>
		/// <param name="param">Parameter of the function that will be executed.</param>
		public static void BeginInvoke<T>(Action<T> del, T param)
		{
			// The cast selects the ISynchronizeInvoke overload instead of recursing into this one.
			BeginInvoke<T>((ISynchronizeInvoke)null, del, param);
		}

		/// <summary>
		/// Call function in multithreading mode.
		/// If del.Target is ISynchronizeInvoke, 
		/// function will be executed through del.Target.
		/// </summary>
		/// <param name="del">Delegate of the function that will be executed.</param>
		public static void BeginInvoke(Action del)
		{
			DoBeginInvoke(null, del, null);
		}

		/// <summary>
		/// Call function in multithreading mode.
		/// </summary>
		/// <param name="synchronize">
		/// Object from which function will be executed. If it is null,
		/// and del.Target is ISynchronizeInvoke,
		/// function will be executed through del.Target.
		/// </param>
		/// <param name="del">Delegate of the function that will be executed.</param>
		public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del)
		{
			DoBeginInvoke(synchronize, del, null);
		}

		/// <summary>
		/// Call function in multithreading mode.
		/// </summary>
		/// <typeparam name="T">Parameter type of the del parameter.</typeparam>
		/// <param name="synchronize">
		/// Object from which function will be executed. If it is null,
		/// and del.Target is ISynchronizeInvoke,
		/// function will be executed through del.Target.
		/// </param>
		/// <param name="del">Delegate of the function that will be executed.</param>
		/// <param name="param">Parameter of the function that will be executed.</param>
		public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param)
		{
			// Arguments are packed in declaration order because DynamicInvoke and BeginInvoke
			// match them by position.
			DoBeginInvoke(synchronize, del, new object[] { param });
		}

		/// <summary>
		/// Call function in multithreading mode.
		/// </summary>
		/// <typeparam name="T1">Type of the param1 parameter.</typeparam>
		/// <typeparam name="T2">Type of the param2 parameter.</typeparam>
		/// <param name="synchronize">
		/// Object from which function will be executed. If it is null,
		/// and del.Target is ISynchronizeInvoke,
		/// function will be executed through del.Target.
		/// </param>
		/// <param name="del">Delegate of the function that will be executed.</param>
		/// <param name="param1">First parameter of the function that will be executed.</param>
		/// <param name="param2">Second parameter of the function that will be executed.</param>
		public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
		{
			DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
		}

		/// <summary>
		/// Runs del on the synchronizing object's thread when one is found and it requires
		/// invocation, otherwise runs it synchronously on the caller's thread.
		/// </summary>
		public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
		{
			// A null delegate is silently ignored, matching the null-handler behaviour of the Call
			// overloads.
			if (del != null)
			{
				if (synchronize == null)
				{
					// Falls back to the delegate's target only when no explicit synchronizer is
					// given, so an explicit one always wins.
					synchronize = del.Target as ISynchronizeInvoke;
				}
				if (synchronize != null && synchronize.InvokeRequired)
				{
					// Asynchronous path: the call returns before del runs, and exceptions from del
					// are not seen here.
					synchronize.BeginInvoke(del, args);
				}
				else
				{
					// Synchronous path: exceptions thrown by del surface wrapped in
					// TargetInvocationException from DynamicInvoke.
					del.DynamicInvoke(args);
				}
			}
		}
	}
}
