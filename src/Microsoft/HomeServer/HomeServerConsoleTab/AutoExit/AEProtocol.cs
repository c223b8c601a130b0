using System;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// Kind of a message received from the network
    /// </summary>
    public enum MessageType
    {
        AAction,
        AMessage,
        AProtocolIncorrect,
        AUnknown
    }

    /// <summary>
    /// Messages between the command-line utility and the tray client: the prefix, the fields
    /// joined by the separator, then Eot.
    /// Action: version, action id, source machine, delay, force timeout, action name, amount of,
    /// to do, file size, issues pending. Message: version, message id, text, delay, force timeout.
    /// </summary>
    public static class AEProtocol
    {
        public const int PortTray = 8912;
        public const int Version = 1;
        public const string Act = "<Act>";
        public const string Msg = "<Msg>";
        public const string Err = "<Err>";
        public const string Eot = "<Eot>";
        public const string Separator = "<Sep>";

        public static string Compose(string prefix, params object[] fields)
        {
            return prefix + string.Join(Separator, fields) + Eot;
        }

        /// <summary>
        /// Splits a received message into its fields; values always holds at least one element.
        /// </summary>
        public static MessageType GetMessageType(string text, out string[] values)
        {
            MessageType type = MessageType.AUnknown;
            if (text.StartsWith(Act))
            {
                type = MessageType.AAction;
                text = text.Substring(Act.Length);
            }
            else if (text.StartsWith(Msg))
            {
                type = MessageType.AMessage;
                text = text.Substring(Msg.Length);
            }
            if (text.EndsWith(Eot))
            {
                text = text.Substring(0, text.Length - Eot.Length);
            }
            values = Utility.SplitString(text, Separator);
            if (type != MessageType.AUnknown && values[0] != Version.ToString())
            {
                return MessageType.AProtocolIncorrect;
            }
            return type;
        }
    }
}
