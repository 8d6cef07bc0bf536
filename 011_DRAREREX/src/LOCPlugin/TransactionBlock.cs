/*
 * Builds a small XML document for one transaction. The root element is TransactionBlock, with
 * FunctionNumber, FunctionName and TransactionTimestamp children, and AddValue appends further
 * child elements in call order. InnerText escapes markup characters in values.
 */
using System.Xml;

namespace LOCPlugin
{
    class TransactionBlock
    {
        public XmlDocument Xml { get; private set; }

        public TransactionBlock(int functionNumber, string functionName)
        {
            Xml = new XmlDocument();
            Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));
            AddValue(FUNCTION_NUMBER, functionNumber.ToString());
            AddValue(FUNCTION_NAME, functionName);
            // The timestamp is local time with milliseconds and no time-zone part.
            AddValue(TIMESTAMP, System.DateTime.Now.ToString(TIME_FORMAT));
        }

        public void AddValue(string name, string value)
        {
            XmlElement xe = Xml.CreateElement(name);
            xe.InnerText = value;
            Xml.DocumentElement.AppendChild(xe);
        }

        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string FUNCTION_NAME = "FunctionName";
        private const string TIMESTAMP = "TransactionTimestamp";
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
    }
}
