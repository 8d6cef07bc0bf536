/*
 * Builds one XML document per receipt. Its TransactionBlock root starts with the function number,
 * the function name and a local timestamp, and then holds one child element per AddValue call, in
 * call order.
 */
using System;
using System.Xml;

namespace GAAPPlugin
{
    class TransactionBlock
    {
        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string FUNCTION_NAME = "FunctionName";
        private const string TIMESTAMP = "TransactionTimestamp";
        /// <summary>
        /// The T is copied literally, giving a local date and time down to milliseconds.
        /// </summary>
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

        public void AddValue(string name, string value)
        {
            // Repeating a name adds another element, and InnerText escapes XML special characters
            // in the value.
            XmlElement xe = Xml.CreateElement(name);
            xe.InnerText = value;
            Xml.DocumentElement.AppendChild(xe);
        }
    }
}
