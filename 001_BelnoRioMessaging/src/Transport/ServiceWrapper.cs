/*
 * Binds one registered service to the thread pool its callbacks run on, turning incoming messages
 * and lifecycle events into tasks for that pool. Invoke schedules a one-way or two-way task under
 * the message's ordering ID. Shutdown and Unregister each schedule a single terminal task with no
 * ordering. A closed flag is checked and set under the wrapper's own lock, so whichever of
 * Shutdown or Unregister comes first wins, and every later call, invokes included, is dropped.
 * ServiceExecute is the base of these tasks, holding the wrapper and a State tag that ToString
 * reports.
 */
using System;

namespace BelnoRio.Messaging.Transport {
	class ServiceWrapper {
		
		private ThreadPoolWrapper threadPool;
		private IService service;

		private long serviceID;

	    private bool closed = false;

		internal IService Service { get { return service; } }
		
		internal ServiceWrapper(long sid, IService s, ThreadPoolWrapper tp) {
			this.service = s;
			this.threadPool = tp;
			this.serviceID = sid;
		}

		internal void Invoke(ReceivedOneWayImpl row, long orderingID) {
			ITransportExecutable tte;

			// The closed check and the hand-off to the pool happen under one lock, so no invoke is
			// scheduled after Shutdown or Unregister has set closed.
			lock(this) {
				if (closed) {
					return;
				}
				tte = new ServiceExecuteOneWay(this, row);
				row.SetTransportExecutable(tte);
                this.threadPool.Schedule(tte, orderingID);
			}
		}

		internal void Invoke(ReceivedTwoWayImpl rtw, long orderingID) {
			lock(this) {
				if (closed) {
					return;
				}

			    ITransportExecutable tte = new ServiceExecuteTwoWay(this, rtw);
                this.threadPool.Schedule(tte, orderingID);
			}
		}

		internal void Shutdown(TransportError te) {
			lock(this) {
				if (closed) {
					return;
				}
				closed = true;

				// A non-null error selects the peer-gone task. A null one selects the plain
				// shutdown task; TransportImpl passes null when it was shut down without a reason.
				if (te != null) {
				    this.threadPool.Schedule(new ServiceExecutePeerGone(this, te));
				} else {
                    this.threadPool.Schedule(new ServiceExecuteShutdown(this));
				}
			}

		}

		internal void Unregister() {
			lock(this) {
				if (closed) {
					return;
				}
				closed = true;

                this.threadPool.Schedule(new ServiceExecuteUnregister(this));
			}
		}

		public override string ToString() {
			return "ServiceWrapper:<" + serviceID + "," + service + ">";
		}
	}
	
	
	abstract class ServiceExecute : ITransportExecutable {

        internal enum State { INVOKEONEWAY, INVOKETWOWAY, INVOKERESPONSE, SHUTDOWN, UNREGISTER
                              , PEERGONE, CANCEL };

        internal State state;
		internal ServiceWrapper wrapper;

		internal ServiceExecute(ServiceWrapper wrap, State s) {
			wrapper = wrap;
			state = s;
		}

		abstract public void Execute();

		public string ToString(object info) {
			return "ServiceExecute:<" + state + "," + wrapper + "," + info + ">";
		}
		public override string ToString() {
			return ToString("N/A");
		}
	}

	sealed class ServiceExecuteOneWay : ServiceExecute {

		internal readonly ReceivedOneWayImpl receivedOneWay;

		internal ServiceExecuteOneWay(ServiceWrapper wrap, ReceivedOneWayImpl row)
            : base(wrap, ServiceExecute.State.INVOKEONEWAY) {
			this.receivedOneWay = row;
		}

		override public void Execute() {
			IService oneWayService = wrapper.Service;
			try {
				((IServiceOneWay)oneWayService).Invoke(receivedOneWay);
			} catch(Exception e) {
				// The cast throws when the service is not one-way. For a service that is only
				// two-way, the exception is replaced by one naming its type before it is printed.
				if ((oneWayService is IServiceTwoWay) && !(oneWayService is IServiceOneWay)) {
					string message = "Attempt to exec TwoWay as a OneWay " + oneWayService.GetType().FullName;
					e = new Exception(message);
				}
				Console.Error.WriteLine(e);
			}
		}

		public override string ToString() {
			return ToString(receivedOneWay);
		}
	}
}
