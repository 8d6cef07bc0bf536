/*
 * Turns a buffer of fixed-width POS records into XML transaction blocks, one event per record.
 * ProcessData decodes the bytes as UTF-8 and splits them on NUL characters. It then slices each
 * record at fixed column offsets and maps the function and variant codes through the lookup
 * tables. Quantities and money values get a decimal comma. A TransactionBlock collects the fields
 * as XML elements in the order they are added. A failed code lookup raises OnPosError and skips
 * the record, while a finished record is published through OnDataReady.
 */
using System;
using ForwardContracts;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using DRAREREX.Misc;
using System.Xml;

namespace AriusPlugin
{
	public class AriusPluginClass : IPosPlugin2
	{
		/// <summary>
		/// Keyed by the six-character function code at columns 6 to 11. A code missing here throws
		/// KeyNotFoundException, which ProcessData turns into an error event for that record.
		/// </summary>
		private readonly Dictionary<string, string> FUNC_NAME = new Dictionary<string, string>() {
			{ "001001", "Cashier opening" },
			{ "001002", "Cashier closing" },
			{ "001004", "Cashier fund" },
			{"001005","Cashier sangria/withdrawal" },
			{ "001006", "Cashier type" },
			{ "001007", "Operation type" },
			{ "001008", "POS event" },
			
			{ "002001", "Coupon opening" },
			{ "002002", "Coupon closing" },
			{"002003","Coupon cancellation" },
			{ "002004", "Sale cancellation" },
			{ "002005", "Customer identification" },
			{ "002006", "Coupon discount" },
			{ "002007", "Salesman identification" },
			{ "002008", "Authorizer identification" },			
			
			{ "003003", "Item cancellation" },
			{ "003004", "Item inclusion" },
			{ "003005", "Item consultation" },
			{ "003006", "Item discount" },
			{ "003007", "Item department" },
			
			{ "004001", "Payment" },
			{ "004002", "Change" },
			
			{ "005001","Drawer opening" }
		};
		/// <summary>
		/// Keyed by the 13-character variant field at columns 12 to 24, and consulted only when the
		/// function code is 001006.
		/// </summary>
		private readonly Dictionary<string, string> VARIANTS_CASHIER_TYPE_CODE = new Dictionary<string, string>() {
			{ "0000000000001", "NORMAL" },
			{ "0000000000002", "FAST" },
			{ "0000000000003", "PREFERENTIAL" },
			{ "0000000000004", "RECEIPTS" },
			{ "0000000000005", "DRUGSTORE" },
			{ "0000000000006", "CONSULT" },
			{ "0000000000099", "PERSONALIZED" },
		};
		private readonly Dictionary<string, string> VARIANTS_OPERATION_TYPE_CODE = new Dictionary<string, string>() {
			{ "0000000000001", "SALE" },
			{ "0000000000002", "RECEIPT" },
			{ "0000000000003", "OUT / CHARGEBACK/ SANGRIA,WITHDRAWAL" },
			{ "0000000000004", "ENTRANCE / CHANGE FUND" },
			{ "0000000000005", "INVOICE PAYMENT" },
			{ "0000000000006", "RECHARGE / CREDIT" },
			{ "0000000000007", "BILL PAYMENT" },
			{ "0000000000008", "BENEFIT PAYMENT" },
			{ "0000000000009", "GIFT VOUCHER SALE" },
			{ "0000000000010", "TRANSPORTATION TICKET" },
			{ "0000000000099", "PERSONALIZED" }
		};
		private readonly Dictionary<string, string> VARIANTS_POS_EVENT_CODE = new Dictionary<string, string>() {
			{ "0000000000001", "READ X" },
			{ "0000000000002", "REDUCTION Z" },
			{ "0000000000003", "POWERED ON" },
			{ "0000000000004", "POWERED OFF" },
			{ "0000000000005", "RESTART" },
			{ "0000000000006", "PAPER REPLACEMENT" },
			{ "0000000000099", "PERSONALIZED" }
		};
		private readonly Dictionary<string, string> VARIANTS_PAYMENT_CODE = new Dictionary<string, string>() {
			{ "0000000000001", "MONEY" },
			{ "0000000000002", "OWN CARD" },
			{ "0000000000003", "3RD CARD" },
			{ "0000000000004", "CHECK" },
			{ "0000000000005", "PRE CHECK" },
			{ "0000000000006", "TICKET" },
			{ "0000000000099", "PERSONALIZED" }
		};
		
