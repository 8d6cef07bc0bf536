/*
 * Shared helpers: an EventArgs subclass that carries one value, exception flattening and tracing,
 * argument checks that throw or clamp, event raising that tolerates null handlers, running a
 * delegate on a synchronizing object's thread when needed, and Base64 and hex string decoding.
 * StringEncoder sends decode failures through ExceptionHelper.Trace and returns null or empty
 * instead of throwing. Its Base64 methods check the encoding with ParameterHelper.CheckNull first.
 * CSU.Call wraps a plain value in ContainingEventArgs for ContainingEventHandler subscribers.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

#endregion

namespace DRAREREX
{
	namespace Misc
	{
		#region ContainingEventArgs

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
		#endregion

		#region ExceptionHelper

		public static class ExceptionHelper
		{
			/// <summary>
			/// Joins the Message of the exception and of each inner exception, outermost first,
			/// with a newline after each one. A null ex gives an empty string, and an outer "A"
			/// wrapping "B" gives "A", newline, "B", newline.
			/// </summary>
			public static string ToString( Exception ex )
			{
				string message = string.Empty;

				while( ex != null )
				{
					message += ex.Message + Environment.NewLine;

					ex = ex.InnerException;
				}

				return message;
			}

			public static void Trace( Exception ex )
			{
				System.Diagnostics.Trace.TraceError( ToString( ex ) );
			}

			/// <summary>
			/// Walks down to the innermost exception and returns ex itself when it has none; ex
			/// must not be null, because its InnerException is read first.
			/// </summary>
			public static Exception InnerException( Exception ex )
			{
				while( ex.InnerException != null )
				{
					ex = ex.InnerException;
				}

				return ex;
			}
		}
		#endregion

		#region ParameterHelper

		public static class ParameterHelper
		{
			public static T CheckNull<T>( T entity )
			{
				// The type's full name, such as System.String, becomes the parameter name in the
				// thrown exception.
				return CheckNull<T>( entity, typeof( T ).FullName );
			}

			public static T CheckNull<T>( T entity, string name )
			{
				// For non-nullable value types this comparison is false, so such values always
				// pass through.
				if( entity == null )
				{
					throw new ArgumentNullException( name );
				}

				return entity;
			}

			public static string CheckString( string value )
			{
				if( String.IsNullOrEmpty( value ) )
				{
					throw new ArgumentNullException();
				}

				return value;
			}

			/// <summary>
			/// The range is half-open: min is allowed and max is not, so CheckInt(4, 0, 5) returns
			/// 4 while CheckInt(5, 0, 5) throws.
			/// </summary>
			public static int CheckInt( int value, int min, int max )
			{
				if( value < min || value >= max )
				{
					throw new ArgumentOutOfRangeException();
				}

				return value;
			}

			public static int CheckInt( int value, int max )
			{
				return CheckInt( value, 0, max );
			}

			public static T Limit<T>( T value, T min, T max )
				where T : IComparable<T>
			{
				// Clamps to [min, max], testing min first: Limit(12, 0, 10) gives 10 and Limit(-3,
				// 0, 10) gives 0.
				return value.CompareTo( min ) < 0 ? min : value.CompareTo( max ) > 0 ? max : value;
			}
		}
		#endregion

		#region CSU

		public static class CSU
		{
			public static void Call( object sender, EventHandler handler )
			{
				Call( sender, handler, EventArgs.Empty );
			}

			public static void Call( object sender, EventHandler handler, EventArgs argument )
			{
				// A null handler means there are no subscribers, so nothing is raised.
				if( handler != null )
				{
					handler( sender, argument );
				}
			}

			public static void Call<T>( object sender, EventHandler<T> handler, T argument )
				where T : EventArgs
			{
				if( handler != null )
				{
					handler( sender, argument );
				}
			}

			public static void Call<T>( object sender, ContainingEventHandler<T> handler, T argument )
			{
				if( handler != null )
				{
					handler( sender, new ContainingEventArgs<T>( argument ) );
				}
			}

			public static void BeginInvoke<T>( Action<T> del, T param )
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

			public static void BeginInvoke<T>( ISynchronizeInvoke synchronize, Action<T> del, T param )
			{
				DoBeginInvoke( synchronize, del, new object [] { param } );
			}

			public static void BeginInvoke<T1, T2>( ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2 )
			{
				DoBeginInvoke( synchronize, del, new object [] { param1, param2 } );
			}

			/// <summary>
			/// With no synchronizing object given, the delegate's own target is tried instead.
			/// BeginInvoke queues the call only when InvokeRequired is true. Otherwise
			/// DynamicInvoke runs it at once on the calling thread, and any exception reaches the
			/// caller wrapped in TargetInvocationException.
			/// </summary>
			public static void DoBeginInvoke( ISynchronizeInvoke synchronize, Delegate del, object [] args )
			{
				if( del != null )
				{
					if( synchronize == null )
					{
						synchronize = del.Target as ISynchronizeInvoke;
					}

					if( synchronize != null && synchronize.InvokeRequired )
					{
						synchronize.BeginInvoke( del, args );
					}
					else
					{
						del.DynamicInvoke( args );
					}
				}
			}
		}
		#endregion

		#region StringEncoder

		public static class StringEncoder
		{
			public static string EncodeBase64( string s )
			{
				// Without an explicit encoding, UTF-16 (Encoding.Unicode) is used in both
				// directions, so text encoded here must be decoded with the same default.
				return EncodeBase64( s, Encoding.Unicode );
			}

			public static string DecodeBase64( string base64 )
			{
				return DecodeBase64( base64, Encoding.Unicode );
			}

			public static string EncodeBase64( string s, Encoding encoding )
			{
				ParameterHelper.CheckNull<Encoding>( encoding );

				// Null or empty input yields null, not an empty Base64 string.
				if( !String.IsNullOrEmpty( s ) )
				{
					return Convert.ToBase64String( encoding.GetBytes( s ) );
				}

				return null;
			}

			public static string DecodeBase64( string base64, Encoding encoding )
			{
				ParameterHelper.CheckNull<Encoding>( encoding );

				if( !String.IsNullOrEmpty( base64 ) )
				{
					// Malformed Base64 is traced and gives null instead of being thrown.
					try
					{
						return encoding.GetString( Convert.FromBase64String( base64 ) );
					}
					catch( Exception ex )
					{
						ExceptionHelper.Trace( ex );
					}
				}

				return null;
			}

			public static string DecodeHex( string source )
			{
				if( !String.IsNullOrEmpty( source ) )
				{
					try
					{
						List<byte> bytes = new List<byte>();

						// Reads two hex digits per byte, and with an odd length the final
						// character is dropped. A pair that is not hex makes byte.Parse throw,
						// which is traced and turned into an empty result.
						for( int i = 0; i < source.Length - 1; i += 2 )
						{
							string pair = source.Substring( i, 2 );
							byte value = byte.Parse( pair, NumberStyles.HexNumber );
							bytes.Add( value );
						}

						// Bytes become text through Encoding.Default, whose code page depends on
						// the platform.
						return Encoding.Default.GetString( bytes.ToArray() );
					}
					catch( Exception ex )
					{
						ExceptionHelper.Trace( ex );
					}
				}

				return string.Empty;
			}
		}
		#endregion
	}
}
