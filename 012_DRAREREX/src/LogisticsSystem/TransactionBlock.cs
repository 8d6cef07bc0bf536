/*
 * Builds one XML document with a TransactionBlock root whose first children are FunctionNumber and
 * FunctionName, followed by one element per AddValue call.
 */
using System.Xml;

namespace LogisticsSystem {
	class TransactionBlock {

		private const string TRANSACTION_BLOCK = "TransactionBlock";
		private const string FUNCTION_NUMBER = "FunctionNumber";
		private const string FUNCTION_NAME = "FunctionName";

		public TransactionBlock(int functionNumber, string functionName) {
			Xml = new XmlDocument();
			Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));
			AddValue(FUNCTION_NUMBER, functionNumber.ToString());
			AddValue(FUNCTION_NAME, functionName);
		}

		public void AddValue(string name, string value) {
			// Each name becomes an element name, so it must be a valid XML name or CreateElement
			// throws.
			XmlElement element = Xml.CreateElement(name);
			element.InnerText = value;
			Xml.DocumentElement.AppendChild(element);
		}

		public XmlDocument Xml {
			get;
			private set;
		}
	}
}
