namespace ForwardContracts
{
    /// <summary>
    /// Интерфейс для настройки плагина
    /// </summary>
    public interface IPosPluginSettings
    {
        /// <summary>
        /// Установка режима отдельного лога
        /// </summary>
        /// <param name="value">
        /// <list type="bullet">
        ///   <item>
        ///     <description>true - turned on</description>
        ///   </item>
        ///   <item>
        ///     <description>false - turned off</description>
        ///   </item>
        /// </list></param>
        void SetupPrivateLog(bool value);

        /// <summary>
        /// Установка параметров плагина
        /// </summary>
        void SetupPluginSettings(string settings);
    }
}
