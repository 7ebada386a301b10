namespace NFeServices.WindowsApp
{
    /// <summary>
    /// An entry of the proxy mode's server list: a server or a group of servers.
    /// </summary>
    public class RoutingEndpoint
    {
        public string Name { get; set; }
    }

    public class RoutingServer : RoutingEndpoint
    {
        public string IPAddress { get; set; }
        public int Port { get; set; }
    }

    public class RoutingRule
    {
    }

    public delegate void EndPointCreatedEventHandler(object sender, RoutingEndpoint endpoint);
}
