/*
 * Common base for the client-side objects that stand for a remote service. Each holds the
 * transport, the remote service id and a paired logical object created during construction, and
 * parent, lock and logical lookups all go through that logical object. GetResponse waits on a
 * two-way send and turns a TransportError reply into an exception, mapping remote exception class
 * names to local exception types.
 */
using System;
using System.Collections;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{

	public abstract class PhysicalBase
	{
		internal ITransport transport;
		internal LogicalBase logical;
		private long	remoteServiceId;
		
		/* Abstract */ internal abstract LogicalBase createLogical(LogicalBase logicalParent);

		/// <summary>
		/// createLogical is called from the base constructor, before the subclass constructor body
		/// runs, so subclass fields assigned in that body still hold default values when the
		/// override runs; the parent's logical object is passed, or null when there is no parent.
		/// </summary>
		internal PhysicalBase(ITransport transport, PhysicalBase physicalParent, long remoteServiceId)
		{
			this.transport = transport;
			this.remoteServiceId = remoteServiceId;
			logical = this.createLogical(physicalParent == null ? null : physicalParent.logical);
		}

		/// <summary>
		/// Goes up through the logical parent and back down to its physical object, so it needs
		/// logical and its parent to be set.
		/// </summary>
		internal PhysicalBase PhysicalParent
		{
			get { return logical.getParent().getPhysical(); }
		}

		internal long RemoteServiceId
		{
			get { return remoteServiceId; }
		}

		/// <summary>
		/// Returns the same id as RemoteServiceId; callers pass it as the order id when creating
		/// two-way sends.
		/// </summary>
		internal long RemoteOrderId
		{
			get { return remoteServiceId; }
		}

		internal Exclusive StateLock
		{
			get { return logical.StateLock; }
		}

		/// <summary>
		/// Any reply that is not a TransportError is returned unchanged; the caller casts it to the
		/// response type it expects, so an unexpected reply type shows up there as an
		/// InvalidCastException.
		/// </summary>
		internal static IMarshalReadable GetResponse(string errorMsg, ISendHandlerTwoWay handler, bool blocking)
		{
			IMarshalReadable response = handler.GetResponse(blocking);
			if (response is TransportError)
			{
				throw getException(errorMsg, ((TransportError) response));
			}
			return response;
		}

		/// <summary>
		/// Walks the remote exception class names in list order and returns for the first whose
		/// simple name, the text after the last dot, is in the table; for example a name ending in
		/// .InvalidSelectorException yields InvalidSelectorException with errorMsg plus ", Proxy
		/// Threw: " plus the remote message. A null list or no match falls through to a
		/// MessageException, marked as coming from the proxy only when the error is remote.
		/// </summary>
		private static Exception getException(string errorMsg, TransportError error)
		{
			ArrayList exceptionList = error.ExceptionNames;
			for (int i = 0; (exceptionList != null) && (i < exceptionList.Count); i++)
			{
				string CS_ExceptionType = null;
				string Java_ExceptionType = (string)exceptionList[i];
				int lastIndexDot = Java_ExceptionType.LastIndexOf('.');
				if (lastIndexDot >= 0)
				{
					CS_ExceptionType = Java_ExceptionType.Substring(lastIndexDot+1);
				}
				else
				{
					CS_ExceptionType = Java_ExceptionType;
				}
                switch(CS_ExceptionType)
				{
                    // if there was a Java exception that mapped to a NMS exception, throw the NMS exception instead
					case "InvalidClientIDException":      return new InvalidClientIDException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "InvalidSelectorException":      return new InvalidSelectorException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "InvalidDestinationException":   return new InvalidDestinationException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "ResourceAllocationException":   return new ResourceAllocationException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "JMSSecurityException":          return new MessageSecurityException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "AuthenticationException":       return new MessageSecurityException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "MessageSecurityException":      return new MessageSecurityException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "IllegalStateException":         return new IllegalStateException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "TransactionInProgressException":return new TransactionInProgressException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "TransactionRolledBackException":return new TransactionRolledBackException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "MessageEOFException":           return new MessageEOFException(errorMsg + ", Proxy Threw: " + error.Exception.Message);
					case "MessageNotReadableException":   return new MessageNotReadableException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "MessageNotWriteableException":  return new MessageNotWriteableException(errorMsg + ", Proxy Threw: " + error.Exception.Message);
					case "MessageFormatException":        return new MessageException(errorMsg+", Proxy Threw: "+error.Exception.Message);
					case "NullPointerException":		  return new NullReferenceException(errorMsg + ", Proxy Threw: "+error.Exception.Message);
					default: break;
				}	
			}
			if(error.IsRemoteException)
			{
				errorMsg = errorMsg + ", Proxy Threw: "+error.Exception.Message;
			}
			else
			{
				errorMsg = errorMsg + ", " + error.Exception.Message;
			}
			return new MessageException(errorMsg);
		}

		internal LogicalBase getLogical()
		{
			return logical;
		}

		internal virtual void scheduleResume()
		{
		}
	}
}
