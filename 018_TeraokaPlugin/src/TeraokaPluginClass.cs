/*
 * Collects ASCII bytes from a device in a text buffer and pulls out one item record per call with
 * a regular expression. Each match becomes an XML document with a TransactionBlock root,
 * FunctionNumber 1 and one element per named regex group, raised through OnDataReady with the
 * sender's address. The buffer persists across ProcessData calls, so a record may arrive split
 * over several chunks. Exceptions during parsing are reported through OnPosError.
 */
using ForwardContracts;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
namespace TeraokaPlugin
{
    class TeraokaXmlConst
    {
        public const string FUNCTIONNUMBER = "FunctionNumber";
        public const string TRANSACTIONBLOCK = "TransactionBlock";
        public const string ENDOFSTRING = "\r\n";
    }

    public class TeraokaPluginClass : IPosPlugin2
    {
        #region Data

        /// <summary>
        /// Buffer length above which one leading character is dropped per call.
        /// </summary>
        private const Int32 MAX_PACKET = 255 ;
        /// <summary>
        /// Needs a non-digit before a code of six or more digits, so a code at the very start of
        /// the buffer is not matched; count, total and price each capture two digit runs with their
        /// comma kept.
        /// </summary>
        private static readonly Regex _rgx= new Regex(@"[^0-9](?<item_code>\d{6,}),(?<item_name>.*),(?<item_count>\d*,\d*),(?<item_total>\d*,\d*),(?<item_price>\d*,\d*),.*,.*");
        /// <summary>
        /// Holds "0" for the whole match plus the five item_ names, which become XML element names.
        /// </summary>
        private static string[] _names = _rgx.GetGroupNames();
        /// <summary>
        /// Carries unparsed text between calls.
        /// </summary>
        private StringBuilder _parserData = new StringBuilder();
        #endregion
        public TeraokaPluginClass()
        {
        }

        public string GetPluginType()
        {
            return "TeraokaPlugin";
        }

        public string GetFullDescription()
        {
            return "TeraokaPlugin";
        }

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // Without a subscriber or sender info the chunk is neither buffered nor parsed.
            if (OnDataReady != null && info != null)
            {
                try
                {
                    string dataStr = Encoding.ASCII.GetString(data);
                    _parserData.Append(dataStr);
                    //производим парсинг данных
                    string parseString = _parserData.ToString();
                    // Matching waits until a full CRLF-terminated line is buffered. The regex then
                    // runs over the complete lines only, which are cleared through the end of the line that matched.
                    int posStop = parseString.LastIndexOf(TeraokaXmlConst.ENDOFSTRING);
                    if (posStop != -1)
                    {
                        // The search length ends at the last CRLF, so at least one CRLF always
                        // follows the match and the buffer trim below always finds an end of line.
                        Match product = _rgx.Match(parseString, 0, posStop);
                        if (product.Success)
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            XmlNode rootNode = xmlDoc.AppendChild(xmlDoc.CreateElement(TeraokaXmlConst.TRANSACTIONBLOCK));
                            XmlNode functionNumber = rootNode.AppendChild(xmlDoc.CreateElement(TeraokaXmlConst.FUNCTIONNUMBER));
                            functionNumber.InnerText = "1";//FuctionNumber = 1 (Передача товара)
                                                           //устанавливаем теги XML
                            foreach (var tag in _names)
                            {
                                // Skips group "0", the whole match.
                                if (tag != "0")
                                {
                                    XmlNode tagNode = rootNode.AppendChild(xmlDoc.CreateElement(tag));
                                    tagNode.InnerText = product.Groups[tag].Value;
                                }
                            }
                            //отдаем данные на обработку
                            OnDataReady(this, new DataReadyEventArgs(info.Address.ToString(), xmlDoc, null));
                            //очищаем буфер
                            _parserData.Remove(0, parseString.IndexOf(TeraokaXmlConst.ENDOFSTRING, product.Index) + TeraokaXmlConst.ENDOFSTRING.Length);
                        }
                    }
                    // Only one character goes per call, so text that never matches shrinks by one
                    // per chunk.
                    if (_parserData.Length > MAX_PACKET)
                    {
                        _parserData.Remove(0, 1);
                    }
                }
                catch (Exception ex)
                {
                    OnPosError(this, new PosErrorEventArgs(ex));
                }
            }
        }

        /// <summary>
        /// Checked before any parsing.
        /// </summary>
        public event EventHandler<DataReadyEventArgs> OnDataReady;

        public event EventHandler<ResponseEventArgs> OnResponse;

        public event EventHandler<PosErrorEventArgs> OnPosError;
    }
}
