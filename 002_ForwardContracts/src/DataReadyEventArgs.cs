/*
 * Carries one payload tied to a non-empty key as event arguments, in one of three forms: an XML
 * document with an optional second one, a string, or a byte array. Each constructor sets only its
 * own field, so the other payload properties stay null.
 */
using System;
using System.Xml;

namespace ForwardContracts
{
    /// <summary>
    /// Событие появления данных от POS-терминала.
    /// </summary>
    public class DataReadyEventArgs : EventArgs
    {
        private string _key;
        private XmlDocument _xml;
        private string _text;
        private byte[] _buffer;

        public DataReadyEventArgs(string key, XmlDocument xml, XmlDocument codedXml = null)
        {
            // An empty key is also rejected, and the exception names no parameter.
            if (String.IsNullOrEmpty(key) || xml == null)
                throw new ArgumentNullException();
            _key = key;
            _xml = xml;
            // codedXml may be null and is stored without any check.
            CodedXml = codedXml;
        }

        public DataReadyEventArgs(string key, string text)
        {
            // Unlike the XML and buffer constructors, this one also rejects empty text.
            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(text))
                throw new ArgumentNullException();
            _key = key;
            _text = text;
        }

        public DataReadyEventArgs(string key, byte[] buffer)
        {
            // An empty array passes this check, because only null is refused.
            if (String.IsNullOrEmpty(key) || buffer == null)
                throw new ArgumentNullException();
            _key = key;
            _buffer = buffer;
        }

        /// <summary>
        /// Id транзакции
        /// </summary>
        public string Key 
        {
            get { return _key; }
        }

        /// <summary>
        /// Данные
        /// </summary>
        public XmlDocument XML 
        {
            get { return _xml; }
        }

        /// <summary>
        /// Зашифрованные данные для вывода в лог
        /// </summary>
        public XmlDocument CodedXml { get; private set; }

        /// <summary>
        /// Данные строкой
        /// </summary>
        public string Text
        {
            get { return _text; }
        }

        /// <summary>
        /// Данные
        /// </summary>
        public byte[] Buffer
        {
            get { return _buffer; }
        }
    }
}