		private const int COUNT_CHAR = 140;
		/// <summary>
		/// Reset at the start of each record's total parsing, so it only carries the sign of the
		/// record currently being processed.
		/// </summary>
		private bool negativeTotal;
		
		/// <summary>
		/// Count of digits placed after the inserted decimal comma in quantities.
		/// </summary>
		private const int PRECISION_QUANTITY = 3;
		private const int PRECISION_UNITARY_TOTAL_VALUE = 2;
		
		public event EventHandler<DataReadyEventArgs> OnDataReady;
		public event EventHandler<ResponseEventArgs> OnResponse;
		public event EventHandler<PosErrorEventArgs> OnPosError;
	
		/// <summary>
		/// A null buffer produces no events. Each non-empty record must hold at least 80
		/// characters, because the last field ends at column 79; a shorter record makes Substring
		/// throw.
		/// </summary>
		public void ProcessData(byte[] data, PluginAdditionalInfo info)
		{
			if (data != null)
			{
				string dataString = Encoding.UTF8.GetString(data);
            	// Consecutive or trailing NUL characters yield empty segments, which the check
            	// below skips.
            	List<string> splitLinesString = dataString.Split(new char[] {'\0'}).ToList();
				foreach (string line in splitLinesString)
				{
					if(!string.IsNullOrEmpty(line))
					{
						// Column layout: 0-5 cashier, 6-11 function, 12-24 variant, 25-49
						// description, 50-57 quantity, 58-59 unit, 60-69 unit value, 70-79 total.
						string cashierNumber = line.Substring(0, 6);
	        	        string funcCode = line.Substring(6, 6);
	        	        string funcName = string.Empty;
	        	        try{
	        	            funcName = FUNC_NAME[funcCode];
		        	    }
		        	    catch(Exception)
		        	    {
		        	        onError(new Exception("Undefined function code - " + funcCode));
		        	        continue;
		        	    }
	        	        // The stored function number loses its leading zeros, so "001006" is
	        	        // written as "1006".
	        	        TransactionBlock transactionBlock = new TransactionBlock(funcCode.TrimStart(new char[]{'0'}), funcName);
	        	        transactionBlock.AddValue("CashierNumber", cashierNumber);
	        	        string variantFuncCode = line.Substring(12, 13);
	        	        string variantFuncName = string.Empty;
	        	        try{
	        	            // Only four function codes have variant tables. Any other code keeps
	        	            // the raw 13-character field as its Code value, and a failed lookup is
	        	            // caught below.
	        	            switch(funcCode)
		        	        {
		        	        	case "001006":
		        	        		variantFuncName = VARIANTS_CASHIER_TYPE_CODE[variantFuncCode];
		        	        		break;
								case "001007":
		        	        		variantFuncName = VARIANTS_OPERATION_TYPE_CODE[variantFuncCode];
		        	        		break;
								case "001008":
		        	        		variantFuncName = VARIANTS_POS_EVENT_CODE[variantFuncCode];
		        	        		break;
								case "004001":
		        	        		variantFuncName = VARIANTS_PAYMENT_CODE[variantFuncCode];
		        	        		break;
								default:
									variantFuncName = variantFuncCode;
									break;
		        	        }
	        	        }
		        	    catch(Exception)
		        	    {
		        	        onError(new Exception("Undefined operation code - " + variantFuncCode));
		        	        continue;
		        	    }
	        	        transactionBlock.AddValue("Code", variantFuncName);
	        	        string description = line.Substring(25, 25);
	        	        description = description.Trim();
		        	    if (string.IsNullOrWhiteSpace(description))
						{
							description = "";
						}
	        	        transactionBlock.AddValue("Description", description);
	        	        string quantity = line.Substring(50, 8);
	        	        // Only leading zeros go, so 00012000 becomes 12000 and shows as 12,000.
	        	        quantity = quantity.TrimStart(new char[]{'0'});
	        	        if (!string.IsNullOrEmpty(quantity))
						{
							// Padded to one digit before the decimal comma, so 1500 becomes 1,500
							// and 500 becomes 0,500.
							quantity = quantity.PadLeft(PRECISION_QUANTITY + 1, '0');
							if (quantity.Length > PRECISION_QUANTITY)
	        	            {
	        	                quantity = quantity.Insert(quantity.Length - PRECISION_QUANTITY, ",");
	        	            }
						}
						else
						{
							// An all-zero quantity trims to an empty string and is written as
							// plain "0" with no decimal part.
							quantity = "0";
						}
	        	        transactionBlock.AddValue("Quantity", quantity);
	        	        string unit = line.Substring(58, 2);
	        	        transactionBlock.AddValue("Unit", unit);
	        	        string unitaryValue = line.Substring(60, 10);
	        	        // Same scheme as the quantity, but with two decimals: "0000001234" trims
	        	        // to "1234" and becomes "12,34", while "0000000005" pads to "005" and
	        	        // becomes "0,05".
	        	        unitaryValue = unitaryValue.TrimStart(new char[]{'0'});
	        	        if (!string.IsNullOrEmpty(unitaryValue))
						{
							unitaryValue = unitaryValue.PadLeft(PRECISION_UNITARY_TOTAL_VALUE + 1, '0');
							if (unitaryValue.Length > PRECISION_UNITARY_TOTAL_VALUE)
	        	            {
	        	                unitaryValue = unitaryValue.Insert(unitaryValue.Length - PRECISION_UNITARY_TOTAL_VALUE, ",");
	        	            }
						}
						else
						{
							unitaryValue = "0";
						}        	        
	        	        transactionBlock.AddValue("UnitaryValue", unitaryValue);
	        	        string totalValue = line.Substring(70, 10);
	        	        negativeTotal = false;
	        	        // The total may carry a leading minus inside its ten characters. The sign
	        	        // is stripped before trimming and put back after formatting, so
	        	        // "-000001500" becomes "1500", then "15,00", then "-15,00".
	        	        if (totalValue[0] == '-')
	        	        {
	        	        	totalValue = totalValue.Remove(0, 1);
	        	        	negativeTotal = true;
	        	        }
	        	        totalValue = totalValue.TrimStart(new char[]{'0'});
	        	        // Unlike quantity and unit value, an all-zero total adds no TotalValue
	        	        // element at all.
	        	        if (!string.IsNullOrEmpty(totalValue))
	        	        {
	        	        	totalValue = totalValue.PadLeft(PRECISION_UNITARY_TOTAL_VALUE + 1, '0');
	        	        	if (totalValue.Length > PRECISION_UNITARY_TOTAL_VALUE)
		        	        {
		        	            totalValue = totalValue.Insert(totalValue.Length - PRECISION_UNITARY_TOTAL_VALUE, ",");
		        	        }
		        	        if (negativeTotal)
		        	        {
		        	        	totalValue = totalValue.Insert(0, "-");
		        	        }
		        	        transactionBlock.AddValue("TotalValue", totalValue);
	        	        }
	        	        // Raised once per record, synchronously, with "*" as the first argument
	        	        // and the finished document. CSU.Call does nothing when no handler is
	        	        // attached.
	        	        CSU.Call(this, OnDataReady, new DataReadyEventArgs("*", transactionBlock.Xml, null));
					}
				}
			}
		}
		
