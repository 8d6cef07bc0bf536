/*
 * HeaderMessage is built on a header-message proxy, and its NullBody does nothing, so clearing the
 * body leaves the proxy unchanged.
 */
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
  internal sealed class HeaderMessage : Message
  {
    private ProxyHdrMessage Proxy { get { return (ProxyHdrMessage) this.proxyMsg; } }

    public HeaderMessage() : base (ProxyMessage.CreateMessage(ProxyMessage.HDRMESSAGEIMPL)) { }

    internal HeaderMessage(ProxyHdrMessage proxyMessage) : base(proxyMessage) {}

    protected override void NullBody()
    {
    }
  }
}
