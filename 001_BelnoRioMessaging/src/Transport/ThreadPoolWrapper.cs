/*
 * Runs transport tasks on an underlying pool while keeping tasks that share an ordering ID
 * strictly one after another. Each active ordering ID maps to an Order: a linked queue that is
 * itself scheduled on the pool as one task and works through its queue in turn. ID -1 skips
 * ordering altogether. Orders are created on first use and dropped from the map once drained.
 * Pause and Resume can stall an Order with a task placed at its head. Whenever both locks are
 * held, the map's OrderLock is taken before an Order's own lock.
 */
using System.Collections.Generic;
using System.Threading;

namespace BelnoRio.Messaging.Transport {
	class ThreadPoolWrapper {
		
		// A ThreadPool that uses the raw thread of the caller
		internal static readonly ThreadPoolWrapper DIRECT = new ThreadPoolWrapper(new DirectThreadPool());
		
		/// <summary>
		/// Runs each task at once on the caller's thread, so with DIRECT an Order's Execute and its
		/// reschedule nest on one stack.
		/// </summary>
		class DirectThreadPool : ITransportThreadPool {
		    public void Schedule(ITransportExecutable tte) {
                tte.Execute();
		    }
		}
		
		// -------------------------------------------
		
		private ITransportThreadPool poolActual;
		
		private OrderLock orderLock = new OrderLock();
		private class OrderLock { }
		
		private Dictionary<long, Order> orderings;  // maps orderIDs to orderings
		
		internal ThreadPoolWrapper(ITransportThreadPool ttp) {
			this.poolActual = ttp;
			orderings = new Dictionary<long, Order>();
		}
		
		private OrderLock Lock { get { return this.orderLock; } }
		
		// -------------------------------------------
		
		internal void Schedule(ITransportExecutable tt) {
			poolActual.Schedule(tt);
		}
		
		/// <summary>
		/// -1 matches TransportImpl's marker for an absent ordering, so such tasks go straight to
		/// the pool and no Order is kept for them.
		/// </summary>
		internal void Schedule(ITransportExecutable tt, long orderingID) {
			if (orderingID == -1) {
				poolActual.Schedule(tt);
				return;
			}
			Order.Schedule(this, tt, orderingID);
		}

		internal void Pause(ITransportExecutable tt, long orderingID) {
			Order.Pause(this, tt, orderingID);
		}
		
		internal void Resume(long orderingID) {
			Order.Resume(this, orderingID);
		}

		// -------------------------------------------
		
		private void RemoveOrder(long key) {
			orderings.Remove(key);
		}
		
		// -------------------------------------------
		
        // The caller takes care of synchronization
		private Order GetOrder(long key)
		{
			Order value = null;
			orderings.TryGetValue(key, out value);
			return value;
		}
		
        // The caller takes care of synchronization
		private void PutOrder(long key, Order o)
		{
			orderings[key] = o;
		}
		
		// -------------------------------------------
		
		private class ExecutableWrapper {
			internal ExecutableWrapper next = null;
			private readonly ITransportExecutable task;
			
			internal ExecutableWrapper(ITransportExecutable t) {
				task = t;
			}
			
			internal ITransportExecutable Task { get { return task; } }
			
		}
		
		/// <summary>
		/// Invariant: scheduled is true while this Order is queued on or running in the pool. It is
		/// cleared only when Remove finds the Order paused, and Resume reads it so the same Order
		/// is never submitted twice.
		/// </summary>
		class Order : ITransportExecutable {
			
			private ExecutableWrapper first;
			private ExecutableWrapper last;
			
			private bool paused;
			private bool scheduled;
			
			private readonly long ordering;
			private readonly ThreadPoolWrapper poolWrapper;
			
			/// <summary>
			/// Starts with scheduled set because both creators submit the new Order to the pool
			/// right after putting it in the map.
			/// </summary>
			private Order(ThreadPoolWrapper poolWrapper, long ordering) {
				this.poolWrapper = poolWrapper;
				this.ordering = ordering;
				scheduled = true;
			}

			private bool Empty {
				get {
                    lock (this) {
                        return first == null;
                    }
				}
			}
			
			private void Add(ExecutableWrapper ew) {
                lock (this) {
                    if (first == null) {
                        first = ew;
                        last = ew;
                    } else {
                        last.next = ew;
                        last = ew;
                    }
                }
			}
			
