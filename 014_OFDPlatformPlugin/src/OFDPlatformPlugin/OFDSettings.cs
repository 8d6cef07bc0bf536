using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using DRAREREX.Serialization;


namespace OFDPlatformPlugin
{
    /// <summary>
    /// Класс настроек
    /// </summary>
    public class OFDSettings
    {
        /// <summary>
        /// Базовый URL сервера
        /// </summary>
        public String BaseUrl;
        /// <summary>
        /// Токен ckkts'a
        /// </summary>
        public String Token;
        /// <summary>
        /// Интервал запросов
        /// </summary>
        public Int32 RequestInterval;
    }
}
