namespace SecurOSPlugin
{
    /// <summary>
    /// Holds the subscription URI and terminal URI as public fields.
    /// </summary>
    class SubscribeInfo
    {
        /// <summary>
        /// uri подписки
        /// </summary>
        public string id_subscribe;
        /// <summary>
        /// uri терминала
        /// </summary>
        public string id_terminal;
    }
}
