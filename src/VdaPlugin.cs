/*
 * Connects the plugin to the broker agent. StartPlugin registers a registration-change handler and
 * a synchronous command delegate, and stores the persistent data folder in a static field that the
 * later work reads. On VdaRegistered, a thread-pool task runs the launch sequence (MAK activation
 * status, identity check alert, Azure Arc status), guarded by a lock and a static flag so that
 * only one full run succeeds. Synchronous commands from the broker are dispatched by name, and
 * each one gets a response holding a status and a UTF-8 JSON dictionary.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Obrotro.Cds.CommandQueueInterface;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using Obrotro.Cds.BrokerAgent;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    /* AzureArc status that Vm agent send to plugin*/
    public enum AzureArcOnboardingStatus
    {
        /// <summary>
        /// Members travel as their names through ToString and case-insensitive comparison, so
        /// renaming one changes the text exchanged with the agent and the broker.
        /// </summary>
        Unknown = 0,
        Disconnected = 1,
        Connected = 2,
        Expired = 3
    };


    public class VdaPlugin
    {
        /// <summary>
        /// Set only after all three launch steps return without throwing; if any step throws, it
        /// stays false and the next VdaRegistered event runs the whole sequence again.
        /// </summary>
        private static bool launchedMachineCreationServicePluginsFunctionality = false;

        private static readonly object coreLock = new object();
        /// <summary>
        /// Kept in a field so StopPlugin deregisters the same delegate instance it registered.
        /// </summary>
        public RegistrationEventHandler registrationEventHandler;
        private static string persistantDataLocation;

        /* Plugin Entry point */
        public void StartPlugin()
        {
            PluginTrace.TraceObj.TraceEntryExit("Start MachineCreationServicesPlugin : EntryPoint");

            registrationEventHandler = new RegistrationEventHandler(OnVdaRegistrationChangeEvent);
            SessionNotifications.RegisterRegistrationEventHandler(registrationEventHandler);

            // Static, so the static launch and command paths read the value set here.
            persistantDataLocation = AgentSupportMethods.PersistentDataLocation;

            CommandQueue.RegisterProcessSynchronousMessageDelegate(OnSynchronousMessageReceived);

            PluginTrace.TraceObj.TraceEntryExit("Start MachineCreationServicesPlugin : Exit");
        }

        public void StopPlugin()
        {
            PluginTrace.TraceObj.TraceEntryExit("Stop MachineCreationServicesPlugin : Entry");
            SessionNotifications.DeRegisterRegistrationEventHandler(registrationEventHandler);
            PluginTrace.TraceObj.TraceEntryExit("Stop MachineCreationServicesPlugin : Exit");
        }
        /* Execution Code */
        private static void LaunchMachineCreationServicesPlugin()
        {
            // The first check avoids taking the lock once launch has succeeded. The second check,
            // inside the lock, stops a task that was already waiting from running the sequence
            // again.
            if (launchedMachineCreationServicePluginsFunctionality)
            {
                return;
            }
            lock (coreLock)
            {
                if (launchedMachineCreationServicePluginsFunctionality)
                {
                    return;
                }
                try
                {
                    // The order is activation, then identity check, then Azure Arc. The first two
                    // trace and swallow most of their own errors, so a failure there rarely stops
                    // the later steps.
                    PluginTrace.TraceObj.TraceEntryExit($"Persisted Data Location - {persistantDataLocation}");

                    /* Entry point for identity activation plugin */
                    MultipleActivationKey.InitiateActivationCommunicationProcess(persistantDataLocation);

                    /* Entry point of identity service check plugin */
                    IdentityCheck.IdentityCheckInitiationTrigger(persistantDataLocation);

                    /* Entry point for azure arc onboarding plugin */
                    AzureArcOnboarding.InitiateAzureArcOnboardingProcess();
                    launchedMachineCreationServicePluginsFunctionality = true;
                }
                catch (Exception ex)
                {
                    PluginTrace.TraceObj.TraceErr($"Exception at LaunchMachineCreationServicesPlugin = {ex}");
                }
            }
        }


        /* callback function when VDA got IP (VDA registration success event) */
        private static void OnVdaRegistrationChangeEvent(PluginRegistrationEventNotification registrationEvent)
        {
            PluginTrace.TraceObj.TraceEntryExit($"OnVdaRegistrationChangeEvent : Entry {registrationEvent.RegistrationEvent}");
            if (registrationEvent.RegistrationEvent == PluginRegistrationEvent.VdaRegistered)
            {
                // Runs off the notification thread, so the callback returns without waiting for
                // the WMI and pipe work.
                Task.Run(() => LaunchMachineCreationServicesPlugin());
            }
            PluginTrace.TraceObj.TraceEntryExit("OnVdaRegistrationChangeEvent : Exit");
        }

        /* callback function when plugin receive MCS command for starting azure arc onboarding */
        private static PluginSynchronousMessageResponseList OnSynchronousMessageReceived(PluginSynchronousMessageList messageList)
        {
            // Holds one response for each incoming message, in the same order.
            var responseList = new PluginSynchronousMessageResponseList()
            {
                ResponseList = new List<PluginSynchronousMessageResponse>()
            };
            /* process message from messageqeue */
            messageList.MessageList.ForEach(msg => responseList.ResponseList.Add(ProcessSynchronousMessage(msg)));

            return responseList;
        }

        private static PluginSynchronousMessageResponse ProcessSynchronousMessage(PluginSynchronousMessage message)
        {
            PluginTrace.TraceObj.TraceEntryExit("ProcessSynchronousMessage: Entry");

            // Starts as Success with an empty body. GetActivationParameters keeps Success even
            // when WMI fails, and then replies with "{}".
            var response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, "", Array.Empty<byte>());
            Dictionary<string, string> messageToMCS = new Dictionary<string, string>();

            switch (message.CommandName)
            {
                case "GetActivationParameters":
                    try
                    {
                        messageToMCS = MultipleActivationKey.GetMAKActivationParametersFromWindows();
                    }
                    catch (Exception e)
                    {
                        PluginTrace.TraceObj.TraceErr($"Exception e : {e.ToString()}");
                    }
                    break;
                case "DepositConfirmationIdAndActivate":
                    try
                    {
                        // Bad JSON lands in the catch below and sets an Error status.
                        var parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                            Encoding.UTF8.GetString(message.Message));

                        // Saved before activation so that, if activation fails, a later launch can
                        // still deposit the ID; a save failure skips activation and reports Error.
                        MultipleActivationKey.SaveConfirmationIdforReboot(parameters, persistantDataLocation);
                        MultipleActivationKey.ActivateWindowsWithConfirmationId(parameters);
                        messageToMCS["Status"] = "SuccessfullyActivated";
                        response.Status = PluginSynchronousMessageSuccessStatus.Success;
                    }
                    catch (Exception e)
                    {
                        // Status carries the full exception text, stack trace included.
                        messageToMCS["Status"] = e.ToString();
                        response.Status = PluginSynchronousMessageSuccessStatus.Error;
                    }

                    break;
                case "StartAzureArcOnboarding":
                    try
                    {
                        /* Start onboarding azure arc process */
                        AzureArcOnboarding.StartAzureArcOnboardingProcess(message);
                        /* Onboarding successed , return device is connected to MCS */
                        messageToMCS["Status"] = "Connected";
                        // The bool returned by the onboarding call is not checked, so only an
                        // exception changes the reply from Connected.
                        response.Status = PluginSynchronousMessageSuccessStatus.Success;
                    }
                    catch (Exception e)
                    {
                        PluginTrace.TraceObj.TraceErr($"Failed to start Azure Arc onboarding process with exception {e.ToString()}");
                        messageToMCS["Status"] = "Unknown";
                        response.Status = PluginSynchronousMessageSuccessStatus.Error;
                        // Carries the exception message, such as the agent's text from an Unknown
                        // response or the pipe client error when no reply arrives.
                        response.ErrorMessage = e.Message;
                    }
                    break;
                default:
                    PluginTrace.TraceObj.TraceErr($"ProcessSynchronousMessage: Invalid Command: {message.CommandName}");
                    // Unknown commands get InvalidCommand with an empty JSON object as body.
                    response.Status = PluginSynchronousMessageSuccessStatus.InvalidCommand;
                    break;
            }

            var serializedData = JsonConvert.SerializeObject(messageToMCS);
            // Every reply body, successful or not, is a JSON dictionary encoded as UTF-8.
            response.Message = Encoding.UTF8.GetBytes(serializedData);

            PluginTrace.TraceObj.TraceEntryExit("ProcessSynchronousMessage: Exit");
            return response;
        }
    }
}
