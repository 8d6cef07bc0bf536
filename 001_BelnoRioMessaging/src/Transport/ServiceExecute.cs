/*
 * Work items that carry one transport event to a registered service: a two-way request, a lost
 * peer, a shutdown or an unregistration. Each item is tagged with a ServiceExecute.State. Every
 * Execute calls the wrapped service and catches any exception, writing it to standard error so
 * that the thread running the item goes on.
 */
using System;

namespace BelnoRio.Messaging.Transport
{
	sealed class ServiceExecuteTwoWay : ServiceExecute {

		internal readonly ReceivedTwoWayImpl receivedTwoWay;

		internal ServiceExecuteTwoWay(ServiceWrapper wrap, ReceivedTwoWayImpl rtw)
			: base(wrap, ServiceExecute.State.INVOKETWOWAY) {
			this.receivedTwoWay = rtw;
		}

		override public void Execute() {
			try {
				((IServiceTwoWay)wrapper.Service).Invoke(receivedTwoWay);
			} catch(Exception e) {
				// The sender waits for a reply, so a failure that left none is sent back as the
				// reply.
				if (!receivedTwoWay.IsAlreadySent()) {
					receivedTwoWay.Cancel(new TransportError(e));
				}
				Console.Error.WriteLine(e);
			}
		}

		/// <summary>
		/// Only the two-way item overrides ToString, describing itself by its received request.
		/// </summary>
		public override string ToString() {
			return ToString(receivedTwoWay);
		}
	}

	sealed class ServiceExecutePeerGone : ServiceExecute {

		private readonly TransportError error;

		internal ServiceExecutePeerGone(ServiceWrapper wrap, TransportError te)
			: base(wrap, ServiceExecute.State.PEERGONE) {
			this.error = te;
		}

		override public void Execute() {
			try {
				// SendHandlerTwoWayImpl, for one, turns this error into its reply so that its
				// waiting caller wakes.
				wrapper.Service.OnPeerGone(error);
			} catch(Exception e) {
				Console.Error.WriteLine(e);
			}
		}
	}

	sealed class ServiceExecuteShutdown : ServiceExecute {

		internal ServiceExecuteShutdown(ServiceWrapper wrap)
			: base(wrap, ServiceExecute.State.SHUTDOWN) {
		}

		override public void Execute() {
			try {
				wrapper.Service.OnShutdown();
			} catch(Exception e) {
				Console.Error.WriteLine(e);
			}
		}
	}

	sealed class ServiceExecuteUnregister : ServiceExecute {

		internal ServiceExecuteUnregister(ServiceWrapper wrap)
			: base(wrap, ServiceExecute.State.UNREGISTER) {
		}

		override public void Execute() {
			try {
				wrapper.Service.OnUnregister();
			} catch(Exception e) {
				Console.Error.WriteLine(e);
			}
		}
	}
}