			/// <summary>
			/// Putting the task first and setting paused makes it the next to run once Resume
			/// clears the flag, ahead of tasks already waiting.
			/// </summary>
			private void PrependAndPause(ExecutableWrapper ew) {
                lock (this) {
                    paused = true;
                    if (first == null) {
                        first = ew;
                        last = ew;
                    } else {
                        ew.next = first;
                        first = ew;
                    }
                }
			}
			
			/// <summary>
			/// Returns null both when paused and when empty, but only the paused case clears
			/// scheduled. Execute then leaves the Order in the map, so later Schedule calls queue
			/// behind the paused task without resubmitting the Order.
			/// </summary>
			private ExecutableWrapper Remove() {
				lock(this) {
					if (paused) {
                        scheduled = false;
                        return null;
					}
					if (first == null) {
						return null;
					}
					ExecutableWrapper ew = first;
					first = first.next;
					if (first == null) {
						last = null;
					}
                    return ew;
				}
			}

            /// <summary>
            /// For an existing Order only the queue grows, since that Order is already scheduled or
            /// waiting on Resume. Only a new Order is submitted, and outside the lock, so an inline
            /// pool does not run tasks while the map is locked.
            /// </summary>
            internal static void Schedule(ThreadPoolWrapper poolWrapper, ITransportExecutable tte, long orderingID) {
				ExecutableWrapper ew = new ExecutableWrapper(tte);

				Order oi;
                lock (poolWrapper.Lock)
                {
                    oi = poolWrapper.GetOrder(orderingID);
                    if (oi != null) {
                            oi.Add(ew);
                            return;
                    }
                    else {
                        // New ordering
                        oi = new Order(poolWrapper, orderingID);
                        oi.Add(ew);
                        poolWrapper.PutOrder(orderingID, oi);
                    } 
                }
                // Outside of the lock
                poolWrapper.Schedule(oi);
			}
			
			/// <summary>
			/// A new Order is submitted already paused. Its first run finds it paused, clears
			/// scheduled and returns, after which Resume resubmits it.
			/// </summary>
			internal static void Pause(ThreadPoolWrapper poolWrapper, ITransportExecutable tte, long orderingID) {
				ExecutableWrapper ew = new ExecutableWrapper(tte);
				Order oi;
                lock (poolWrapper.Lock)
                {
                    oi = poolWrapper.GetOrder(orderingID);
                    if (oi != null) {
                        oi.PrependAndPause(ew);
                        return;
                    }
                    else {
                        // New ordering -- add and pause
                        oi = new Order(poolWrapper, orderingID);
                        oi.PrependAndPause(ew);
                        poolWrapper.PutOrder(orderingID, oi);
                    }
                    
                } 
                // Outside of lock
                poolWrapper.Schedule(oi);
			}

			internal static void Resume(ThreadPoolWrapper poolWrapper, long orderingID) {
                Order oi;
                lock (poolWrapper.Lock)
                {
                    oi = poolWrapper.GetOrder(orderingID);
                    // NOTE: always Resume after Pause and never before
                    if (oi == null) {
                        return;
                    }
                    lock (oi)
                    {
                        oi.paused = false;
                        // If the Order is still queued or running, clearing paused is enough: its
                        // next Remove hands out the prepended task.
                        if (oi.scheduled) return;
                        oi.scheduled = true;
                    }
                }
                // Outside of both locks.
                poolWrapper.Schedule(oi);
            }

            // - - - - - - - - - -

			public void Execute() {
                // Each pass runs at most one task. After ten passes, the Order resubmits itself
                // with its map entry and scheduled flag unchanged, so tasks added meanwhile still
                // follow in order.
                for (int i = 0; i < 10; i++) { 
                    ExecutableWrapper ew = Remove();
                    if (ew == null) {
                        return;
                    }
                    try {
                        ew.Task.Execute();
                    } catch (System.Exception e) {
                        // Reported as the pool reports it; the tasks queued behind it still run.
                        System.Console.Error.WriteLine(e);
                    }
                    // Adds happen under the map lock, so an Order found empty while that lock is
                    // held cannot gain a task before it leaves the map. The next Schedule for this
                    // ID then builds a fresh Order.
                    if (Empty) {
                        // Race: it could have become non-empty before we locked
                        lock (poolWrapper.Lock) {
                            if (Empty) {
                                // Done with it
                                poolWrapper.RemoveOrder(ordering);
                                return;
                            }
                        }
                        
                    }
                }
                // Too many loops, go back to thread pool. Prevent stack overflow
                poolWrapper.Schedule(this);

            }

        }
		
	}}
