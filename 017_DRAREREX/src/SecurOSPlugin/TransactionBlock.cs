/*
 * Builds an XML document with a TransactionBlock root whose first children are FunctionNumber,
 * FunctionName and TransactionTimestamp, in that order. AddValue appends further name/value
 * children after them.
 */
using System;
using System.Xml;

namespace SecurOSPlugin
{
    class TransactionBlock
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
            // Local time with milliseconds, in invariant culture and with colons, unlike the
            // file-name format PLogger uses.
            AddValue(TIMESTAMP, DateTime.Now.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture));
        }

        public void AddValue(string name, string value)
        {
            // CreateElement throws XmlException when name is not a valid XML name.
            XmlElement xmlElement = Xml.CreateElement(name);
            xmlElement.InnerText = value;
            Xml.DocumentElement.AppendChild(xmlElement);
        }
    }
}
