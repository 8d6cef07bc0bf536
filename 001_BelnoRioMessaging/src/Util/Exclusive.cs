/*
 * Coordinates threads that need exclusive, re-entrant access to a LogicalBase, and tracks one
 * designated process-message thread. becomeExclusiveThread waits on this object's monitor until no
 * other thread holds access and nothing waits at an earlier state level, then records the caller
 * and returns a value chosen by ReturnMode. releaseExclusiveThread undoes one level of nesting and
 * wakes waiters. setProcessMessageThread requires exclusive access, and waitForNoReceives blocks
 * until releaseExclusiveThread(true) clears that thread.
 */
using System;
using System.Threading;
namespace BelnoRio.Messaging.Util {
	/// <summary> Provide facilities for restricting access by concurrent threads.
	/// <p>
	/// Entry into the set of exclusive operations must happen using
	/// a Exclusive.ReturnMode.
	/// </summary>
	class Exclusive {
		internal enum ReturnMode {
			ChildEnumeration = 0,
			GetPhysical = 1,
			None = 2
		}
		// thread holding exclusive access
		// null if none
		private Thread exclusiveThread;
		// depth, more than 1 when we re-enter
		private int nestedCount;
		// waiting exclusive threads
		private int totalExclusiveWaiters;
		// thread holding process message
		private Thread processMessageThread;
		// waiting for thread to release it
		private int waitingForNoProcessMessage;
		/// <summary>
		/// Indexed by state level: how many threads are waiting in becomeExclusiveThread for each
		/// level.
		/// </summary>
		private readonly int[] stateChangeWaitingThreadCount = new int[(int)LogicalBase.StateLevel.LargestIndex];
		internal object becomeExclusiveThread(LogicalBase.StateLevel stateLevel, ReturnMode returnMode, LogicalBase logicalBase) {
			bool needToDecrementStateChangeCount = false;
			Thread myThread = Thread.CurrentThread;
			lock (this) {
				try {
					while (true) {
						// Checked again after every wake-up, so a waiter fails once the base is
						// closed or disconnected, unless it is entering the Close or Disconnect
						// level itself.
						throwOnCloseOrDisconnectCases(stateLevel, logicalBase);
						// Re-entry by the holder only deepens the nesting, and each entry needs
						// its own release.
						if (exclusiveThread == myThread) {
							nestedCount++;
							return computeReturn(returnMode, logicalBase);
						}
						bool exclusiveNone = exclusiveThread == null;
						bool higherLevelWaiting = false;
						// do not enter while threads are waiting
						// for a higher state level, to prevent deadlock
						for (LogicalBase.StateLevel s = LogicalBase.StateLevel.Disconnect; exclusiveNone && !higherLevelWaiting && s < stateLevel; s++) {
							higherLevelWaiting = (stateChangeWaitingThreadCount[(int)s] != 0);
						}
						if (exclusiveNone && !higherLevelWaiting) {
							exclusiveThread = myThread;
							nestedCount = 1;
							return computeReturn(returnMode, logicalBase);
						}
						// Counted once per call rather than once per wake-up, so the finally block
						// undoes exactly one increment.
						if (!needToDecrementStateChangeCount) {
							stateChangeWaitingThreadCount[(int)stateLevel]++;
							totalExclusiveWaiters++;
							needToDecrementStateChangeCount = true;
						}
						// wait
						System.Threading.Monitor.Wait(this);
					}
				} finally {
					// Inside the lock, as the increments are, so no count is lost.
					if (needToDecrementStateChangeCount) {
						stateChangeWaitingThreadCount[(int)stateLevel]--;
						totalExclusiveWaiters--;
						needToDecrementStateChangeCount = false;
					}
				}
			}
		}
		private void throwOnCloseOrDisconnectCases(LogicalBase.StateLevel newStateLevel, LogicalBase logicalBase) {
			if (newStateLevel != LogicalBase.StateLevel.Close && newStateLevel != LogicalBase.StateLevel.Disconnect) {
				logicalBase.throwIfDisconnected();
				logicalBase.throwIfClosed();
			}
		}
		/// <summary>
		/// ChildEnumeration gives the children's values, or null when there are no children;
		/// GetPhysical delegates to LogicalBase.getPhysical.
		/// </summary>
		private object computeReturn(ReturnMode returnMode, LogicalBase logicalBase) {
			switch (returnMode) {
				case ReturnMode.ChildEnumeration:
					if (logicalBase.children != null) {
					return logicalBase.children.Values;
				}
					return null;
				case ReturnMode.GetPhysical:
					return logicalBase.getPhysical();
				case ReturnMode.None:
					return null;
			}
			throw new MessageException("assertion error, should not be reached, " + returnMode);
		}
		internal void releaseExclusiveThread() {
			releaseExclusiveThread(false);
		}
		internal void setProcessMessageThread() {
			throwNonExclusive();
			processMessageThread = exclusiveThread;
		}
		internal void releaseExclusiveThread(bool clearProcessMessageThread) {
			Thread myThread = Thread.CurrentThread;
			bool mustNotifyAll;
			Thread pMThread;
			lock (this) {
				if (clearProcessMessageThread) {
					pMThread = processMessageThread;
					processMessageThread = null;
					// Threads blocked in waitForNoReceives must also be woken when the
					// process-message thread is cleared.
					mustNotifyAll = totalExclusiveWaiters > 0 || waitingForNoProcessMessage > 0;
					if (myThread != pMThread)
						throw assertionError("already have process message thread");
				} else {
					mustNotifyAll = totalExclusiveWaiters > 0;
				}
				try {
					if (myThread != exclusiveThread) {
						// A process-message thread that does not hold exclusive access still gets
						// its clear applied and skips only the nesting step; the finally block
						// still pulses.
						if (clearProcessMessageThread)
							return;
						throwNonExclusive();
					}
					if (nestedCount <= 0)
						throw assertionError("assertion error, nested count already");
					// After two nested entries, the first release leaves nestedCount at 1 and
					// keeps ownership; the second release clears the owner.
					if (--nestedCount > 0)
						return;
					exclusiveThread = null;
				} finally {
					// PulseAll wakes every waiter, because waiters for different state levels each
					// recheck their own condition.
					if (mustNotifyAll)
						System.Threading.Monitor.PulseAll(this);
				}
			}
		}
		/// <summary>
		/// Builds the exception and logs it to standard error; the caller decides whether to throw
		/// it.
		/// </summary>
		private static Exception assertionError(string text) {
			Exception t = new Exception(text);
			Console.Error.WriteLine(t);
			return t;
		}
		internal bool hasReceives() {
			bool hasReceives;
			lock (this) {
				throwNonExclusive();
				hasReceives = processMessageThread != null;
			}
			return hasReceives;
		}
		internal void throwNonExclusive() {
			if (exclusiveThread != Thread.CurrentThread)
				throw assertionError("Assertion error, missing Exclusive access");
		}
		internal void waitForNoReceives() {
			lock (this) {
				// Returns at once when no process-message thread is set, or when the caller is
				// that thread, which would otherwise wait on itself.
				if (processMessageThread == null || isProcessMessageThread())
					return;
				waitingForNoProcessMessage++;
				try {
					do {
						System.Threading.Monitor.Wait(this);
					} while (this.processMessageThread != null);
				} finally {
					waitingForNoProcessMessage--;
				}
			}
		}
		internal bool isProcessMessageThread() {
			return processMessageThread == Thread.CurrentThread;
		}
	}
}
