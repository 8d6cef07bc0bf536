/*
 * Event arguments that wrap a single value of any type, with the matching handler delegate that
 * CSU.Call builds them for.
 */
using System;

namespace DRAREREX.Misc {

	public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

	public class ContainingEventArgs<T> : EventArgs {

		public ContainingEventArgs(T data) {
			Data = data;
		}

		public T Data {
			get;
			private set;
		}

		public override string ToString() {
			return Data.ToString();
		}
	}
}
