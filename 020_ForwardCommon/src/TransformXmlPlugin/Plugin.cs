/*
 * Takes raw bytes, cuts out XML blocks delimited by a configured element, transforms each block
 * with a configured XSLT, and raises OnDataReady with the result for a terminal id. The
 * constructor reads the settings file, builds the splitter from UTF-8 start and end tags, and
 * loads the stylesheet; any failure there goes to onError and is rethrown. ProcessData feeds the
 * splitter, whose event runs onDataReady synchronously once for each complete block. OnResponse
 * accepts and ignores subscriptions.
 */
using System;
using System.IO;
using System.Text;
using ForwardContracts;
using System.Xml.Xsl;
using DRAREREX.Misc;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.XPath;
using ForwardCommon.StreamProcessor;

namespace TransformXmlPlugin
{
    public class Plugin : IPosPlugin2
    {
        private const string XML_PLUGIN_SETTINGS = "TransformXmlPluginSettigns.xml";
        private const string XPATH_TERMINAL_NODE = "TerminalId";
        private readonly string XROOT_NODE = "TransactionBlock";    
        private const string ALL_POS_ID = "*";
        /// <summary>
        /// UTF-8 is used both to encode the tags and to decode the blocks, so the tags match only
        /// in a UTF-8 stream.
        /// </summary>
        private static readonly Encoding ENCODING = Encoding.UTF8;
        private XslCompiledTransform _transform = new XslCompiledTransform();
        /// <summary>
        /// These are static, so all Plugin instances share them, and each constructor overwrites
        /// them with what it reads from the settings file.
        /// </summary>
        private static string m_xslt = string.Empty;
        private static string m_BlockNode = string.Empty;

        public class Settings
        {
            public string BlockNode { get; set; }
            public string XsltFile { get; set; }
        }

        private void loadSettings()
        {
            var xmlSerializer = new XmlSerializer(typeof(Settings));
            try
            {
                using (TextReader reader = new StreamReader(Path.Combine(PluginPathHelper.PathHelper.folderSettings(), XML_PLUGIN_SETTINGS)))
                {
                    var settings = (Settings)xmlSerializer.Deserialize(reader);
                    m_BlockNode = settings.BlockNode;
                    m_xslt = settings.XsltFile;

                }
            }
            catch (Exception ex)
            {
                // Inside the constructor no handler can be attached yet, so this raises nothing,
                // and the rethrow is what reaches the caller.
                this.onError(new Exception("Cannot serialize xml  TransformXmlPluginSettigns.xml." + ex.Message));
                throw;
            }
        }
        private IByteStreamSplitter _splitter;
        
        #region IPosPlugin2 Members

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<PosErrorEventArgs> OnPosError;
        public event EventHandler<ResponseEventArgs> OnResponse
        {
            add { }
            remove { }
        }

        #endregion

        public Plugin()
        {
            loadSettings();
            try
            {
                // The tags are matched byte for byte: a BlockNode of Tx gives <Tx> and </Tx>, so a
                // start tag written with attributes or extra spaces is never found.
                string blockStart = string.Format("<{0}>", m_BlockNode);
                string blockEnd = string.Format("</{0}>", m_BlockNode);
                _splitter = new BlockSplitter(ENCODING.GetBytes(blockStart), ENCODING.GetBytes(blockEnd));
                _splitter.OnDataReady += onDataReady;

                var xsltPath = Path.Combine(PluginPathHelper.PathHelper.folderTransformations(), m_xslt);
                
				// Load fails here if the file named in the settings is missing or is not a valid
				// stylesheet, which ends construction through the catch below.
				_transform.Load(xsltPath);
            }
            catch (Exception ex)
            {
                this.onError(new Exception("Cannot load TransformXmlPluginSettigns.xml." + ex.Message));
                throw;
            }
        }

        #region IBasePosPlugin Members

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            try
            {
                _splitter.AddBytes(data);
            }
            catch(Exception ex)
            {
                // Errors go to OnPosError instead of reaching the caller of ProcessData; blocks
                // already finished in the chunk keep their results.
                this.onError(ex);
            }
        }

        #endregion

        public string GetPluginType()
        {
            return "TransformXmlPlugin";
        }

        public string GetFullDescription()
        {
            return "Transofrm incoming xml data to POS xml format";
        }

        /// <summary>
        /// Runs synchronously inside AddBytes for every completed block; a block that fails is
        /// reported on its own.
        /// </summary>
        private void onDataReady(object sender, DataReadyArgs e)
        {
            try
            {
                using (var xml = new MemoryStream(e.Data))
                {
                    using (var sr = new StreamReader(xml, ENCODING))
                    {
                        XPathDocument xData = new XPathDocument(sr);
                        XmlDocument result = new XmlDocument();                    
                        // The writer appends the transform output to the empty document, and it
                        // must be closed before the document is read.
                        using (XmlWriter wr = result.CreateNavigator().AppendChild())
                        {
                            _transform.Transform(xData, wr);
                        }                    
                        // The output must have TransactionBlock as its root element; otherwise
                        // root is null, and the next line's exception is reported through the
                        // catch below.
                        XmlNode root = result.SelectSingleNode(XROOT_NODE);
                        XmlNode terminalId = root.SelectSingleNode(XPATH_TERMINAL_NODE);
                        // A missing or empty TerminalId falls back to ALL_POS_ID.
                        string terminalIdText = terminalId == null ? string.Empty : terminalId.InnerText;
                        if (string.IsNullOrEmpty(terminalIdText))
                        {
                            terminalIdText = ALL_POS_ID;
                        }
                        OnDataReady(this, new DataReadyEventArgs(terminalIdText, result, null));
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported, and the blocks after it in the same chunk still go on.
                this.onError(ex);
            }
        }

        private void onError(Exception ex)
        {
            // CSU.Call raises nothing when no handler is attached, and runs the handlers
            // synchronously on the current thread.
            CSU.Call(this, this.OnPosError, new PosErrorEventArgs(ex));
        }
    }
}
