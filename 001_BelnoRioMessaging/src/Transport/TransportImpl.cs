/*
 * Core of a message transport. It keeps a table of local services by ID, frames outgoing one-way
 * and two-way messages through a plugin, and routes each incoming message to the matching
 * service's ServiceWrapper. Every message is a flag byte, then the target service ID, then an
 * optional ordering ID; two-way messages add the reply service ID and its optional ordering ID,
 * and the payload comes last. SendInternalOneWay, SendInternalTwoWay and Dispatch must agree on
 * this order. Shutdown closes the table, and each service, registered before or after, is told
 * once. Incoming payload types are resolved through a chain of factories.
 */
using System;
using System.Collections.Generic;
using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Transport.T3Client;
using BelnoRio.Messaging.Transport.Util;

namespace BelnoRio.Messaging.Transport
{
    internal class TransportImpl : ITransport, IMarshalReadableFactory    {
     
		/// <summary>
		/// Marks an absent ordering ID. ThreadPoolWrapper also treats -1 as unordered, so an
		/// ordering ID of -1 cannot be sent.
		/// </summary>
		private static readonly long UNUSED = -1;
		
        // The pool for default messaging
        private ThreadPoolWrapper defaultThreadPool;
        
        /// <summary>
        /// Local service IDs come from this counter, which is seeded at -10 and handed out through
        /// getAndDecrement.
        /// </summary>
        private AtomicLong nextServiceId = new AtomicLong(-10);

	    private ITransportPluginSPI plugin = null;

		private MarshalLock mLock = new MarshalLock();
		private IMarshalReadableFactory[] readableFactories = new IMarshalReadableFactory[0];

        private ServiceLock  sLock = new ServiceLock();
		private Dictionary<long, ServiceWrapper> services = new Dictionary<long, ServiceWrapper>();

        private bool closed = false;
        private TransportError closedReason = null;
    	
	    private HeartBeatService aHeartBeat = null;
		private TransportUserCfgParameters transportParas = null;
		private long bootstrapServiceId;

        internal ThreadPoolWrapper DefaultThreadPool {
            get { return defaultThreadPool; }
        }

        public long BootstrapServiceId {
            get { return bootstrapServiceId; }
            set { bootstrapServiceId = value; }
        }

	    /// <summary>
	    /// Registers MarshalFactoryImpl before any other factory, so CreateMarshalReadable, which
	    /// takes the first non-null result, asks it first. Heartbeats run only when both settings
	    /// are positive; the heartbeat service then sits at fixed ID 10001.
	    /// </summary>
	    internal TransportImpl(ITransportPluginSPI tplugin, ITransportThreadPool defaultTP, TransportUserCfgParameters paras) {
            this.plugin = tplugin;
			this.transportParas = paras;
            
            this.defaultThreadPool = new ThreadPoolWrapper(defaultTP);
		    
		    // Add factories
		    AddMarshalReadableFactory(new MarshalFactoryImpl());

		    if(paras != null && paras.HeartbeatPeriod > 0 && paras.MaxAllowedMissedHeartbeats > 0) {
                aHeartBeat = new HeartBeatService(paras.HeartbeatPeriod, paras.MaxAllowedMissedHeartbeats, this);
		    	RegisterService(10001, aHeartBeat);
		    }
        }

        //
        // Object methods
        //

    	public override string ToString()
    	{
            // Each count is read under its own lock, so the string can mix states from slightly
            // different moments.
            long ctr = nextServiceId.Value;
            int fs;
            lock(mLock)
            {
                fs = readableFactories.Length;
            }
            int ss;
            lock (sLock)
            {
                ss = services.Count;
            }

            return "ITransport<plg=" + plugin + ", svcs= " + ss+ ", facts= " + fs + ", nextId= " + ctr + ">";
    	}

        //
        // Class methods
        //

		internal static ITransport CreateTransport(ITransportPluginSPI plugin, ITransportThreadPool ttp, TransportUserCfgParameters paras) {
	        return new TransportImpl(plugin, ttp, paras);
	    }

