namespace NFeServices.Application
{
    /// <summary>
    /// SafeBytes sends each UTF-8 byte as a decimal followed by a dot; Bytes sends the UTF-8 text itself.
    /// </summary>
    public enum MessageFormats
    {
        SafeBytes,
        Bytes
    }
}
