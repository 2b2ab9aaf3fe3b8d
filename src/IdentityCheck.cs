/*
 * Reports a saved machine identity error to the broker once the plugin launches.
 * IdentityCheckInitiationTrigger looks for a marker file in the persistent data folder and, if the
 * file is there, sends its text as the Status of an IdentityCheckAlert message; if it is absent,
 * nothing is sent.
 */
using Obrotro.Cds.CommandQueueInterface;
using Obrotro.Xaxd.Cdf.Net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    public class IdentityCheck
    {
        /// <summary>
        /// Joined with the persistent data folder passed by the caller, so the marker is looked up
        /// only in that folder.
        /// </summary>
        static readonly string identityCheckFileName = "MachineIdentityError";
        public static void IdentityCheckInitiationTrigger(string persistantDataLocation)
        {
            PluginTrace.TraceObj.TraceMsg($"Initiating Identity Check Alert");
            Dictionary<string, string> messageToBroker = new Dictionary<string, string>();
            string filePath = Path.Combine(persistantDataLocation, identityCheckFileName);
            try
            {
                // No file means no alert and no message at all, not even an empty status.
                if (File.Exists(filePath))
                {
                    PluginTrace.TraceObj.TraceMsg($"MachineIdentityError File Exists, sending alert to MCS");
                    // The whole file text is sent as the Status value without parsing, so whatever
                    // wrote the file decides what the broker sees.
                    messageToBroker["Status"] = File.ReadAllText(filePath);
                    var message = JsonConvert.SerializeObject(messageToBroker);
                    /* raise message to prelaunch App */
                    PluginCommandQueueMessage response = new PluginCommandQueueMessage("IdentityCheckAlert", message);
                    CommandQueue.SendMessageToBroker(response, false);
                }
            }
            catch (Exception ex)
            {
                // Read and send failures are only traced, so the launch sequence in VdaPlugin
                // still goes on to the Azure Arc step.
                PluginTrace.TraceObj.TraceErr($"Exception while checking the identitylost registry key = {ex.ToString()}");
            }
        }
    }
}
