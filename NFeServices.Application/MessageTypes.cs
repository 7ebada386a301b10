namespace NFeServices.Application
{
    /// <summary>
    /// Kinds of message written through STDout; the console reads the keys "&lt;kind&gt;m" (on/off) and
    /// "&lt;kind&gt;mc" (colour) of each one from its settings.
    /// </summary>
    public enum MessageTypes
    {
        Critical,
        Warning,
        Information,
        InternalEvent,
        InternalException,
        DebugData
    }
}
