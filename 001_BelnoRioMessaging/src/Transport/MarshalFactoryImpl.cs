/*
 * Maps a received type code to a fresh, empty object that the caller then fills through Unmarshal;
 * an unknown code yields null.
 */
namespace BelnoRio.Messaging.Transport

{
	internal class MarshalFactoryImpl : IMarshalReadableFactory {
		public IMarshalReadable CreateMarshalReadable( int marshalTypeCode) {
			switch(marshalTypeCode) {
				case 20000:
					return new BootstrapRequest();
				case 20003:
					return new HeartBeatRequest();
				case TransportError.TYPE_CODE:
			  	  	return new TransportError();			  
			}
			return null;
	  	}
	}
}
