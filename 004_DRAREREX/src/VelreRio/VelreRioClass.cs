/*
 * Turns a byte stream of comma-separated lines into XML transaction blocks, one per configured
 * rule. The constructor loads the rules from a settings file. ProcessData gathers bytes in a
 * builder that is shared across calls, so one line may span several chunks. A line's fields become
 * item0, item1 and so on, and each rule gets its own block, raised through OnDataReady. Exceptions
 * while parsing are reported through OnPosError.
 */
using System;
using ForwardContracts;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using DRAREREX.Misc;
using System.Xml.Serialization;
using PluginPathHelper;
using System.Linq;
using System.Xml.Linq;

namespace VelreRio
{
    public class VelreRioClass : IPosPlugin2
    {
        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";
        private const string TRANSACTION_TIMESTAMP = "TransactionTimestamp";

        private const string FenmeroSettingsFile = "FenmeroSettings.xml";

        private const int BUFF_LENGTH = 5120;

        #region Properties
        /// <summary>
        /// Set by '$' and cleared when a line ends; CR or LF ends a line only while it is set.
        /// Bytes still collect while it is clear, but the next '$' discards them.
        /// </summary>
        private bool _isFenmeroAllow = false;
        private FenmeroSettings fenmeroSettings { get; set; }

        private string folder
        {
            get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        }
        #endregion

        /// <summary>
        /// Reads FenmeroSettings.xml from the Settings folder. A missing or malformed file throws
        /// out of the constructor, because nothing here catches the exception.
        /// </summary>
        public VelreRioClass()
        {
            XmlSerializer xs = new XmlSerializer(typeof(FenmeroSettings));

            using (TextReader reader = new StreamReader(Path.Combine( PluginPathHelper.PathHelper.folderSettings(), FenmeroSettingsFile)))
            {
                fenmeroSettings = (FenmeroSettings)xs.Deserialize(reader);
            }
        }
        public string GetPluginType()
        {
            return @"VelreRio";
        }
        public string GetFullDescription()
        {
            return @"VelreRio";
        }
        
        private readonly StringBuilder _sb = new StringBuilder();
        private int _currentPosition;
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse;
        public event EventHandler<PosErrorEventArgs> OnPosError;

        public void ProcessData( byte[] data, PluginAdditionalInfo info )
        {
            // With no data subscriber the whole chunk is ignored, and the shared builder is not
            // updated either.
            if (OnDataReady == null) return;
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Zero bytes are skipped, so they neither enter a field nor end a line.
                    if (data[i] != 0)
                    {
                        if (_currentPosition > BUFF_LENGTH)
                        {
                            _currentPosition = 0;
                        }
                        // 36 is '$'. It opens a line and is itself not stored, so it appears in no
                        // field. Text gathered before a '$' is dropped.
                        if (data[i] == 36)
                        {
                            _isFenmeroAllow = true;
                            _sb.Clear();
                        }
                        else
                        {
                            // Example: "$A,B\r" gives the items A=item0 and B=item1. The continue
                            // keeps the terminator out of the builder.
                            if (_isFenmeroAllow)
                                if (data[i] == 13 || data[i] == 10)
                                {
                                    var items = _sb.ToString().Split(',');
                                    _isFenmeroAllow = false;
                                    _sb.Clear();
                                    if (items.Length > 0)
                                    {
                                        Dictionary<string, string> itemsByName = new Dictionary<string, string>();
                                        for (int j = 0; j < items.Length; j++)
                                        {
                                            string key = string.Format("item{0}", j);
                                            itemsByName[key] = items[j];
                                        }
                                        var now = DateTime.UtcNow;
                                        foreach (var rule in fenmeroSettings.Rules)
                                        {
                                            var blockElements = new Dictionary<string, string>
                                            {
                                                {FUNCTION_NUMBER, "1"},
                                                {TRANSACTION_TIMESTAMP, now.ToString(@"yyyy-MM-ddTHH:mm:ss.fff")},
                                            };
                                            // Keeps only the item keys that this rule lists. A
                                            // listed name the line lacks, such as item5 on a
                                            // three-field line, is left out of the block.
                                            var ruleItemNames = itemsByName.Keys.Where(o => rule.ItemNames.Contains(o)).ToArray();
                                            foreach (var s in ruleItemNames)
                                            {
                                                blockElements[s] = itemsByName[s];
                                            }
                                        
                                            // Element names come from the keys, so each listed
                                            // item name must be a valid XML name.
                                            var xml = new XElement(TRANSACTION_BLOCK, blockElements.Select(kv => new XElement(kv.Key, kv.Value)));

                                            var xmlDocument = new XmlDocument();
                                            xmlDocument.LoadXml(xml.ToString());
                                            // Raised synchronously once for each rule, in the
                                            // order the rules appear in the settings, all with the
                                            // same timestamp.
                                            OnDataReady(this, new DataReadyEventArgs(rule.TerminalId, xmlDocument, null));
                                        }
                                    }
                                    continue;
                                }
                            _sb.Append(Convert.ToChar(data[i]));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // A failure, including one thrown by an OnDataReady handler, skips the rest of
                // this chunk and any remaining rules. The builder and flag keep their state for
                // the next call.
                CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
            }
        }

        /// <summary>
        /// Maps one terminal id to the item keys it should receive. XmlSerializer fills it from the
        /// settings file.
        /// </summary>
        public class FenmeroRule
        {
            public string TerminalId;
            public string[] ItemNames;
        }

        public class FenmeroSettings
        {
            public FenmeroRule[] Rules;
        }
    }

}
