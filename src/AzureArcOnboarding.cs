using Obrotro.Cds.BrokerAgent;
using Obrotro.Cds.CommandQueueInterface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    /// <summary>
    /// Reports Azure Arc status to the broker after registration and relays onboarding requests to
    /// the identity service over a named pipe; every pipe exchange is one JSON dictionary each way.
    /// </summary>
    public static class AzureArcOnboarding
    {
        private const string PipeServerName = "ObrotroMachineIdentityAgentPipe";
        private const string RegistryKeyName = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Obrotro";
        private const string RegistryValueName = "AzureArcOnboarding";
        /* status request to MachineIdentityService */
        private const string StatusRequest = "AzureArcStatusRequest";
        /* start onboarding request to MachineIdentityService */
        private const string OnboardingRequest = "AzureArcOnboardingRequest";

        /*
        * Entry point function to authenticate Azure Arc
        */
        public static void InitiateAzureArcOnboardingProcess()
        {
            PluginTrace.TraceObj.TraceMsg($"InitiateAzureArcOnboardingProcess Entry");

            Dictionary<string, string> statusMessageToMCS = new Dictionary<string, string>();

            try
            {
                /* Get AzureArc toggle value from windows */
                var toggleValue = (int)(Microsoft.Win32.Registry.GetValue(RegistryKeyName, RegistryValueName, -1) ?? -1);
                // Only a value of exactly 1 proceeds; a missing key or value defaults to -1 and returns
                // silently, so nothing is sent to the broker. A value stored as a string fails the
                // int cast and lands in the catch below, which does send an Unknown status.
                if (toggleValue == 1)
                {
                    /* send AzureArcStatusRequest to MachineIdentityService */
                    if (IsAzureArcConnected() == true)
                    {
                        PluginTrace.TraceObj.TraceMsg($"Azure Arc device is connected,do nothing");

                        /* Device is already connected to azure arc, do nothing */
                        return;
                    }
                    /* pvs device not connected to azure arc, send toggle status to MCS */
                    statusMessageToMCS["Status"] = AzureArcOnboardingStatus.Disconnected.ToString();
                }
                else
                {
                    /* toggle value is null or not 1 , do nothing */
                    PluginTrace.TraceObj.TraceMsg($"{RegistryKeyName},{RegistryValueName} value is not 1 or not exist,do nothing");
                    return;
                }
            }
            catch (Exception e)
            {
                PluginTrace.TraceObj.TraceErr($"Failed to initiate Azure Arc onboarding process with exception {e.ToString()}");

                statusMessageToMCS["Status"] = AzureArcOnboardingStatus.Unknown.ToString();
                statusMessageToMCS["Message"] = e.Message;
            }

            // Reached only on Disconnected or on an exception; the Connected and toggle-off paths
            // return early, so the broker hears nothing in those cases.
            var message = JsonConvert.SerializeObject(statusMessageToMCS);
            /* raise message to prelaunch App */
            PluginCommandQueueMessage response = new PluginCommandQueueMessage("RequestAzureArcOnboarding", message);
            // This sends with the second argument true, unlike the activation and identity alerts,
            // which pass false.
            CommandQueue.SendMessageToBroker(response, true);

        }

        /*
         * Entry point for MCS to start azure arc onboarding
         * 
         */
        public static bool StartAzureArcOnboardingProcess(PluginSynchronousMessage message)
        {
            PluginTrace.TraceObj.TraceMsg($"StartAzureArcOnboardingProcess Entry");

            /* Get data from MCS */
            var azureArcOnboardingDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(message.Message));

            /* add command AzureArcOnboarding */
            var onboardingCommandDict = new Dictionary<string, string>() { { "CommandName", OnboardingRequest } };
            // CommandName is placed first, but a CommandName key sent by the broker would produce
            // a duplicate key and make ToDictionary throw, so callers must not include it.
            var concatenatedDictionary = onboardingCommandDict.Concat(azureArcOnboardingDict);

            /* convert to json */
            var serializedData = JsonConvert.SerializeObject(concatenatedDictionary.ToDictionary(k => k.Key, v => v.Value));

            /* start azure arc onboarding process*/
            TalkWithMachineIdentityService(serializedData, out string recvstr);

            // The boolean result is dropped by the caller; a Disconnected or Expired reply still
            // counts as success there, and only an Unknown reply or a pipe failure surfaces as an
            // error.
            return ParseAzureArcResponse(recvstr);
        }

        /* Is machine connected to Azure Arc ? */
        private static bool IsAzureArcConnected()
        {
            PluginTrace.TraceObj.TraceMsg($"IsAzureArcConnected Entry");

            /* add command AzureArcOnboarding */
            var statusCommandDict = new Dictionary<string, string>() { { "CommandName", StatusRequest } };

            /* convert to json */
            var serializedData = JsonConvert.SerializeObject(statusCommandDict);

            /* talk with pvsagent check if machine connected to azure arc or not */
            TalkWithMachineIdentityService(serializedData, out string recvstr);

            // Returns true only for Connected; Disconnected and Expired both give false, and
            // Unknown throws.
            return ParseAzureArcResponse(recvstr);
        }

        /* parse azure arc response to tell device it's device not azure arc connected */
        private static bool ParseAzureArcResponse(string response)
        {
            // An empty reply means the service closed without answering; this is treated as a pipe
            // failure, not as "not connected".
            if (response.Length != 0)
            {
                /* parse pvsvmagent response ,return false if it's not connected */
                var recvData = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                recvData.TryGetValue("CommandName", out var commandName);
                PluginTrace.TraceObj.TraceMsg($"ParseAzureArcResponse get CommandName {commandName}");
                recvData.TryGetValue("Status", out var status);
                PluginTrace.TraceObj.TraceMsg($"ParseAzureArcResponse get Status {status}");
                // The match ignores case, so "connected" and "CONNECTED" both count. A reply with
                // no Status key leaves status null, and this call then throws a
                // NullReferenceException rather than a McsPluginException.
                if (status.Equals(AzureArcOnboardingStatus.Connected.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    /* pvs vm agent give status connected ,means driver,service and pvs vm agent are beening installed correctly */
                    /* and machine is connected to azure arc. last step azure arc prelaunch app will do is to register cloud broker instance */
                    return true;
                }
                else if (status.Equals(AzureArcOnboardingStatus.Unknown.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    /* onboard failed to connect azure arc machine, show Message to user */
                    recvData.TryGetValue("Message", out var message);
                    PluginTrace.TraceObj.TraceMsg($"ParseAzureArcResponse get Message from PvsVmAgent {message}");
                    // The service's Message text becomes the exception message, which the
                    // synchronous handler passes on as the ErrorMessage returned to the broker.
                    throw new McsPluginException(message);
                }
                else
                {
                    /* not connected (maybe user close browser to quit login or other reason),do nothing */
                    PluginTrace.TraceObj.TraceMsg($"ParseAzureArcResponse get Status from PvsVmAgent {status}");
                    return false;
                }
            }
            else
            {
                /* does not receive any string from pvs vm agent, sth might wrong */
                throw new McsPluginException("BrokerAgentMcsPlugin pipe client error");
            }
        }

        /*
         * Talk with MachineIdentityService to trigger azure arc onboarding 
         */
        private static void TalkWithMachineIdentityService(string sendstr, out string recvstr)
        {
            NamedPipeClient npc = null;

            // Each request opens a fresh connection and closes it after exactly one write and one
            // read, so there is no session state between the status and onboarding requests.
            try
            {
                npc = NamedPipeClient.CreateClient(PipeServerName);
                PluginTrace.TraceObj.TraceMsg($"write pipe {PipeServerName} {sendstr}");
                npc.WriteString(sendstr);
                recvstr = npc.ReadString();
                PluginTrace.TraceObj.TraceMsg($"read pipe {PipeServerName} {recvstr}");
            }
            finally
            {
                // Closing runs even if connecting or reading throws; npc stays null when
                // CreateClient itself fails, hence the null-conditional.
                npc?.close();
            }
        }
    }
}
