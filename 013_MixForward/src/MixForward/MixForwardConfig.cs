using System.Xml.Serialization;
using System.Xml;
using System;

namespace MixForward
{

    /// <summary>
    /// параметры, считанные из файла конфигурации
    /// Класс root элемента дерева
    /// </summary>
    [XmlRoot(ElementName = "mix_forward_configuration")]
    public class MixForwardConfig
    {
        /// <summary>
        /// XmlSerializer runs field initializers, so these defaults apply whenever the element is
        /// absent from the file.
        /// </summary>
        public const Int32 DEFAULT_SERVER_PORT = 2555;
        /// <summary>
        /// 5242880 is 5 × 1024 × 1024.
        /// </summary>
        public const Int32 DEFAULT_LOG_SIZE = 5242880;
        public const String DEFAULT_PROTOCOL_NAME = "None";
        public const String DEFAULT_MULTICAST_IP = "224.5.6.7";
        public const bool DEFAULT_LOG_INPUT = true;

        /// <summary>
        /// входной порт
        /// </summary>
        public String InputPortType;
        /// <summary>
        /// порт для подключения плагина
        /// </summary>
        public Int32 ServerPort = DEFAULT_SERVER_PORT;
        /// <summary>
        /// The XML element name is fixed here. Renaming the field keeps existing files readable,
        /// but changing this name does not.
        /// </summary>
        [XmlElement("RS232_settings")]
        /// <summary>
        /// настройки com порта
        /// </summary>
        public RS232Settings RS232Settings;
        /// <summary>
        /// мультикаст 
        /// </summary>
        public Boolean MultiCast;
        /// <summary>
        /// адрес мультикаста
        /// </summary>
        public String MultiCastIP = DEFAULT_MULTICAST_IP;
        /// <summary>
        /// There is no attribute, so the element is named "PrivateLog", and the value is false when
        /// it is absent.
        /// </summary>
        public bool PrivateLog;
        /// <summary>
        /// имя протокола DEFAULT_PROTOCOL_NAME или "HTTP"
        /// </summary>
        public String ProtocolName = DEFAULT_PROTOCOL_NAME;
        /// <summary>
        /// Sections missing from the file leave their field null, so each consumer has to check
        /// before use.
        /// </summary>
        [XmlElement("HttpStreaming")]
        /// <summary>
        /// настройки HTTP порта
        /// </summary>
        public HttpStreamingSettings HttpStreamingSettings;
        [XmlElement("MSMQ_settings")]
        /// <summary>
        /// настройки MSMQ очередей
        /// </summary>
        public MSMQSettings MSMQSettings;
        [XmlElement("JMS_settings")]
        /// <summary>
        /// настройки JMS очередей
        /// </summary>
        public JMSSettings JMSSettings;
        [XmlElement("TcpClients_Settings")]
        /// <summary>
        /// настройки клиентов, подлючающихся по TCP
        /// </summary>
        public TcpClientsSettings TcpClientsSettings;
        /// <summary>
        /// максимальный размер log файла
        /// </summary>
        public Int32 LogFileMaxSize = DEFAULT_LOG_SIZE;
        /// <summary>
        /// The array is read from &lt;forwards&gt;&lt;forward .../&gt;&lt;/forwards&gt;. Without
        /// that element it stays null, not an empty array.
        /// </summary>
        [XmlArrayItem(ElementName = "forward")]
        [XmlArray(ElementName = "forwards")]
        /// <summary>
        /// форвардинг на сервера
        /// </summary>
        public Forward[] Forwards;
        /// <summary>
        /// пинговать (посылать сообщение no_data через 0, 20, 40 или 60
        /// </summary>
        public Int32 PingTime;
        /// <summary>
        /// This is bound to the element named "PluginSettings".
        /// </summary>
        public PluginSettings PluginSettings;
        /// <summary>
        /// логировать входящие даннные DEFAULT_LOG_INPUT?
        /// </summary>
        public Boolean LogInput = DEFAULT_LOG_INPUT;
    }




    /// <summary>
    /// настройки плагинов имя:значение, объекты загрузятся динамически
    /// </summary>
    /// <remarks>
    /// пример
    /// <PluginSettings>
    ///    <IIKOSettings>
    ///    <emarksApiAddress>http://127.0.0.1:2405</emarksApiAddress>
    ///    </IIKOSettings>
    ///    <OFDSettings>
    ///    <emarksApiAddress>imailto://127.0.0.1:2405</emarksApiAddress>
    ///    </OFDSettings>
    ///</PluginSettings>
    /// </remarks>
    public class PluginSettings
    {
        /// <summary>
        /// The element is captured whole as a raw XmlElement. Its children are not bound here; the
        /// plugin has to read them.
        /// </summary>
        [XmlAnyElement("IIKOSettings")]
        /// <summary>
        /// настройки для плагина iiko
        /// </summary>
        public XmlElement IIKOSettings;
        [XmlAnyElement("SecurOSSettings")]
        /// <summary>
        /// настройки для плагина интеграции с securos
        /// </summary>
        public XmlElement SecurOSSettings;
        [XmlAnyElement("OFDSettings")]
        /// <summary>
        /// настройки для плагина OFD
        /// </summary>
        public XmlElement OFDSettings;
        /// <summary>
        /// The XML element name is "SelvaVelSettings", regardless of the field name.
        /// </summary>
        [XmlAnyElement("SelvaVelSettings")]
        /// <summary>
        /// настройки для плагина GALLEDEX
        /// </summary>
        public XmlElement GALLEDEXSettings;
        /// <summary>
        /// настройки для плагина LogisticsSystem
        /// </summary>
        [XmlAnyElement("LogisticsSystemSettings")]
        public XmlElement LogisticsSystemSettings;
    }


