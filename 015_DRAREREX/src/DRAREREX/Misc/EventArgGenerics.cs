/*
 * Generic event data carrying one value of any type, plus the handler delegate used with it by
 * CSU.Call and IErrorReporter.
 */
using System;

namespace DRAREREX.Misc
{
	public class ContainingEventArgs<T> : EventArgs
	{
		public ContainingEventArgs(T data)
		{
			this.Data = data;
		}
		public T Data { get; private set; }
	
		public override string ToString()
		{
			return Data.ToString();
		}
	}
	
	public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