		public string GetPluginType()
		{
			return "AriusPlugin";
		}
		
		public string GetFullDescription()
		{
			return "Arius";
		}
		
		/// <summary>
		/// Wraps the exception in PosErrorEventArgs and raises OnPosError; with no subscriber the
		/// error is dropped.
		/// </summary>
		private void onError(Exception ex)
		{
			CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
		}
	}
	
	/// <summary>
	/// Builds an XmlDocument with a TransactionBlock root whose children appear in the order
	/// AddValue is called. The constructor's three elements therefore always come first.
	/// </summary>
	class TransactionBlock
	{
		private const string TRANSACTION_BLOCK = "TransactionBlock";
		private const string FUNCTION_NUMBER = "FunctionNumber";
		private const string FUNCTION_NAME = "FunctionName";
		private const string TIMESTAMP = "TransactionTimestamp";
		/// <summary>
		/// Applied to DateTime.Now, giving local time to the millisecond with a literal T
		/// separator.
		/// </summary>
		private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
		
		public XmlDocument Xml { get; private set;}
		
		public TransactionBlock(string functionNumber, string functionName)
		{
			Xml = new XmlDocument();
			Xml.AppendChild(Xml.CreateElement(TRANSACTION_BLOCK));
			AddValue(FUNCTION_NUMBER, functionNumber);
			AddValue(FUNCTION_NAME, functionName);
			AddValue(TIMESTAMP, DateTime.Now.ToString(TIME_FORMAT));
		}
		
		/// <summary>
		/// Creates a child element of the root with the value as its text, so XML special
		/// characters in the value are escaped. The name must be a valid XML element name, or
		/// CreateElement throws.
		/// </summary>
		public void AddValue(string name, string value)
		{
			var element = Xml.CreateElement(name);
			element.InnerText = value;
			Xml.DocumentElement.AppendChild(element);
		}
	}
}
