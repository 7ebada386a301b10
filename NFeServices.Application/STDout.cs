/*
 * Broadcasts each message with its type, extra data, optional colour name and emphasis flag to
 * whatever handlers are subscribed to onWriteMessage; with no subscriber the message is dropped.
 */
namespace NFeServices.Application
{
    /// <summary>
    /// Message bus of the service: every message written here reaches the listeners of onWriteMessage.
    /// </summary>
    public static class STDout
    {
        public delegate void generalPurposeDelegate();

        public delegate void onWriteMessageHandler(string message, MessageTypes messageType, object additionalData, string valueToOvewriteDefaultColor, bool emphasized);

        public static event onWriteMessageHandler onWriteMessage;

        public static void WriteMessage(string message, MessageTypes messageType = MessageTypes.Information, object additionalData = null, string valueToOvewriteDefaultColor = null, bool emphasized = false)
        {
            // Copying the event to a local first means a handler removed after the null check
            // cannot turn the call into a null invocation.
            onWriteMessageHandler handler = onWriteMessage;
            if (handler != null)
            {
                handler(message, messageType, additionalData, valueToOvewriteDefaultColor, emphasized);
            }
        }
    }
}
