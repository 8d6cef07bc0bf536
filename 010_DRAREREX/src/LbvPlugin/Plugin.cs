/*
 * Turns a byte stream into text lines and forwards only lines containing "$SXHDM" or "$SXDBT".
 * Each byte goes through both marker matchers and into a line buffer. A CR or LF ends the line,
 * and a marked line, terminator included, is wrapped as an ASCII string in a TransactionBlock and
 * raised through OnDataReady with id "*". The buffer, flag and matchers persist between
 * ProcessData calls, so a line may span several chunks.
 */
using ForwardContracts;
using ForwardCommon.StreamProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Text;

namespace LbvPlugin
{
    internal class Plugin : IPosPlugin2
    {
        private const int    FUNCTION_NUMBER = 1;
        private const string FUNCTION_NAME   = "Info";
        private const string VALUE_PARAM     = "Value";
        /// <summary>
        /// Set when either marker completes within the current line, and cleared at every line end.
        /// </summary>
        private bool _allow;
        private List<byte> _buffer = new List<byte>();
        List<CPatStr> _strs = new List<CPatStr>();

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        /// <summary>
        /// The add and remove accessors are empty, so handlers attached here are dropped and never
        /// called.
        /// </summary>
        public event EventHandler<ResponseEventArgs> OnResponse
        {
            add { }
            remove { }
        }

        public event EventHandler<PosErrorEventArgs> OnPosError;

        public Plugin()
        {
            foreach (string s in new string[]{"$SXHDM", "$SXDBT"})
            {
                CPatStr str = new CPatStr();
                str.Set(Encoding.ASCII.GetBytes(s));
                _strs.Add(str);
            }
        }
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // Any exception, including one from a null data array, is reported through OnPosError
            // instead of propagating.
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    foreach (CPatStr str in _strs)
                    {
                        if (str.Find(data[i]))
                        {
                            _allow = true;
                        }
                    }
                    _buffer.Add(data[i]);
                    // With CRLF endings the line is sent on CR. The following LF then forms a
                    // one-byte line with no marker, which is cleared without being sent.
                    if (data[i] == '\n' || data[i] == '\r')
                    {
                        if (_allow && _buffer.Count > 0)
                        {
                            TransactionBlock block = new TransactionBlock(FUNCTION_NUMBER, FUNCTION_NAME);
                            block.AddValue(VALUE_PARAM, Encoding.ASCII.GetString(_buffer.ToArray()));
                            sendBlock("*", block);
                        }
                        _buffer.Clear();
                        _allow = false;
                    }
                }
            }
            catch (Exception ex) { onError(ex); }
        }

        public string GetPluginType()
        {
            return "LbvPlugin";
        }

        public string GetFullDescription()
        {
            return "Lbv";
        }

        #region Event Senders
        private void sendBlock(string id, TransactionBlock block)
        {
            DRAREREX.Misc.CSU.Call(this, OnDataReady, new DataReadyEventArgs(id, block.Xml, null));
        }

        private void onError(Exception ex)
        {
            DRAREREX.Misc.CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }
        #endregion
    }
}
