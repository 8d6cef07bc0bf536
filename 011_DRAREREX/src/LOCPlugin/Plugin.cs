/*
 * Plugin for a POS data stream. Incoming bytes are collected until the end marker "cls" completes.
 * The terminal id is then taken from between the first two commas, and the rest of the buffer is
 * cut at each "showt" or "s h o w t" marker. The text up to and including the last marker is
 * wrapped in a TransactionBlock XML and raised through OnDataReady together with the terminal id.
 * Any exception inside ProcessData, including one from null data, is passed to OnPosError. The
 * pattern finders and the buffer keep their state between calls, so a message may arrive over
 * several chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForwardContracts;
using ForwardCommon.StreamProcessor;
using System.Text;
using DRAREREX.Misc;

namespace LOCPlugin
{
    class Plugin : IPosPlugin2
    {

        private const int FUNCTION_NUMBER = 1;
        private const string FUNCTION_NAME = "Info";
        private const string VALUE_PARAM = "Value";

        private const char ID_SEPARATOR = ',';
        private string _terminal;        
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse;

        private CPatStr _endFinder;
        private List<byte> _buffer = new List<byte>();
        private List<CPatStr> _separStrs = new List<CPatStr>();

       
        public Plugin()
        {
            string[] separParams = new string[] { "showt", "s h o w t" };

            foreach (string strParam in separParams)
            {
                CPatStr finder = new CPatStr();
                finder.Set(Encoding.ASCII.GetBytes(strParam));
                _separStrs.Add(finder);
            }

            string endMarker = "cls";
            _endFinder = new CPatStr();
            _endFinder.Set(Encoding.ASCII.GetBytes(endMarker));
        }


        /// <summary>
        /// Передача данных в плагин на обработку. 
        /// </summary>
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            try
            {
                for (int i = 0; i < data.Length; i++)
                {

                    // The end finder sees every byte before it is buffered, and the byte that
                    // completes "cls" is still appended. The whole message, marker included, is
                    // handled below.
                    if (_endFinder.Find(data[i]))
                    {
                      _allow = true;
                    }
                    _buffer.Add(data[i]);
                    

                    if (_allow)
                    {

                        // This also strips the buffer's head up to and including the second comma,
                        // so the separator scan only sees the text after the id.
                        _terminal = GetTerminalId(_buffer);

                        List<byte> currentLine = new List<byte>();
                        bool separated = false;
                        StringBuilder text = new StringBuilder();
                        for (int j = 0; j < _buffer.Count; j++)
                        {
                            foreach (CPatStr separ in _separStrs)
                            {
                                // Both separator finders get every byte, and either one completing
                                // ends the current segment.
                                if (separ.Find(_buffer[j]))
                                {
                                    separated = true;
                                }
                            }

                            currentLine.Add(_buffer[j]);
                            if (separated)
                            {
                                // ASCII decoding turns any byte above 127 into '?'. Bytes after
                                // the last separator, including the "cls" marker, never reach text
                                // and are dropped with the buffer.
                                text.Append(Encoding.ASCII.GetString(currentLine.ToArray()));
                                currentLine.Clear();
                                separated = false;
                            }
                        }

                        
                        // A message with no separator produces no event, though its bytes are
                        // still cleared.
                        if (text.Length > 0)
                        {
                            TransactionBlock trBlock = new TransactionBlock(FUNCTION_NUMBER, FUNCTION_NAME);
                            trBlock.AddValue(VALUE_PARAM, text.ToString());
                            // Raised without a null check; if there is no subscriber, the
                            // exception goes to OnPosError from the catch below and the rest of
                            // this data chunk is lost.
                            OnDataReady(this, new DataReadyEventArgs(_terminal, trBlock.Xml, null));
                        }

                        _buffer.Clear();
                        _allow = false;

                    }
                }

            }
            catch(Exception ex)
            {
                onError(ex);
            }
        }

        private string GetTerminalId(List<byte> value)
        {
            string data = Encoding.ASCII.GetString(_buffer.ToArray());
            int firstPos = data.IndexOf(ID_SEPARATOR);

            int secondPos = 0;

            if (firstPos != -1)
            {
                 secondPos= data.IndexOf(ID_SEPARATOR, firstPos + 1);
            }

            // Example: buffer "X,0042,rest" gives positions 1 and 6, the substring "0042", the id
            // "42", and removes seven bytes, leaving "rest".
            string terminalId = secondPos > 0 ? data.Substring(firstPos + 1, secondPos - firstPos - 1).TrimStart(new char[]{'0'}) : string.Empty;
            value.RemoveRange(0, secondPos + 1);
            return terminalId;
        }

        private bool IsBufferValid()
        {
            return (_buffer.Count > 0 && _buffer.Count < 50);
        }

        public string GetPluginType()
        {
            return "LOCPlugin";
        }

        public string GetFullDescription()
        {
            return "POS LOC";
        }

        private void onError(Exception ex)
        {
            CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }
        public event System.EventHandler<ForwardContracts.PosErrorEventArgs> OnPosError;
        private bool _allow;
    }
}
