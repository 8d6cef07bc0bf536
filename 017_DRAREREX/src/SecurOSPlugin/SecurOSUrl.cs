namespace SecurOSPlugin
{
    /// <summary>
    /// URI SecurOS Core API
    /// </summary>
    class SecurOSUrl
    {
        /// <summary>
        /// Метод POST для  оформления подписки на события
        /// </summary>
        /// <returns></returns>
        public static string SubscriptionsEventUrl()
        {
            return @"events/subscriptions";
        }

        /// <summary>
        /// Метод DELETE для отмены подписки
        /// </summary>
        /// <param name="id">Идентификатор подписки</param>
        /// <returns></returns>
        public static string UnSubscriptionsEventUrl(string id)
        {
            // id is appended unescaped, so it must already be valid as a URL path segment.
            return SubscriptionsEventUrl() + '/' + id;
        }
    }
}
