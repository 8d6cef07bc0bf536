/*
 * An empty type: TransportImpl locks an instance of it around its reader-factory array.
 */
namespace BelnoRio.Messaging.Transport {
	class MarshalLock {
	}
}
