/*
 * Pairs an IP address and terminal string with data given to ProcessData.
 */
namespace ForwardContracts
{
    public class PluginAdditionalInfo
    {
        public System.Net.IPAddress Address;
        public string Terminal;
    }
}
