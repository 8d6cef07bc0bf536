/*
 * Holds one received request for a service, either as a reader to decode lazily or as an already
 * decoded object. An ordered request can pause or resume its ordering slot in the transport's
 * default thread pool. An orderingId of -1 marks a request with no ordering.
 */
using System;

namespace BelnoRio.Messaging.Transport
{
	public class ReceivedOneWayImpl : IReceivedOneWay
	{
		TransportImpl transport;
		long serviceId;
		long orderingId;
		IMarshalReader reader;
		IMarshalReadable req;
		ITransportExecutable executable;
		
		public long ServiceId{
			get{
				return this.serviceId;
			}
		}

		public ITransport Transport {
			get {
				return transport;
			}
		}

		internal ReceivedOneWayImpl( TransportImpl t, 
		                             long sid, 
		                             IMarshalReader mr,
		                             long oid) {
			transport = t;
			serviceId = sid;
			reader = mr;
			orderingId = oid;
		}

		internal ReceivedOneWayImpl( TransportImpl t, long sid, IMarshalReadable r) {
			transport = t;
			serviceId = sid;
			req = r;
			orderingId = -1;
		}

		internal void SetTransportExecutable( ITransportExecutable te) {
			lock( this ) {
				this.executable = te;
			}
		}

		internal ITransportExecutable GetTransportExecutable() {
			lock( this ) {
				return this.executable;
			}
		}

		/// <summary>
		/// Decodes at most once: the first call reads the object, closes the reader and caches the
		/// result, and later calls return the cache.
		/// </summary>
		public IMarshalReadable GetRequest() {
			lock( this) {
				if (reader == null) {
					// though it could be null
					return req;
				}
				 req = reader.ReadMarshalable();
				 reader.InternalClose();
				 reader = null;
				 return req;
			}
		}

		/// <summary>
		/// Needs an ordering id and an executable set beforehand through SetTransportExecutable;
		/// otherwise it throws SystemException.
		/// </summary>
		public void Pause(){
			if (this.orderingId == -1){
				throw new System.SystemException("can't pause unordered one-ways");
			}
			if (this.executable == null){
				throw new System.SystemException("not a one-way invoke?");
			}
			lock( this) {
				transport.DefaultThreadPool.Pause( this.executable, this.orderingId);
			}
		}

		public void Resume(){
			lock( this) {
				transport.DefaultThreadPool.Resume( this.orderingId);
			}
		}
	}

}
