/*
 * Builds one XML document with a TransactionBlock root whose child elements are added in call
 * order. The first two children are always FunctionNumber and FunctionName, set by the
 * constructor. Values are assigned through InnerText, so markup characters in them are escaped
 * rather than parsed.
 */
using System.Xml;
 
namespace SelvaVel
{
    class TransactionBlock
    {
        public XmlDocument Xml { get; private set; }

        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string FUNCTION_NAME = "FunctionName";

        public TransactionBlock(int functionNumber, string functionName)
        {
            Xml = new XmlDocument();
            Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));

            AddValue(FUNCTION_NUMBER, functionNumber.ToString());
            AddValue(FUNCTION_NAME, functionName);
        }

        public void AddValue(string name, string value)
        {
            var element = Xml.CreateElement(name);
            element.InnerText = value;
            Xml.DocumentElement.AppendChild(element);
        }
    }
}
