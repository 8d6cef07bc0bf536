/*
 * XML settings read by Plugin.Setup through XmlStringSerializer. The root SecurOSSettings holds
 * the API base URL and the credentials for Basic authentication. Subscribtions holds the callback
 * URL and one ObjectInfo per object to subscribe, each listing the event actions to accept as
 * SubscribeEvent children.
 */
using System.Xml.Serialization;

namespace SecurOSPlugin
{
    [XmlRoot(ElementName = "SubscribeEvent")]
    public class SubscribeEvent
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }
    }

    [XmlRoot(ElementName = "ObjectInfo")]
    public class ObjectInfo
    {
        [XmlElement(ElementName = "SubscribeEvent")]
        public SubscribeEvent[] SubscribeEvent { get; set; }
        [XmlAttribute(AttributeName = "Type")]
        public string Type { get; set; }
        /// <summary>
        /// An empty or missing id subscribes the whole type and lets incoming events with any
        /// object id match.
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// When set, replaces the camera id reported with each matched event, as done in
        /// Plugin.EventReceiver.
        /// </summary>
        [XmlAttribute(AttributeName = "idTerminal")]
        public string idTerminal { get; set; }
    }

    [XmlRoot(ElementName = "Subscribtions")]
    public class Subscribtions
    {
        [XmlElement(ElementName = "CallbackUrl")]
        public string CallbackUrl { get; set; }

        [XmlElement(ElementName = "ObjectInfo")]
        public ObjectInfo[] ObjectInfo { get; set; }


    }

    [XmlRoot(ElementName = "SecurOSSettings")]
    public class SecurOSSettings
    {
        [XmlElement(ElementName = "BaseApiURL")]
        public string BaseApiURL { get; set; }
        [XmlElement(ElementName = "Login")]
        public string Login { get; set; }
        [XmlElement(ElementName = "Password")]
        public string Password { get; set; }

        [XmlElement(ElementName = "Subscribtions")]
        public Subscribtions Subscribtions { get; set; }
    }

}
