/*
 * Helpers for raising events and running delegates. The Call overloads skip a handler that is null
 * because nothing subscribed. The BeginInvoke overloads all funnel into DoBeginInvoke, which
 * either queues the delegate on a synchronizing object or runs it straight away.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
	public static class CSU
	{
		/// <summary>call event</summary>
		public static void Call(object sender, EventHandler handler)
		{
			Call(sender, handler, EventArgs.Empty);
		}
	
		/// <summary>call event</summary>
		public static void Call(object sender, EventHandler handler, EventArgs argument)
		{
			if (handler != null) {
				handler(sender, argument);
			}
		}
	
		/// <summary>call event</summary>
		public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs
		{
			if (handler != null) {
				handler(sender, argument);
			}
		}
	
		/// <summary>call event</summary>
		public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument)
		{
			if (handler != null) {
				// The bare value is wrapped here, so callers of this overload pass T itself rather
				// than event args.
				handler(sender, new ContainingEventArgs<T>(argument));
			}
		}
	
		/// <summary>call action</summary>
		public static void BeginInvoke<T>(Action<T> del, T param)
		{
			BeginInvoke<T>(null, del, param);
		}
	
		/// <summary>call action</summary>
		public static void BeginInvoke(Action del)
		{
			DoBeginInvoke(null, del, null);
		}
	
		/// <summary>call action</summary>
		public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del)
		{
			DoBeginInvoke(synchronize, del, null);
		}
	
		/// <summary>call action</summary>
		public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param)
		{
			DoBeginInvoke(synchronize, del, new object[] { param });
		}
	
		/// <summary>call action</summary>
		public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2)
		{
			DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
		}
	
		public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
		{
			if (del != null) {
				if (synchronize == null) {
					// With no synchronizing object given, the delegate's own target is tried. A
					// method of an ISynchronizeInvoke object is then marshalled to that object's
					// thread without being asked.
					synchronize = del.Target as ISynchronizeInvoke;
				}
				if ((synchronize != null) && synchronize.InvokeRequired) {
					// Only this branch is asynchronous. Otherwise the delegate runs at once on the
					// calling thread, and its exceptions reach the caller wrapped in
					// TargetInvocationException.
					synchronize.BeginInvoke(del, args);
				} else {
					del.DynamicInvoke(args);
				}
			}
		}

    }
}
