namespace NFeServices.Application
{
    /// <summary>
    /// Default uses the system's proxy; Manual uses the address, port and credentials of ProxyConfigurations.
    /// </summary>
    public enum ProxyModes
    {
        Default,
        Manual
    }
}
