using System;
using System.Xml;

namespace TruckScale1Plugin
{
    /// <summary>
    /// Класс описывает элементы XML файла, который будет передан на сервер в фонд
    /// </summary>
    class TransactionBlock
    {
        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string FUNCTION_NAME = "FunctionName";
        private const string TIMESTAMP = "TransactionTimestamp";
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";

        /// <summary>
        /// Свойство возвращает готовый файл XML
        /// </summary>
        public XmlDocument Xml { get; private set; }

        public TransactionBlock(int functionNumber, string functionName)
        {
            // Создаем и добавляем в файл корневой элемент
            this.Xml = new XmlDocument();            
            // The root element must exist before AddValue, which appends under DocumentElement.
            this.Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));

            // Добавляем в файл XML информацию по транзакции
            AddValue(FUNCTION_NUMBER, functionNumber.ToString());
            AddValue(FUNCTION_NAME, functionName);
            // Local time with millisecond precision and no zone offset, e.g.
            // 2024-03-05T14:07:09.123.
            AddValue(TIMESTAMP, DateTime.Now.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture));
        }                

        /// <summary>
        /// Добавляет в XML документ новый элемент
        /// </summary>
        public void AddValue(string name, string value)
        {
            // name must be a valid XML element name, otherwise CreateElement throws.
            var node = Xml.CreateElement(name);
            // InnerText escapes markup characters, so value is stored as text.
            node.InnerText = value;
            Xml.DocumentElement.AppendChild(node);
        }                
    }
}
