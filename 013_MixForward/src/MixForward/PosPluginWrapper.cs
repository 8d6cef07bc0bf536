/*
 * Adapts an IPosPlugin to IPosPlugin2. ProcessData passes raw bytes to the plugin's Translate and
 * raises OnDataReady once for each produced key and value, in list order. It then reports a
 * non-zero Translate result through OnPosError. Errors the plugin raises itself go out through the
 * same OnPosError, while OnResponse discards its subscriptions and never fires.
 */
using System;
using System.Collections.Generic;

using DRAREREX.Misc;
using ForwardContracts;
using System.Xml;

namespace MixForward
{
    /// <summary>
    /// IPosPlugin wrapper
    /// </summary>
    public class PosPluginWrapper : IPosPlugin2
    {
        private readonly IPosPlugin _plugin;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="plugin"></param>
        public PosPluginWrapper(IPosPlugin plugin)
        {
            if (plugin == null)
                throw new ArgumentNullException();

            _plugin = plugin;
            // Plugin errors are re-raised with this wrapper as the sender.
            _plugin.OnPosError += onPosError;
        }

        /// <summary>
        /// Fires when data from pos.
        /// </summary>
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        /// <summary>
        /// The empty accessors drop any handler they are given, so this event never reaches
        /// subscribers.
        /// </summary>
        public event EventHandler<ResponseEventArgs> OnResponse
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Fires when error.
        /// </summary>
        public event EventHandler<PosErrorEventArgs> OnPosError;

        /// <summary>
        /// Process POS data
        /// </summary>
        /// <param name="data">Raw POS data</param>
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // A fresh list on each call keeps pairs from earlier calls from being raised again.
            List<KeyValuePair<String, Object>> list = new List<KeyValuePair<String, Object>>();

            // Translate adds its results to the list it is given.
            var res = _plugin.Translate(data, ref list);

            foreach (KeyValuePair<String, Object> v in list)
            {
                DataReadyEventArgs args = null;
                // XML documents are passed on as documents; any other value goes through "as
                // string", so a value that is neither arrives as null text.
                if (v.Value is XmlDocument)
                {
                    args = new DataReadyEventArgs(v.Key, v.Value as XmlDocument, null);
                }
                else
                {
                    args = new DataReadyEventArgs(v.Key, v.Value as string);
                }

                // Handlers run synchronously on the calling thread, and an exception from one
                // stops the remaining pairs and the result check.
                if (OnDataReady != null)
                {
                    OnDataReady(this, args);
                }
            }

            {
                // A non-zero result becomes an error only after all data events; for result 3 with
                // message "bad" the exception text is "3 [bad]".
                var resError = res.Result();
                if (resError != 0)
                {
                    string sError = string.Format("{0} [{1}]", resError, res.GetMessageError());
                    this.onPosError(this, new PosErrorEventArgs(new Exception(sError)));
                }
            }
        }

        public string GetPluginType()
        {
            return _plugin.GetPluginType();
        }

        public string GetFullDescription()
        {
            return _plugin.GetFullDescription();
        }

        private void onPosError(object sender, PosErrorEventArgs e)
        {
            CSU.Call(this, OnPosError, e);
        }
    }
}
