using System;
using ForwardContracts;
using DRAREREX.Misc;

namespace MixForward
{
    /// <summary>
    /// autonomous plugin wrapper
    /// </summary>
    class AutonomousPluginWrapper : ForwardContracts.IPosPlugin2, ForwardContracts.IBasePosPlugin
    {
        /// <summary>
        /// Adapts an IAutonomousPosPlugin to the IPosPlugin2 contract by passing its events and
        /// descriptive calls through this wrapper.
        /// </summary>
        private ForwardContracts.IAutonomousPosPlugin _plugin = null;

        public AutonomousPluginWrapper(ForwardContracts.IAutonomousPosPlugin plugin)
        {
            _plugin = ParameterHelper.CheckNull(plugin);
            // These subscriptions are never removed, so the wrapped plugin keeps this wrapper
            // reachable for as long as the plugin itself lives.
            _plugin.OnPosError += onPosError;
            _plugin.OnDataReady += new EventHandler<DataReadyEventArgs>(onDataReady);
           
        }
        /// <summary>
        /// не используем
        /// </summary>
        /// <param name="data"></param>
        /// <param name="info"></param>
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            // Data is never forwarded to the plugin. Callers learn this through OnPosError rather
            // than through a thrown exception.
            onPosError(this, new PosErrorEventArgs(new NotImplementedException("ProcessData")));
        }
        /// <summary>
        /// проксием
        /// </summary>
        /// <returns></returns>
        public string GetPluginType()
        {
            return _plugin.GetPluginType();
        }
        /// <summary>
        /// проксием
        /// </summary>
        /// <returns></returns>
        public string GetFullDescription()
        {
            return _plugin.GetFullDescription();
        }
        /// <summary>
        /// ошибка из плагина
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onPosError(object sender, ForwardContracts.PosErrorEventArgs e)
        {
            // The error is re-raised with this wrapper, not the plugin, passed as the sender.
            CSU.Call<ForwardContracts.PosErrorEventArgs>(this, OnPosError, e);
        }
        /// <summary>
        /// данные из плагина
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onDataReady(object sender, ForwardContracts.DataReadyEventArgs e)
        {
            CSU.Call<ForwardContracts.DataReadyEventArgs>(this, OnDataReady, e); ;
        }
        /// <summary>
        /// плагин готов
        /// </summary>
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        /// <summary>
        /// пустая мертвая, ненужная фигня для IPosPlugin2, чтоб нешуметь
        /// </summary>
        public event EventHandler<ResponseEventArgs> OnResponse { add { } remove { } }
        /// <summary>
        /// ошибка из плагина
        /// </summary>
        public event EventHandler<PosErrorEventArgs> OnPosError;
    }
}
