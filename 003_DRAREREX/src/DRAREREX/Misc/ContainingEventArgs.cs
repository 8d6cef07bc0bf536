using System;

namespace DRAREREX.Misc
{
	/// <summary>
	/// Event argument class to use in event delegates with single parameter that do not inherit <see cref="EventArgs"/> class.
	/// </summary>
	/// <typeparam name="T">Event argument type.</typeparam>
	public class ContainingEventArgs<T> : EventArgs
	{
		/// <summary>
		/// Data is stored as given; null is accepted and only fails later in ToString.
		/// </summary>
		public ContainingEventArgs(T data)
		{
			Data = data;
		}
		
		public T Data { get; private set; }
		
		public override string ToString()
		{
			// Throws NullReferenceException when Data is null, since no null check is made before
			// ToString.
			return Data.ToString();
		}
	}

	/// <summary>
	/// Custom event delegate with single parameter that does not inherit <see cref="EventArgs"/> class.
	/// </summary>
	/// <typeparam name="T">Event argument type.</typeparam>
	/// <param name="sender">Event sender.</param>
	/// <param name="e">Event arguments.</param>
	public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
