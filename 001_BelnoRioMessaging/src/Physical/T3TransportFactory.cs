/*
 * Opens client transport connections to a server and encrypts login values before they are sent.
 * The map-based entry reads the connection URL and optional socket and heartbeat settings, then
 * tries the URL's locations in random order, resolving each host and trying every address it
 * resolves to until one connection bootstraps. Each attempt starts a client transport and requests
 * the bootstrap service, accepting only a bootstrap response and shutting the transport down
 * otherwise. The encryption helpers derive an AES key and IV from the transport's scratch id, wrap
 * each string in random bytes and return it as a prefix followed by Base64.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net;

using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Transport.T3Client;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{
	public class T3TransportFactory
	{
        // key material placeholder
        private static readonly byte[] last8  = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Uses default configuration parameters.
        /// </summary>
        internal static ITransport CreateT3Transport(string host, int port)
		{
			return CreateT3Transport(host, port, new TransportUserCfgParameters());
		}

		/// <summary>
		/// A socket failure while starting becomes a TransportException. On success the bootstrap
		/// service id from the reply is stored on the transport; an error reply or any other reply
		/// type shuts the transport down with that error before throwing.
		/// </summary>
		internal static ITransport CreateT3Transport(string host, int port, TransportUserCfgParameters paras)
		{
			if( Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose) )
				Logger.LogLn("    Connecting to host:"+host+":"+port);

			IMarshalReadableFactory factory		= new MarshalReadableFactory();
			ITransportThreadPool	threadPool	= new TransportThreadPoolImpl();
			ITransport				transport	= null;

            try
            {
                transport = TransportSPIImpl.StartClient(host, port, paras, factory, threadPool);
            }
            catch (SocketException e)
            {
                throw new TransportException("Server host/port can not be reached - " + e.Message);
            }

            IMarshalReadable response = transport.Bootstrap("belnorio.jms.dotnet.proxy.internal.BootstrapService");
			long responseTypeCode = response.GetMarshalTypeCode();

			switch (responseTypeCode)
			{
				case MarshalReadableFactory.PROXY_BOOTSTRAP_RESPONSE:
                    transport.BootstrapServiceId = ((ProxyBootstrapResponse)response).BootStrapServiceId;
					return transport;

				case TransportError.TYPE_CODE:
                    transport.Shutdown((TransportError) response);
                    throw new TransportException("Connected to server, but unable to start server session", ((TransportError) response).Exception);
			}
			TransportException toThrow = new TransportException(
				"Unexpected server response, type = " + response.GetType().ToString() +
				", marshal code = " + responseTypeCode + ".");
            transport.Shutdown(new TransportError(toThrow));
			throw toThrow;
		}

		//Steps for creating a transport connection
		//1) Randomize and take off "t3://" and "/" at the end of a URL
		//2) Split the info into host(s) and port(s) arrays
		//3) try to create a T3 connection with the first host:port pair till succeeds
		internal static ITransport CreateT3Transport(IDictionary<string, object> paramMap)
		{
			// The URL key must be present, since the IDictionary indexer throws
			// KeyNotFoundException for a missing key; the URL is also written to standard output.
			String connStr = (String)paramMap["belnorio.naming.provider.url"];
			Console.Out.WriteLine(connStr);

			TransportUserCfgParameters paras = new TransportUserCfgParameters();

			// Each optional setting is used only when present and non-null; an int is taken as is
			// and anything else goes through Convert.ToInt32, so a string such as "30000" works
			// and a non-numeric string throws.
			if (paramMap.ContainsKey("SocketTimeout"))
			{
				Object ot = paramMap["SocketTimeout"];
				if (ot != null)
				{
					int value;
					if( ot is int )
						value = (int)ot;
					else
						value = Convert.ToInt32( ot );

					paras.SocketTimeout = value;
				}
			}

			// heart beats
			if (paramMap.ContainsKey("HeartBeatPeriodMillis"))
			{
				Object ot = paramMap["HeartBeatPeriodMillis"];
				if (ot != null)
				{
					int value;
					if( ot is int )
						value = (int)ot;
					else
						value = Convert.ToInt32( ot );

					paras.HeartbeatPeriod = value;
				}
			}
			if (paramMap.ContainsKey("MaxMissedHeartbeats"))
			{
				Object ot = paramMap["MaxMissedHeartbeats"];
				if (ot != null)
				{
					int value;
					if( ot is int )
						value = (int)ot;
					else
						value = Convert.ToInt32( ot );


					paras.MaxAllowedMissedHeartbeats = value;
				}
			}
			// Holds the failure from the latest attempt and becomes the inner exception when every
			// location fails; it stays null if every host failed DNS lookup, since those are
			// skipped without setting it.
			TransportException lastException = null;
			ServerURL serverURL = new ServerURL(connStr);
			int locationCount = serverURL.AddressCount;
			String protocol = serverURL.Protocol;
			if (locationCount < 1)
				throw new ApplicationException("No URL is supplied: " + connStr);

			// Randomize the urls
			foreach(ServerURL.Location location in serverURL.RandomLocations)
			{
				System.Console.Out.WriteLine("Trying to connect to URL: " + protocol + "://" + location.host + ":" +
					location.port);

				try
				{
					String host = location.host;
					int port = location.port;

					// add handling for IPv4 and IPv6 address
					// (includes DNS checking)
					IPHostEntry hostEntry = null;
					try
					{
						// A host that cannot be resolved is logged and skipped rather than thrown.
						hostEntry = Dns.GetHostEntry(host);
					}
					catch
					{
						if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
							Logger.LogLn("    Invalid URL: "+location.host+":"+location.port);
						continue;
					}

					IPAddress[] ipAddrs = hostEntry.AddressList;
					// Every address of the host is tried in list order, so a host resolving to
					// several IPv4 or IPv6 addresses falls back from one to the next; each failure
					// is wrapped, remembered, and the loop moves on.
					for (int k = 0; k < ipAddrs.Length; k ++)
					{
						try
						{
							ITransport transport = CreateT3Transport(ipAddrs[k].ToString(), port, paras);
							System.Console.Out.WriteLine("Successful in connecting to URL: " + location.host + ":" + location.port);
							return transport;
						}
						catch (Exception e)
						{
							lastException = new TransportException("Failed to create T3 connection", e);
						}
					}
				}           
				catch (TransportException e)
				{
					lastException = e;
					Logger.LogInfo("Failed to create transport for the url at host= " + 
						location.host + ";" + e.Message + "; " + e.StackTrace);
				}
			}
			throw new TransportException("Failed to connect using URL <" + connStr + ">", lastException);
		}

		// utility methods
		// encrypt (username) and (password) in the passed In map 
		// use the host in the passed in map to get the import key
		internal static IDictionary<string, object> EncryptMap(ITransport transport, IDictionary<string, object> aMap)
		{
			// Works on a copy, so the caller's map is left unchanged; only the principal and
			// credentials entries, when present, are replaced by encrypted text, and a null value
			// stays null.
			Dictionary<String, Object> retV = new Dictionary<string, object>(aMap);

			// get the transport
			ICryptoTransform ctf = GetCryptoTransform(transport);

			// encrypt the user name and password
			if (retV.ContainsKey("java.naming.security.principal"))
			{
				string clearUser = (String)retV["java.naming.security.principal"];
				string encryUser = EncryptString(ctf, clearUser);
				LogEncryptedMessage("java.naming.security.principal", clearUser, encryUser);
				retV["java.naming.security.principal"] = encryUser;
			}

			if (retV.ContainsKey("java.naming.security.credentials"))
			{
				string clearPass = (String)retV["java.naming.security.credentials"];
				string encryPass = EncryptString(ctf, clearPass);
				LogEncryptedMessage("java.naming.security.credentials", clearPass, encryPass);
				retV["java.naming.security.credentials"] = encryPass;
			}
			return retV;
		}

        /// <summary>
        /// Logs only whether encryption happened plus five characters: asterisks when the text was
        /// unchanged or lacks the prefix, otherwise the first five characters of the result, which
        /// are the prefix itself, so neither clear nor encrypted content is written.
        /// </summary>
        static void LogEncryptedMessage(String sType, String clearText, String encryText)
		{
			if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
			{
				string title;

				if (sType == null)
					title = "No_Title";
				else
					title = sType;

				bool isEncrypt = false;
				string DisplayText = "*****";
				string desp = "part of clear text for ";

				if (clearText == null || encryText == null)
				{
					Logger.LogLn("Encrypted = " + isEncrypt + " for " + title);
					return;
				}

				if (!encryText.Equals(clearText))
					if (encryText.StartsWith(AES_PREFIX))
					{
						isEncrypt = true;
						DisplayText = encryText.Substring(0, 5);
						desp = "part of encrypted text for ";
					}
				Logger.LogLn("Encrypted = " + isEncrypt + "; " + desp + title + ": " + DisplayText);
			}
		}
        /// <summary>
        /// This overload and the next encrypt with a key built from a scratch id, taken from the
        /// transport here or given directly, and log the outcome under the given description.
        /// </summary>
        internal static string EncryptString(string sDesp, ITransport transport, string toBeEncrypted)
        {
			ICryptoTransform ctf = GetCryptoTransform(transport);

			string retVal = EncryptString(ctf, toBeEncrypted);
			LogEncryptedMessage(sDesp, toBeEncrypted, retVal);
			return retVal;
		}

		internal static string EncryptString(string sDesp, long scratch, string toBeEncrypted)
		{
			ICryptoTransform ctf = GetCryptoTransform(scratch);

			string retVal = EncryptString(ctf, toBeEncrypted);
			LogEncryptedMessage(sDesp, toBeEncrypted, retVal);
			return retVal;
		}

		/// <summary>
		/// Builds PREFIX_LEN random bytes, the UTF-8 text and SUFFIX_LEN random bytes, encrypts the
		/// whole buffer in one final block and returns the prefix plus Base64. For example, a
		/// 5-byte name gives 33 + 5 + 13 = 51 bytes, which PKCS7 pads to 64 bytes, encoded as 88
		/// Base64 characters after the prefix.
		/// </summary>
		private static String EncryptString(ICryptoTransform ctf, String toBeEncrypted)
		{
            if (toBeEncrypted == null) return toBeEncrypted;

			byte[] toBeEncryptedBytes =
				System.Text.Encoding.UTF8.GetBytes(toBeEncrypted);
			int plainTextLen = toBeEncryptedBytes.Length;

			int fullPlainTextLen = PREFIX_LEN + plainTextLen + SUFFIX_LEN;
			byte[] fullPlainTextByteArray = new byte[fullPlainTextLen];

			//fill pre and suf randomly
			using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
			{
				// The whole buffer is filled with random bytes first; the copy below then
				// overwrites the middle, leaving random bytes only in the prefix and suffix
				// regions.
				random.GetBytes(fullPlainTextByteArray);
			}

			//set the middle part to be the toBeDecrypted string
			Array.Copy(toBeEncryptedBytes, 0, fullPlainTextByteArray,
				PREFIX_LEN, plainTextLen);

			byte[] encryptedBytes =
				ctf.TransformFinalBlock(fullPlainTextByteArray, 0, fullPlainTextByteArray.Length);

			//append prefix
			return AES_PREFIX + System.Convert.ToBase64String(encryptedBytes);
		}

        private static ICryptoTransform GetCryptoTransform(ITransport transport)
		{
			return GetCryptoTransform(transport.GetScratchId());
		}

        /// <summary>
        /// The key's first 8 bytes are the scratch id in the machine's byte order from BitConverter
        /// and the last 8 come from last8; selected IV bytes are then replaced with key bytes, so
        /// the IV also changes with the scratch id. Each call returns a new encryptor.
        /// </summary>
        private static ICryptoTransform GetCryptoTransform(long scratchID)
		{
			byte[] scratchBytes = BitConverter.GetBytes(scratchID);
			byte[] key = new byte[16];

			Array.Copy(scratchBytes, 0, key, 0, scratchBytes.Length);
			Array.Copy(last8, 0, key, 8, last8.Length);

            // simple IV
			byte[] IV = new byte[] { (byte)'{', (byte)0, (byte)'"', (byte)0, (byte)0xF8, (byte)0, (byte)'"', (byte)0,
                (byte)'y', (byte)0, (byte)0xBD, (byte)0, (byte)'d', (byte)0, (byte)'c', (byte)0xD8 };
			IV[1] = key[3];
			IV[3] = key[0];
			IV[5] = key[2];
			IV[7] = key[7];
			IV[9] = key[6];
			IV[11] = key[1];
			IV[13] = key[4];

			RijndaelManaged rml = new RijndaelManaged();
			rml.Mode = CipherMode.CBC;
			rml.Padding = PaddingMode.PKCS7;
			// The 128-bit key and block sizes match the 16-byte key and IV arrays built above.
			rml.KeySize = 128;
			rml.BlockSize = 128;
			rml.Key = key;
			rml.IV = IV;

			return rml.CreateEncryptor();
		}

		// PREFIX plus the string
		private const String AES_PREFIX = "{AES}";
		/// <summary>
		/// Counts of random bytes placed before and after the UTF-8 text inside the encrypted
		/// buffer.
		/// </summary>
		private const int PREFIX_LEN = 33;
		private const int SUFFIX_LEN = 13;
	}
}