        //
        // API
        //

	    public long AllocateServiceID() 
        {
            return nextServiceId.getAndDecrement();
	    } 

        public long GetScratchId() {
            // Delegates to the plugin; the T3 client's version yields even, non-negative values.
            return plugin.GetScratchID();
        }

		public ISendHandlerOneWay CreateOneWay(long remoteServiceID) {
            return new SendHandlerOneWayImpl(this, remoteServiceID, UNUSED);
	    }

    	public ISendHandlerOneWay CreateOneWay(long remoteServiceID, long remoteOrderingID) {
            return new SendHandlerOneWayImpl(this, remoteServiceID, remoteOrderingID);
	    }

		public ISendHandlerTwoWay CreateTwoWay(long remoteServiceID) {
            return this.CreateTwoWay(remoteServiceID, UNUSED, UNUSED);
	    }

		public ISendHandlerTwoWay CreateTwoWay(long remoteServiceID, long remoteOrderingID) {
            return this.CreateTwoWay(remoteServiceID, remoteOrderingID, UNUSED);
	    }

		public ISendHandlerTwoWay CreateTwoWay(long remoteServiceID, long remoteOrderingID, long responseOrderingID) {
			return new SendHandlerTwoWayImpl(this, remoteServiceID, remoteOrderingID, responseOrderingID);
	    }


		/// <summary>
		/// Addresses the remote service at fixed ID 10003, and starts heartbeats only after the
		/// response has been fetched.
		/// </summary>
		public IMarshalReadable Bootstrap(string remoteServiceClassName) {

			// we are a client
            ISendHandlerTwoWay ow = CreateTwoWay(10003);

			// transportParas must not be null here, even though the constructor accepts null.
			BootstrapRequest br = new BootstrapRequest(transportParas.HeartbeatPeriod,  transportParas.MaxAllowedMissedHeartbeats);
            br.BootstrapServiceClassName = remoteServiceClassName;

			ow.Send(br);
	
            // send message (out onto the socket) 
			// and fetch reference from the returned message (from read) referencing next service
    		IMarshalReadable ret = ow.GetResponse(true);

    		if (aHeartBeat != null) {
    			aHeartBeat.StartHeartBeat();
    		}

    		return ret;
	    }

		public void AddMarshalReadableFactory(IMarshalReadableFactory mrf) {
	        if (mrf == null) return;

            lock (mLock)
            {
                // Copy-on-write: a new array one slot longer replaces the old one and keeps
                // insertion order. A null factory is ignored, and duplicates are kept.
                IMarshalReadableFactory[] old = readableFactories;
                readableFactories = new IMarshalReadableFactory[old.Length + 1];
                Array.Copy(old, 0, readableFactories, 0, old.Length);
                readableFactories[old.Length] = mrf; 
                return;
            }
        }

        public IMarshalReadable CreateMarshalReadable(int typeCode)
        {
            lock (mLock)
            {
                // The lock stays held while each factory runs. If none returns an object, the type
                // code is unknown and a SystemException follows.
                foreach (IMarshalReadableFactory mrf in readableFactories)
                {
                    IMarshalReadable mr = mrf.CreateMarshalReadable(typeCode);
                    if (mr != null)
                        return mr;
                }
            } 
            {
                throw new SystemException("Unknown marshal type code " + typeCode);
            }
        }

		public void RegisterService(long serviceID, IService service) {
	        this.RegisterService(serviceID, service, defaultThreadPool);
	    }

	    internal void RegisterService(long serviceID, IService service, ThreadPoolWrapper tpWrapper) {
	    
	        // The wrapper is built before taking the lock so that a late registrant can still be
	        // told of the shutdown. closedReason is passed on, and a null one makes the wrapper
	        // schedule a plain shutdown instead of peer-gone.
	        ServiceWrapper wrapper = new ServiceWrapper(serviceID, service, tpWrapper);
	        
            lock(sLock)
            {
	        
		            if (closed) {
			            wrapper.Shutdown(closedReason);
			            return;
		            }
                    // A duplicate ID throws and leaves the existing service in place.
                    if (services.ContainsKey(serviceID))
                    {
                        throw new SystemException("Duplicate service-id " + serviceID);
                    }
                    services.Add(serviceID, wrapper);
	        	
	        }
            
	    }

