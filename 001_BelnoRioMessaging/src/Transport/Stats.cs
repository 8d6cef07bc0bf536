/*
 * Counts sent and received frames and bytes. At most every 2000 ms, when verbose transport logging
 * is on, it logs the rates for the interval since the previous report. Clone takes the snapshot
 * and restarts the counters, so each report covers one interval.
 */
using System;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Transport{
	
	class Stats : ICloneable {
		internal long recvBytes, recvPackets;
		internal long sendBytes, sendPackets;
		/// <summary>
		/// Ticks are 100 ns, so dividing by 10000 gives milliseconds.
		/// </summary>
		internal long startTime = (DateTime.Now.Ticks - 621355968000000000L)/10000;
		internal long curTime, nextTime;
		internal String text = "";

		void InitBlock() {
			 nextTime = startTime + 2000;
		}

		internal Stats(String t){
			InitBlock();
			text = t;
		}

		/// <summary>
		/// nextTime moves in fixed 2000 ms steps, not from the current time: with nextTime 2000,
		/// calls at 7500 and 7600 both return true and leave it at 6000.
		/// </summary>
		internal bool TimeToReport() {
			curTime = (DateTime.Now.Ticks - 621355968000000000L)
			        / 10000;
			if (curTime < nextTime)
				return false;
			nextTime += 2000;
			return true;
		}

		internal bool _incRecv(long bytes) {
			lock ( this ) {
				recvPackets++;
				recvBytes += bytes;
				return TimeToReport();
			}
		}

		internal bool _incSend(long bytes) {
			lock ( this ) {
				sendPackets++;
				sendBytes += bytes;
				return TimeToReport();
			}
		}

		/// <summary>
		/// The copy keeps the interval's counts with curTime set to now; the original then takes
		/// now as its start and zeroes its counters.
		/// </summary>
		public object Clone() {
			lock ( this ) {
			Stats cln =(Stats)MemberwiseClone();
				cln.curTime = (DateTime.Now.Ticks - 621355968000000000L)
				            / 10000;
				startTime = cln.curTime;
				recvBytes =recvPackets = sendBytes
				    = sendPackets = 0L;
				return cln;
			}
		}

		internal void PrintMe() {
			try{
				// With verbose logging off, Clone is not called and the counters keep growing.
				if ( Logger.IsLoggable( Logger.Category.Transport, Logger.Level.Verbose)) {
						Logger.LogLn(Clone().ToString());
				}
			}catch(Exception ex) {
				Logger.LogError(ex.StackTrace); 
			}
		}

		internal void IncRecv(long bytes) {
			if (_incRecv(bytes))
				PrintMe();
		}

		internal void IncSend(long bytes) {
			if (_incSend(bytes))
				PrintMe();
		}

		 /// <summary>
		 /// Example: 2500 ms elapsed and 50 received frames give Recv/sec 20; zero elapsed time
		 /// returns Div0.
		 /// </summary>
		 override public String ToString() {
			long elapsed = curTime - startTime;
			double secs = 1.0 * elapsed / 1000;
			if (secs == 0)
				return "Div0";
			return "\nStats " + text + "\nsecs=" + secs
					+ " Recv/sec=" + recvPackets / secs + "\nsecs="
					+ secs + " recvB/sec=" + recvBytes / secs
					+ "\nsecs=" + secs + " Send/sec=" + sendPackets
					/ secs + "\nsecs=" + secs + " sendB/sec=" + sendBytes
					/ secs + "\n";
      }
	}

}
