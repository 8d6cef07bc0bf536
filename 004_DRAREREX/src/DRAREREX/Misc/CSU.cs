/*
 * Helpers that raise events only when a handler is attached, and that run delegates either
 * directly or on a synchronizing object's thread. Every BeginInvoke overload packs its arguments
 * into an object array, or passes null when there are none, and hands them to DoBeginInvoke.
 */
using System;
using System.ComponentModel;

namespace DRAREREX.Misc
{
	public delegate void ContainingEventHandler<T>( object sender, ContainingEventArgs<T> e );
	public static class CSU
	{
		public static void Call( object sender, EventHandler handler )
		{
			Call( sender, handler, EventArgs.Empty );
		}
		public static void Call( object sender, EventHandler handler, EventArgs argument )
		{
			if ( handler != null )
			{
				handler( sender, argument );
			}
		}
		public static void Call<T>( object sender, EventHandler<T> handler, T argument ) where T : EventArgs
		{
			if ( handler != null )
			{
				handler( sender, argument );
			}
		}
		/// <summary>
		/// Wraps the bare value in ContainingEventArgs, so handlers read it through Data, and T
		/// need not derive from EventArgs.
		/// </summary>
		public static void Call<T>( object sender, ContainingEventHandler<T> handler, T argument )
		{
			if ( handler != null )
			{
				handler( sender, new ContainingEventArgs<T>( argument ) );
			}
		}

		public static void BeginInvoke<T>( Action< T > del, T param )
		{
			BeginInvoke<T>( null, del, param );
		}
		public static void BeginInvoke( Action del )
		{
			DoBeginInvoke( null, del, null );
		}
		public static void BeginInvoke( ISynchronizeInvoke synchronize, Action del )
		{
			DoBeginInvoke( synchronize, del, null );
		}
		public static void BeginInvoke<T>( ISynchronizeInvoke synchronize, Action<T> del, T param)
		{
			DoBeginInvoke( synchronize, del, new object[] { param } );
		}

		public static void BeginInvoke<T1, T2>( ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2 )
		{
			DoBeginInvoke( synchronize, del, new object[] { param1, param2 } );
		}

		/// <summary>
		/// With no synchronizer given, the delegate's target is used if it implements
		/// ISynchronizeInvoke. The call is posted asynchronously only when InvokeRequired is true.
		/// Otherwise the delegate runs synchronously on the calling thread through DynamicInvoke. A
		/// null delegate does nothing.
		/// </summary>
		public static void DoBeginInvoke( ISynchronizeInvoke synchronize, Delegate del, object[] args )
		{
			if ( del != null )
			{
				if ( null == synchronize )
				{
					synchronize = del.Target as ISynchronizeInvoke;
				}
				if ( synchronize != null && synchronize.InvokeRequired )
				{
					synchronize.BeginInvoke( del, args );
				} else {
					del.DynamicInvoke( args );
				}
			}
		}
	}
}