    /// <summary>
    /// настройки com порта
    /// </summary>
    public class RS232Settings
    {
        /// <summary>
        /// имя ком порта
        /// </summary>
        [XmlAttribute]
        public String // имя com порта
            PortName;
        /// <summary>
        /// скорость порта
        /// </summary>
        [XmlAttribute]
        public Int32 BaudRate;
        /// <summary>
        /// This is an integer, so the attribute must be numeric, such as 1, not "true".
        /// </summary>
        [XmlAttribute]
        /// <summary>
        /// включить RTS
        /// </summary>
        public Int32 RtsEnable;
        [XmlAttribute]
        /// <summary>
        /// включить DTR
        /// </summary>
        public Int32 DtrEnable;
    }
    /// <summary>
    /// очередь MSMQ
    /// </summary>
    public class MSMQQueue
    {
        /// <summary>
        /// имя очереди
        /// </summary>
        [XmlAttribute]
        public String //имя очереди
            Path;
        /// <summary>
        /// Идентификатор ТС для сообщений из этой очереди
        /// </summary>
        [XmlAttribute]
        public String
            Terminal;

    }
    /// <summary>
    /// фикс MSMQ
    /// </summary>
    public class MSMQSettings
    {
        /// <summary>
        /// Queue elements sit directly inside MSMQ_settings with no wrapper element.
        /// </summary>
        [XmlElement(ElementName = "Queue")]
        public MSMQQueue[] Queues;
        /// <summary>
        /// таймаут до попытки переподключения к очереди
        /// </summary>
        [XmlAttribute]
        public Int32 ReconnectTimeout;
        /// <summary>
        /// не использовать временные фильтры
        /// </summary>
        [XmlAttribute]
        public Boolean NoTimeFilter;
        /// <summary>
        /// удалять сообщения после отправки
        /// </summary>
        [XmlAttribute]
        public Boolean DeleteMessages;
    }
    /// <summary>
    /// настройки клиентов, подлючающихся по TCP к VideoServer
    /// </summary>
    public class TcpClientAddress
    {
        /// <summary>
        /// IP
        /// </summary>
        [XmlAttribute]
        public String IpAddress;
        /// <summary>
        /// Port
        /// </summary>
        [XmlAttribute]
        public Int32 Port;
        /// <summary>
        /// Сообщение для отправки при подлючении
        /// </summary>
        [XmlAttribute]
        public String Message;
        /// <summary>
        /// интервал повторных попыток подключения, секунд
        /// </summary>
        [XmlAttribute]
        public Int32 Interval;
        /// <summary>
        /// Идентификатор ТС для сообщений из этого подключения
        /// </summary>
        [XmlAttribute]
        public String IdTerminal;
    }

    public class TcpClientsSettings
    {

        /// <summary>
        /// Address elements sit directly inside TcpClients_Settings with no wrapper element.
        /// </summary>
        [XmlElement(ElementName = "Address")]
        public TcpClientAddress[] Addresses;
    }


    public class JMSSettings
    {
        /// <summary>
        /// Attribute names match member names case-sensitively: Url, Login, Password.
        /// </summary>
        [XmlAttribute]
        public string Url;
        [XmlAttribute]
        public string Login;
        [XmlAttribute]
        public string Password;

    }

    public class HttpStreamingSettings
    {
        /// <summary>
        /// An xs:boolean accepts only "true", "false", "1" or "0", so "True" fails to load. Use is
        /// false when the attribute is absent.
        /// </summary>
        [XmlAttribute(AttributeName = "use")]
        public bool Use;
        [XmlAttribute(AttributeName = "ip")]
        public string Ip;
        /// <summary>
        /// This is a string, because it is joined directly into the listener URL.
        /// </summary>
        [XmlAttribute(AttributeName = "port")]
        public string Port;
    }
    /// <summary>
    /// информация о сервере на который мы посылаем данные
    /// </summary>
    public class Forward
    {
        /// <summary>
        /// адрес форварда
        /// </summary>
        [XmlAttribute(AttributeName = "ip")]
        public String Ip;
        /// <summary>
        /// порт форварда
        /// </summary>
        [XmlAttribute(AttributeName = "port")]
        public Int32 Port;
        /// <summary>
        /// уникальный идентификатор
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public String Id;
    }
}
