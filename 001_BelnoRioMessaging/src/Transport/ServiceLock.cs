/*
 * An empty type: TransportImpl locks an instance of it around its service table.
 */
namespace BelnoRio.Messaging.Transport {
	class ServiceLock {
	}
}
