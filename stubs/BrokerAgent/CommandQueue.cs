// Stand-in for the broker agent's command queue: the types the plugin calls, plus the host-side
// calls that hand commands to the plugin and show what it sends to the broker.
using System;
using System.Collections.Generic;

namespace Obrotro.Cds.CommandQueueInterface
{
    public enum PluginSynchronousMessageSuccessStatus
    {
        Success,
        Error,
        InvalidCommand
    }

    public class PluginCommandQueueMessage
    {
        public PluginCommandQueueMessage(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; }
        public string Message { get; }
    }

    public class PluginSynchronousMessage
    {
        public string CommandName { get; set; }
        /* UTF-8 bytes */
        public byte[] Message { get; set; }
    }

    public class PluginSynchronousMessageList
    {
        public List<PluginSynchronousMessage> MessageList { get; set; }
    }

    public class PluginSynchronousMessageResponse
    {
        public PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus status, string errorMessage, byte[] message)
        {
            Status = status;
            ErrorMessage = errorMessage;
            Message = message;
        }

        public PluginSynchronousMessageSuccessStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public byte[] Message { get; set; }
    }

    public class PluginSynchronousMessageResponseList
    {
        public List<PluginSynchronousMessageResponse> ResponseList { get; set; }
    }

    public delegate PluginSynchronousMessageResponseList ProcessSynchronousMessageDelegate(PluginSynchronousMessageList messageList);

    public static class CommandQueue
    {
        private static ProcessSynchronousMessageDelegate synchronousMessageDelegate;

        /* host side: each message sent to the broker, with its flag */
        public static event Action<PluginCommandQueueMessage, bool> MessageSentToBroker;

        public static void RegisterProcessSynchronousMessageDelegate(ProcessSynchronousMessageDelegate messageDelegate)
        {
            synchronousMessageDelegate = messageDelegate;
        }

        public static void SendMessageToBroker(PluginCommandQueueMessage message, bool flag)
        {
            MessageSentToBroker?.Invoke(message, flag);
        }

        /* host side: hands the list to the registered delegate and returns its answer */
        public static PluginSynchronousMessageResponseList ProcessSynchronousMessages(PluginSynchronousMessageList messageList)
        {
            return synchronousMessageDelegate(messageList);
        }
    }
}
