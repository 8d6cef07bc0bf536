/*
 * Turns a byte stream from a truck scale into weight readings that are reported as XML
 * transactions. ProcessData may receive one reading split over several calls, so the text buffer,
 * its length and the started flag live in fields and persist between calls. Characters are
 * buffered from the first space onward. A carriage return, or any byte that arrives after more
 * than six buffered characters, ends the reading; a positive integer value is then sent through
 * OnDataReady before the state resets.
 */
using System;
using System.Text;
using System.Xml;
using ForwardContracts;
using DRAREREX.Misc;

namespace TruckScale1Plugin
{
    public class Plugin : IPosPlugin2
    {
        private const int BUFF_LENGTH = 5120;
        private const int FUNCTION_NUMBER = 1;
        private const string FUNCTION_NAME = "Info";
        private const string WEIGHT_PARAM = "Weight";

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse;
        public event EventHandler<PosErrorEventArgs> OnPosError;

        private readonly StringBuilder _sb = new StringBuilder();

        private int _currentPosition = 0;
        private bool _space = false;

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // With no OnDataReady subscriber, the bytes are discarded and the buffer state does
            // not advance.
            if (OnDataReady != null)
            {
                try
                {
                    for (var i = 0; i < data.Length; i++)
                    {
                        // Example: the bytes " 01250" buffer six characters, then byte 13 flushes
                        // them and sends "01250"; the 13 itself is not stored because the reset
                        // cleared _space.
                        if (data[i] == 13 || _currentPosition > 6)
                        {
                            var weight = 0;
                            // Parsing failure leaves weight at 0, so blank or non-numeric readings
                            // are dropped silently.
                            Int32.TryParse(_sb.ToString(), out weight);
                            if (weight > 0)
                            {
                                var transaction = new TransactionBlock(FUNCTION_NUMBER, FUNCTION_NAME);
                                // The trimmed text is sent rather than weight, keeping the scale's
                                // own formatting; e.g. " 01250" becomes "01250".
                                transaction.AddValue(WEIGHT_PARAM, _sb.ToString().Trim());
                                OnDataReady(this, new DataReadyEventArgs("*", transaction.Xml, null));
                            }
                            _sb.Clear();
                            _space = false;    
                            _currentPosition = 0;
                        }

                        // Only the first space starts a reading; bytes before it are ignored, and
                        // later spaces are buffered as ordinary characters.
                        if (data[i] == 32 && !_space)
                        {
                            _space = true;
                        }

                        if (_space)
                        {
                            _sb.Append(Convert.ToChar(data[i]));
                            _currentPosition++;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception stops processing of the rest of this chunk and is reported to
                    // OnPosError subscribers, if there are any.
                    CSU.Call(this, OnPosError, new PosErrorEventArgs(e));
                }
            }
        }
        
        public string GetPluginType()
        {
            return "TruckScale1Plugin";
        }

        public string GetFullDescription()
        {
            return "TruckScale1Plugin";
        }        
    }
}
