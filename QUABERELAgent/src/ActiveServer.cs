namespace QUABEREL
{
    /// <summary>The QUABEREL server the agent talks to: host[:port] and "http" or "https".</summary>
    public class ActiveServer
    {
        public string ServerName = string.Empty;
        public string ServerProtocol = "http";

        public string Url(string path)
        {
            return ServerProtocol + "://" + ServerName + "/" + path;
        }
    }

    public static class AppProtocol
    {
        /// <summary>The settings' protocol ("1" or "https" for https) as a URL scheme.</summary>
        public static string GetProtocolName(string protocol)
        {
            return protocol != null && (protocol.Trim() == "1" || protocol.Trim().ToLowerInvariant() == "https") ? "https" : "http";
        }
    }
}