	    public void Shutdown(TransportError reason) {
	    	if(Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose)) 
				Logger.LogLn("Transport is shutting down");

	        
	        Dictionary<long, ServiceWrapper> oldServices = null;
    		
            // The table is copied and cleared under the lock, and services are notified after it
            // is released. A second call returns at once, so each wrapper gets at most one
            // Shutdown from here.
            lock(sLock)
            {
    	        if (closed)
                {
                    if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                        Logger.LogLn("Transport already shut down");
                    return;
                }
    	        closedReason = reason;
    	        closed = true;
    	        oldServices = new Dictionary<long, ServiceWrapper>(services);
		        services.Clear();	
		    }
    		
			if (aHeartBeat != null) {
				aHeartBeat.StopHeartBeat();
			}

    		
            foreach(ServiceWrapper w in oldServices.Values)
    	    {
    		        w.Shutdown(reason);
    	    }

		    if(Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose)) 
			    Logger.LogLn("Transport was shut down");
	    }

		/// <summary>
		/// The removed wrapper is told outside the lock; Unregister schedules its unregister task
		/// unless the wrapper is already closed.
		/// </summary>
		public void UnregisterService(long serviceID) {
	        ServiceWrapper wrapper;
            lock(sLock) 
            {
                if (!services.ContainsKey(serviceID))
                {
                    return;
                }
                wrapper = services[serviceID];
                services.Remove(serviceID);
    	    }  
            if (wrapper != null) 
            {
    		    wrapper.Unregister();
            }
	    }

	    /// <summary>
	    /// Same removal, but the wrapper is shut down with the given reason instead of
	    /// unregistered.
	    /// </summary>
	    internal void UnregisterService(long serviceID, TransportError reason) {

	        ServiceWrapper wrapper;
            lock(sLock) 
            {
                if (!services.ContainsKey(serviceID))
                {
                    return;
                }
		        wrapper = services[serviceID];
		        services.Remove(serviceID);
		    } 

	        if (wrapper != null) {
		        wrapper.Shutdown(reason);
		    }
    	}

    	/// <summary>
    	/// Removes the entry without any callback, so the service is not notified.
    	/// </summary>
    	internal void UnregisterServiceSilent(long serviceID) {

            lock(sLock) 
            {
    	        if (!services.ContainsKey(serviceID))
                {
    	            return;
    	        }
    	        
    	        services.Remove(serviceID);
            }
	    }

	    /// <summary>
	    /// Example: service 5 with remote ordering 7 gives flag 4 | 8 = 12, then the longs 5 and 7,
	    /// then the payload. Without ordering the flag is 4 and only 5 follows.
	    /// </summary>
	    internal void SendInternalOneWay(SendHandlerOneWayImpl sh1way, IMarshalWritable mw) {

	        IMarshalWriter mwriter = plugin.CreateMarshalWriter();
	        sbyte flag = FLAG_ISONEWAY;
	        if (sh1way.RemoteOrderingID != UNUSED)
                flag |= FLAG_REMOTEORDERED;
	        mwriter.WriteByte(flag);
	        mwriter.WriteLong(sh1way.RemoteServiceID);
	        
	        if (sh1way.RemoteOrderingID != UNUSED)
	            mwriter.WriteLong(sh1way.RemoteOrderingID);

	        mwriter.WriteMarshalable(mw);

            plugin.Send(mwriter);
		}


	    internal void SendInternalTwoWay(SendHandlerTwoWayImpl sh2way, IMarshalWritable mw) {
		    IMarshalWriter mwriter = plugin.CreateMarshalWriter();

    	    sbyte flag = FLAG_ISTWOWAY;
		    if (sh2way.RemoteOrderingID != UNUSED)
                flag |= FLAG_REMOTEORDERED;

		    if (sh2way.ResponseOrderingID != UNUSED)
                flag |= FLAG_RESPONSEORDERED;

		    mwriter.WriteByte(flag);
		    mwriter.WriteLong(sh2way.RemoteServiceID);
		    if (sh2way.RemoteOrderingID != UNUSED)
			    mwriter.WriteLong(sh2way.RemoteOrderingID);

		    // ResponseID is always written: it names the local service the peer's Dispatch will
		    // address its one-way reply to. The two ordering IDs appear only when their flags are
		    // set.
		    mwriter.WriteLong(sh2way.ResponseID);
		    if (sh2way.ResponseOrderingID != UNUSED)
			    mwriter.WriteLong(sh2way.ResponseOrderingID);

		    mwriter.WriteMarshalable(mw);

            plugin.Send(mwriter);
	    }

        public void Dispatch(IMarshalReader mr) {
			int head = mr.Read();

            int discriminator = 0;
            // Only the first byte's flags are used. While a byte has FLAG_EXT set, the next byte
            // is read and discarded, so a head of 4 | 1 followed by 0 consumes one extra byte.
            for (discriminator = head; (discriminator & FLAG_EXT) != 0; discriminator = mr.Read()) { };

            long serviceID = mr.ReadLong();

            ServiceWrapper wrapper = null;

            // Lookup service by ID
            lock (sLock)
            {
                if (services.ContainsKey(serviceID))
                    wrapper = services[serviceID];
            }

            // Shutdown in progress or not yet registered or unknown ID
		    if (wrapper == null) {
				if(Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose)) 
					Logger.LogWarning("SERVICEID NOT FOUND " + serviceID);

		        // The message is dropped, and this early return also skips the heartbeat reset at
		        // the end.
		        mr.InternalClose();
		        return;
		    }
    	
		    long ordering;
		    if ((head & FLAG_REMOTEORDERED) != 0) {
		        ordering = mr.ReadLong();
		    }
		    else {
			    ordering = UNUSED;    
		    }

		    // If both kind bits are set, the one-way branch wins.
		    if ((head & FLAG_ISONEWAY) != 0) {

                ReceivedOneWayImpl rtor = new ReceivedOneWayImpl(this, serviceID, mr, ordering);
                wrapper.Invoke(rtor, ordering);
		    }
		    else if ((head & FLAG_ISTWOWAY) != 0) {
				long replyServiceID = mr.ReadLong();
		
		        long replyOrdering;
		        if ((head & FLAG_RESPONSEORDERED) != 0) {
		            replyOrdering = mr.ReadLong();
		        }
		        else {
			        replyOrdering = UNUSED;
		        }
								
				// The reply handler targets the sender's reply service and ordering, matching what
				// SendInternalTwoWay wrote.
				SendHandlerOneWayImpl sh1way = (SendHandlerOneWayImpl)CreateOneWay(replyServiceID, replyOrdering);
				ReceivedTwoWayImpl rtow = new ReceivedTwoWayImpl(this, serviceID, mr, sh1way);
                // Two-way requests are ordered by the request's own ordering ID, not by the reply
                // ordering.
                wrapper.Invoke(rtow, ordering);
		    }
		    else {
		        // A flag byte with neither kind bit set throws. When called from
		        // TransportSPIImpl.Run, this is printed and reading goes on.
		        throw new ApplicationException();
		    }
    		
    		// Any message that reached a service resets the heartbeat miss counter.
    		if(aHeartBeat != null) {
    			aHeartBeat.ResetMissCounter();
    		}
	    }
				
	        // Bundles
				static sbyte FLAG_EXT = 		1;
				/// <summary>
				/// Bit 0 marks extension bytes. The higher bits give the message kind and which
				/// optional ordering IDs follow the service ID.
				/// </summary>
				static sbyte FLAG_ISTWOWAY = 	1<<1;
				static sbyte FLAG_ISONEWAY = 	1<<2;
				static sbyte FLAG_REMOTEORDERED = 1<<3;
				static sbyte FLAG_RESPONSEORDERED=1<<4;
    	
    }}
