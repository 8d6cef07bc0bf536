/*
 * Event arguments that carry one value of any type, fixed at construction.
 */
using System;

namespace DRAREREX.Misc
{
	public class ContainingEventArgs<T> : EventArgs
	{
		public ContainingEventArgs( T data )
		{
			Data = data;
		}
		public T Data
		{
			get;
			private set;
		}
		public override string ToString()
		{
			return Data.ToString();
		}
	}
}
