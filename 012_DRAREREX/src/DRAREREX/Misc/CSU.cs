/*
 * Raises events only when they have subscribers, and runs delegates on the thread that an
 * ISynchronizeInvoke target requires. Every BeginInvoke overload funnels into DoBeginInvoke, which
 * picks the target object and then either posts the call or runs it at once.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc {

	public static class CSU {

		#region Event operations

		public static void Call(object sender, EventHandler handler) {
			Call(sender, handler, EventArgs.Empty);
		}

		/// <summary>
		/// The handler arrives as a parameter copy, so the null check and the call see the same
		/// invocation list even if subscribers change in between.
		/// </summary>
		public static void Call(object sender, EventHandler handler, EventArgs argument) {
			if(handler != null) {
				handler(sender, argument);
			}
		}

		public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs {
			if(handler != null) {
				handler(sender, argument);
			}
		}

		public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument) {
			if(handler != null) {
				handler(sender, new ContainingEventArgs<T>(argument));
			}
		}

		#endregion

		#region Multiply thread processing

		public static void BeginInvoke<T>(Action<T> del, T param) {
			BeginInvoke(null, del, param);
		}

		public static void BeginInvoke(Action del) {
			DoBeginInvoke(null, del, null);
		}

		public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del) {
			DoBeginInvoke(synchronize, del, null);
		}

		public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param) {
			DoBeginInvoke(synchronize, del, new object[] { param });
		}

		public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2) {
			DoBeginInvoke(synchronize, del, new object[] { param1, param2 });
		}

		public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args) {
			if(del != null) {
				if(synchronize == null) {
					// With no explicit target, a delegate bound to an instance that implements
					// ISynchronizeInvoke, such as a control, is marshalled to that instance's
					// thread; otherwise it runs on the caller's thread.
					synchronize = del.Target as ISynchronizeInvoke;
				}
				if(synchronize != null && synchronize.InvokeRequired) {
					synchronize.BeginInvoke(del, args);
				} else {
					del.DynamicInvoke(args);
				}
			}
		}

		#endregion
	}
}
