/*
 * Builds an XML document with a TransactionBlock root holding one child element per value. It
 * begins with the function number, the function name and the creation time, and AddValue appends
 * further elements in call order.
 */
using System;
using System.Xml;

namespace TruckScalesPlugin
{
    class TransactionBlock
    {
        const string TRANSACTION_BLOCK = "TransactionBlock";
        const string FUNCTION_NUMBER = "FunctionNumber";
        const string FUNCTION_NAME = "FunctionName";
        const string TIMESTAMP = "TransactionTimestamp";

        const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";

        public XmlDocument Xml { get; private set; }

        public TransactionBlock(int functionNumber, string functionName)
        {
            Xml = new XmlDocument();
            Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));
            AddValue(FUNCTION_NUMBER, functionNumber.ToString());
            AddValue(FUNCTION_NAME, functionName);
            // Local time with milliseconds and no offset; the invariant culture fixes the digits
            // and separators.
            AddValue(TIMESTAMP, DateTime.Now.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture)); 
        }

        public void AddValue(string name, string value)
        {
            XmlElement elem = Xml.CreateElement(name);
            // InnerText escapes markup characters, so the value is stored as plain text.
            elem.InnerText = value;
            Xml.DocumentElement.AppendChild(elem);
        }
    }
}
