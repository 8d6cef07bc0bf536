/*
 * Command-line client that connects to a transport endpoint and bootstraps to a ping service by
 * class name. It then sends the same PingRequest three ways: one-way, two-way with an asynchronous
 * listener, and two-way waiting for the reply. Replies from the bootstrap and from the two-way
 * calls all go through HandleResponse, which prints under a type lock and turns a TransportError
 * or an unknown type code into an exception. The transport is shut down in a finally block whether
 * or not a step fails.
 */
namespace BelnoRio.Messaging.Transport.Experiment
{
	using System;
	using BelnoRio.Messaging.Transport.T3Client;
	using BelnoRio.Messaging.Util;

	/// <summary>
	/// <p> arg0 is hostname, arg1 is port 
	/// usage: ping [hostname [7001]] </p>
	/// </summary>
	public class PingExample : IMarshalReadableFactory
	{
		[STAThread]
		public static void Main(String[] argv)
		{
			String host = "localhost";
			// With no arguments the target is localhost:7001; a first argument replaces the host
			// and a second the port, and a non-numeric port makes int.Parse throw.
			if (argv.Length > 0)
			{
				host = argv[0];
			}
			int port = 7001;
			if (argv.Length > 1)
			{
				port = int.Parse(argv[1]);
			}
			doTest(host, port);
		}

		/// <summary>
		/// start by bootstraping to the pingService and demonstrate 
		/// oneway, twoway, async and sync.
		/// </summary>
		public static void doTest(String host, int port)
		{
			IMarshalReadableFactory unmarshaller = new PingTest();
			ITransportThreadPool threadpool = new TransportThreadPoolImpl();
			ITransport transport = null;
			try 
			{
				transport = TransportSPIImpl.StartClient( host, port, unmarshaller, threadpool);
				
				IMarshalReadable bootstrapResponse = transport.Bootstrap("belnorio.jms.dotnet.transport.unittest.PingService");
				
				HandleResponse("bootstrap:", bootstrapResponse);
				
				PingRequest pingRequest = new PingRequest();
				
				pingRequest.Text = " OneWay";
				
				transport.CreateOneWay(PingService.SERVICE_CODE).Send(pingRequest);
				
				// The same PingRequest instance is reused for both two-way sends below, so both
				// carry this text.
				pingRequest.Text = " AsyncTwoWay";
				
				ISendHandlerTwoWay sendHandlerTwoWay = transport.CreateTwoWay(PingService.SERVICE_CODE);
				
				sendHandlerTwoWay.Send(pingRequest, new AsyncResponseListener());
				
				ISendHandlerTwoWay blockingTwoWay = transport.CreateTwoWay(PingService.SERVICE_CODE);
				
				blockingTwoWay.Send(pingRequest);
				
				IMarshalReadable blockingResponse = blockingTwoWay.GetResponse(true);
				
				HandleResponse("Blocking Two Way: ", blockingResponse);
				
				((TransportThreadPoolImpl)threadpool).Shutdown();
			} 
			finally 
			{
				// The transport is null only when StartClient itself threw, and then there is
				// nothing to shut down.
				if (transport != null)
					transport.Shutdown(null);
			}
		}

		internal static void HandleResponse(String text, IMarshalReadable mr)
		{
			// Locking on the type stops output from concurrent callers, such as
			// AsyncResponseListener, from interleaving.
			lock (typeof (PingExample))
			{
				System.Console.Out.Write("\nGot response: ");
				switch (mr.GetMarshalTypeCode())
				{
					case TransportError.TYPE_CODE:
						throw new System.ApplicationException(mr.ToString());
					
					// Ping replies are logged only when verbose transport logging is enabled;
					// otherwise only the prefix line is printed.
					case PingRequest.TYPE_CODE:
						if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
							Logger.LogLn(text + " received: " + mr);
						break;
					
					default:
						throw new System.ApplicationException();
				}
			}
		}

		/// <summary>
		/// Only PingRequest is recognised; any other code returns null.
		/// </summary>
		public IMarshalReadable CreateMarshalReadable(int marshalTypeCode)
		{
			switch (marshalTypeCode)
			{
				case PingRequest.TYPE_CODE:
					return new PingRequest();
			}
			return null;
		}
	} // end of PingExample class
} // end of PingExample
