/*
 * Builds a small XML document. Its TransactionBlock root holds FunctionNumber, FunctionName and
 * the local creation time with milliseconds, and AddValue appends further name/text child
 * elements.
 */
using System;
using System.Xml;

namespace LbvPlugin
{
    internal class TransactionBlock
    {
        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string FUNCTION_NAME = "FunctionName";
        private const string TIMESTAMP = "TransactionTimestamp";
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";

        public XmlDocument Xml { get; private set; }

        public TransactionBlock(int functionNumber, string functionName)
        {
            Xml = new XmlDocument();
            Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));

            AddValue(FUNCTION_NUMBER, functionNumber.ToString());
            AddValue(FUNCTION_NAME, functionName);
            AddValue(TIMESTAMP, DateTime.Now.ToString(TIME_FORMAT));
        }

        /// <summary>
        /// Relies on the root element created in the constructor. The name must be a valid XML
        /// element name, and InnerText escapes markup characters in the value.
        /// </summary>
        public void AddValue(string name, string value)
        {
            XmlElement element = Xml.CreateElement(name);
            element.InnerText = value;
            Xml.DocumentElement.AppendChild(element);
        }
    }
}
