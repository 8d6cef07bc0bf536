/*
 * Builds the XML document sent for each message. Its root is TransactionBlock, with
 * FunctionNumber, FunctionName, TransactionTimestamp and Terminal children in that order. AddValue
 * appends further named text elements after them.
 */
using System;
using System.Xml;

namespace LanleNix
{
	internal class TransactionBlock
	{
		private const string TRANSACTION_BLOCK = "TransactionBlock";
		private const string FUNCTION_NUMBER = "FunctionNumber";
		private const string FUNCTION_NAME = "FunctionName";
		private const string TIMESTAMP = "TransactionTimestamp";
		private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
		private const string TERMINAL = "Terminal";

		public XmlDocument Xml { get; private set; }
		
		public TransactionBlock(int functionNumber, string functionName, string terminal, DateTime dateTime)
		{
			Xml = new XmlDocument();
			Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));
			AddValue(FUNCTION_NUMBER, functionNumber.ToString());
			AddValue(FUNCTION_NAME, functionName);
			// Example: 2024-01-05T14:03:07.250, in the invariant culture whatever the process's.
			AddValue(TIMESTAMP, dateTime.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture));
			AddValue(TERMINAL, terminal);
		}

		public void AddValue(string name, string value)
		{
			// name must be a valid XML element name, or CreateElement throws.
			XmlElement element = Xml.CreateElement(name);
			// InnerText stores the value as text, so markup characters in it are escaped rather
			// than parsed.
			element.InnerText = value;
			Xml.DocumentElement.AppendChild(element);
		}
	}
}
