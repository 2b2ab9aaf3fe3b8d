// The example host: does the broker agent's part. Takes the persistent data folder as its argument,
// starts the plugin, raises VdaRegistered, then hands each line of standard input to the plugin as a
// command (`CommandName` or `CommandName {json}`) and prints the answer.
using System;
using System.Collections.Generic;
using System.Text;
using Obrotro.Cds.BrokerAgent;
using Obrotro.Cds.CommandQueueInterface;
using Obrotro.Cds.MachineCreationServicesPlugin;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AgentSupportMethods.PersistentDataLocation = args[0];
            CommandQueue.MessageSentToBroker += (message, flag) =>
                Console.WriteLine($"to broker: {message.Name} {message.Message} ({flag})");

            var plugin = new VdaPlugin();
            plugin.StartPlugin();
            SessionNotifications.RaiseRegistrationEvent(PluginRegistrationEvent.VdaRegistered);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts[0].Length == 0)
                {
                    continue;
                }
                var message = new PluginSynchronousMessage
                {
                    CommandName = parts[0],
                    Message = Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : "")
                };
                var answers = CommandQueue.ProcessSynchronousMessages(new PluginSynchronousMessageList
                {
                    MessageList = new List<PluginSynchronousMessage> { message }
                });
                foreach (var answer in answers.ResponseList)
                {
                    Console.WriteLine($"answer: {answer.Status} [{answer.ErrorMessage}] {Encoding.UTF8.GetString(answer.Message)}");
                }
            }
            plugin.StopPlugin();
        }
    }
}
