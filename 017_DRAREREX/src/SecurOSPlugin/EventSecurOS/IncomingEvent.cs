/*
 * Holds an incoming SecurOS event as plain settable properties whose names match the wire keys,
 * with the payload nested in BodyEvent.
 */
namespace SecurOSPlugin.EventSecurOS
{
    // Входящее событие SecurOS
    public class BodyEvent
    {
        public string __source { get; set; }
        public string _generated_slave_id { get; set; }
        public string comment { get; set; }
        public string commentText { get; set; }
        public string description { get; set; }
        public int object_id { get; set; }
        public int source_id { get; set; }
        public string source_type { get; set; }
        public string type { get; set; }
        public string visualization { get; set; }
        public int zone_id { get; set; }
    }

    public class IncomingEvent
    {
        public string action { get; set; }
        public string id { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword params serve as the property name, so it binds to a key
        /// named params.
        /// </summary>
        public BodyEvent @params { get; set; }
        public string time { get; set; }
        public string type { get; set; }
    }
}
