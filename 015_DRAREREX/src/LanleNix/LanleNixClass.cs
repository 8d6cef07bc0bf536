/*
 * Plugin that turns a byte stream of XML host messages into TransactionBlock documents.
 * ProcessData feeds each chunk to a BlockSplitter, which cuts blocks running from <?xml to
 * </host>. Each block is deserialized; one with detector, date and time updates that detector's
 * last-seen time and is sent as an Info block through OnDataReady. A one-second timer, started by
 * the first block, sends a No data block for every detector silent for over ten seconds. _times is
 * shared by the ProcessData caller's thread and the timer's thread-pool thread, hence the locks.
 */
using System;
using System.Text;
using System.Collections.Generic;
using DRAREREX.Misc;
using DRAREREX.Serialization;
using ForwardContracts;
using System.Threading;

namespace LanleNix 
{

	public class LanleNixClass : ForwardContracts.IPosPlugin2, ForwardContracts.IBasePosPlugin
	{
		private static readonly Encoding ENCODING = Encoding.ASCII;
		private const string TRANSACTION_BLOCK = "TransactionBlock";
		private const string START_BLOCK = "<?xml";
		private const string END_BLOCK = "</host>";

		private const int FUNCTION_NUMBER = 1;
		private const string FUNCTION_NAME = "Info";
		private const int FUNCTION_NUMBER_NODATA = 2;
		private const string FUNCTION_NAME_NODATA = "No data";

		private const int PING_KEEPALIVE_SECONDS = 1;

		/// <summary>
		/// The markers are matched as ASCII bytes, and the closing tag stays inside the data passed
		/// on.
		/// </summary>
		private ForwardCommon.StreamProcessor.IByteStreamSplitter _splitter = new ForwardCommon.StreamProcessor.BlockSplitter(ENCODING.GetBytes(START_BLOCK), ENCODING.GetBytes(END_BLOCK));
		private readonly System.Globalization.CultureInfo _provider = System.Globalization.CultureInfo.InvariantCulture;
		public readonly Dictionary<string, DateTime> _times = new Dictionary<string, DateTime>();
		private readonly TimeSpan _pingPeriod = new TimeSpan(0, 0, PING_KEEPALIVE_SECONDS);
		private System.Threading.Timer _pingTimer;

		public LanleNixClass()
		{
			_splitter.OnDataReady += onDataReady;
		}

		private void onPingTimer(object o)
		{
			var now = System.DateTime.Now;
			HashSet<string> ids;
			TransactionBlock block;
			lock(_times)
			{
				ids = new HashSet<string>();
				foreach (var pair in _times)
				{
					// The test is strictly over ten seconds, and ticks come every second. So the
					// first No data block arrives 10 to 11 seconds after the last message, e.g.
					// last seen at t=0 and sent at t=11.
					if (now - pair.Value > TimeSpan.FromSeconds(10))
					{
						block = new TransactionBlock(FUNCTION_NUMBER_NODATA, FUNCTION_NAME_NODATA, pair.Key, now);
						// Raised while _times is locked, so OnDataReady subscribers run on the
						// timer thread inside the lock.
						sendBlock(pair.Key, block);
						ids.Add(pair.Key);
					}
				}
				// Times are reset after the loop because changing the dictionary while enumerating
				// it throws. The reset makes No data repeat about every ten seconds while the
				// detector stays silent.
				foreach(string id in ids)
				{
					_times[id] = now;
				}
			}
		}

		public string GetPluginType()
		{
			return "LanleNix";
		}

		public string GetFullDescription()
		{
			return "LanleNix";
		}

		public void ProcessData(byte[] data, PluginAdditionalInfo info)
		{
			try {
				// The splitter raises onDataReady synchronously, so exceptions from parsing,
				// sending or OnDataReady subscribers arrive here. The rest of this chunk is then
				// not fed in.
				_splitter.AddBytes(data);
			} catch (Exception ex) {
				onError(ex);
			}
		}

		private void onDataReady(object sender, ForwardCommon.StreamProcessor.DataReadyArgs e)
		{
            if (_pingTimer == null)
			{
				_pingTimer = new Timer(onPingTimer, null, _pingPeriod, _pingPeriod);
			}
			// Decoded as UTF-8 although the markers were matched as ASCII; for these tags both
			// encodings give the same bytes.
			string xml = Encoding.UTF8.GetString(e.Data);
			// No schema is given, so nothing is validated; malformed XML yields null rather than
			// an exception.
			host value = new XmlStringSerializer<host>(xml).Deserialize();
			if (value != null)
			{
				if (value.detector != null 
					&& value.detector.date != null
					&& value.detector.time != null)
				{
					lock (_times)
					{
						// A null detector id makes the dictionary throw, and ProcessData reports
						// that as an error.
						_times[value.detector.id] = DateTime.Now;
					}
                    sendInfo(value.detector.id, value);
				}
			}
			else
			{
				onError(new Exception("Incorrect data: " + xml));
			}
		}

		private void sendInfo(string id, host host)
		{
			DateTime dateTime = DateTime.Now;
			// The timestamp is the receive time; the device's own date and time travel separately
			// as the date and time values.
			TransactionBlock block = new TransactionBlock(FUNCTION_NUMBER, FUNCTION_NAME, id, dateTime);
			block.AddValue("date", host.detector.date.value);
			block.AddValue("time", host.detector.time.value);
			
            if (host.detector.rssi != null)
			    block.AddValue("rssi", host.detector.rssi.value);

            if (host.detector.temperature != null)
			    block.AddValue("temperature", host.detector.temperature.value);

            if (host.detector.metal_found != null)
			    block.AddValue("metal_found", host.detector.metal_found.value);

            if (host.detector.radiation_found != null)
			    block.AddValue("radiation_found", host.detector.radiation_found.value);

            if (host.detector.sound_volume != null)
			    block.AddValue("sound_volume", host.detector.sound_volume.value);

            if (host.detector.battery_voltage != null)
			    block.AddValue("battery_voltage", host.detector.battery_voltage.value);
			
            sendBlock(id, block);
		}

		private void sendBlock(string id, TransactionBlock block)
		{
			CSU.Call(this, OnDataReady, new ForwardContracts.DataReadyEventArgs(id, block.Xml, null));
		}

		private void onError(Exception ex)
		{
			CSU.Call(this, OnPosError, new ForwardContracts.PosErrorEventArgs(ex));
		}

		public event System.EventHandler<ForwardContracts.DataReadyEventArgs> OnDataReady;

		public event System.EventHandler<ForwardContracts.ResponseEventArgs> OnResponse;
		
		public event System.EventHandler<ForwardContracts.PosErrorEventArgs> OnPosError;

	}

}
