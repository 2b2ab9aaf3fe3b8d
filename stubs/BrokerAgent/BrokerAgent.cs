// Stand-in for the broker agent's registration API: the types the plugin calls, plus the host-side
// call that the example host and the tests use to play the agent.
using System.Collections.Generic;

namespace Obrotro.Cds.BrokerAgent
{
    public enum PluginRegistrationEvent
    {
        VdaRegistered,
        VdaUnregistered
    }

    public class PluginRegistrationEventNotification
    {
        public PluginRegistrationEvent RegistrationEvent { get; set; }
    }

    public delegate void RegistrationEventHandler(PluginRegistrationEventNotification registrationEvent);

    public static class SessionNotifications
    {
        private static readonly List<RegistrationEventHandler> handlers = new List<RegistrationEventHandler>();

        public static void RegisterRegistrationEventHandler(RegistrationEventHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        public static void DeRegisterRegistrationEventHandler(RegistrationEventHandler handler)
        {
            lock (handlers)
            {
                handlers.Remove(handler);
            }
        }

        /* host side: raises the event to every registered handler */
        public static void RaiseRegistrationEvent(PluginRegistrationEvent registrationEvent)
        {
            RegistrationEventHandler[] registered;
            lock (handlers)
            {
                registered = handlers.ToArray();
            }
            var notification = new PluginRegistrationEventNotification { RegistrationEvent = registrationEvent };
            foreach (var handler in registered)
            {
                handler(notification);
            }
        }
    }

    public static class AgentSupportMethods
    {
        /* set by the host */
        public static string PersistentDataLocation { get; set; }
    }
}
