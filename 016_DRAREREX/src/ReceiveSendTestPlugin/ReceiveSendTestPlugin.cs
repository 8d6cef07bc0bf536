/*
 * Echoes each received buffer back to the sender. The bytes are decoded as text with the system
 * default encoding and reported through OnDataReady, then re-encoded and returned through
 * OnResponse, in that order.
 */
using System;
using System.Text;
using DRAREREX.Misc;
using ForwardContracts;

namespace ReceiveSendTestPlugin
{
    public class ReceiveSendTestPlugin : IPosPlugin2
    {
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse;
        /// <summary>
        /// The empty accessors store no handlers, so this plugin never raises an error event.
        /// </summary>
        public event EventHandler<PosErrorEventArgs> OnPosError { add { } remove { } }
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // A round trip through Encoding.Default can change bytes that the default code page
            // cannot represent.
            string command = Encoding.Default.GetString(data);
            CSU.Call
            (
                this,
                OnDataReady,
                new DataReadyEventArgs("*", command)
            );
            CSU.Call
            (
                this,
                OnResponse,
                new ResponseEventArgs(Encoding.Default.GetBytes(command))
            );
        }
        public string GetPluginType()
        {
            return "ReceiveSendTest";
        }
        public string GetFullDescription()
        {
            return "Test plugin for data receiving and sending";
        }

    }
}
