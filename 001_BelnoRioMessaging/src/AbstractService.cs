/*
 * Base for services linked into a tree. Each holds a numeric id, which ServiceId can change later,
 * and a parent that is set once in the constructor. Subclasses supply the transport through
 * GetTransport.
 */
using BelnoRio.Messaging.Transport;


namespace BelnoRio.Messaging
{
    public abstract class AbstractService
    {

        private long serviceId;
        /// <summary>
        /// The constructor does not check this for null, so a service with no parent can pass null.
        /// </summary>
        private AbstractService parent;


        internal abstract ITransport GetTransport();

        internal AbstractService(long serviceId, AbstractService parent)
        {
            this.serviceId = serviceId;
            this.parent = parent;
        }

        internal long ServiceId
        {
            get
            {
                return serviceId;
            }
            set
            {
                serviceId = value;
            }
        }

        internal AbstractService Parent
        {
            get
            {
                return parent;
            }
        }
    }
}
