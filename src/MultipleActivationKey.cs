/*
 * Handles Windows MAK activation on machines provisioned by Machine Creation Services, using WMI
 * queries on SoftwareLicensingProduct and SoftwareLicensingService. At launch,
 * InitiateActivationCommunicationProcess checks the provisioning type, reads the key channel,
 * deposits any confirmation ID saved earlier in the persistent data folder, and then reports
 * Active or Inactive to the broker. When the broker sends a confirmation ID, the caller first
 * stores it with SaveConfirmationIdforReboot and then applies it with
 * ActivateWindowsWithConfirmationId, which runs DepositOfflineConfirmationId and then
 * RefreshLicenseStatus through ExecuteMethod. GetMAKActivationParametersFromWindows supplies the
 * installation ID and product key ID returned for the GetActivationParameters command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using Obrotro.Cds.CommandQueueInterface;
using Newtonsoft.Json;
using Obrotro.Cds.BrokerAgent;
namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    public class MultipleActivationKey
    {
        public static ManagementScope GetScope()
        {
            // Each WMI helper gets its own newly connected scope on the local cimv2 namespace;
            // Connect throws if the namespace cannot be reached, and no helper here catches that.
            var scope = new ManagementScope(@"\ROOT\cimv2");
            scope.Connect();
            return scope;
        }


        /// <summary>
        /// Writes the broker's parameters as indented JSON, replacing any earlier file, so that
        /// GetConfirmationIDFromBrokerAgentInfo can read them back on a later launch.
        /// </summary>
        public static void SaveConfirmationIdforReboot(Dictionary<string, string> wmiParameter, string persistantDataLocation)
        {
            try
            {
                string filePath = Path.Combine(persistantDataLocation, makFileName);
                string json = JsonConvert.SerializeObject(wmiParameter, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception e)
            {
                PluginTrace.TraceObj.TraceErr($"Exception while Saving ConfirmationID to Persistent Data : {e.ToString()}");
                // Rethrown so the DepositConfirmationIdAndActivate handler skips activation and
                // reports an Error status when the file cannot be saved.
                throw;
            }
        }
        /// <summary>
        /// Shared by the save and read paths, so both must use the same name. Static initializers
        /// run before any static method of the class, so declaring it below a method is harmless.
        /// </summary>
        static readonly string makFileName = "MultipleActivationKeyInformation.json";
        /* https://docs.microsoft.com/en-us/previous-versions/windows/desktop/sppwmi/softwarelicensingproduct */
        private const string windowsApplicationID = "55c92734-d682-4d71-983e-d6ec3f16059f";

        /* Check if windows os is activated or not. True if windows os is activated, else false */
        public static bool IsWindowsActivated()
        {
            var scope = GetScope();

            // Matches licensing products with this application ID, an installed partial key and
            // LicenseStatus 1; one such product is enough to count as activated.
            SelectQuery query = new SelectQuery("SELECT * FROM SoftwareLicensingProduct WHERE ApplicationID = '" + windowsApplicationID + "' and PartialProductKey!=null and LicenseStatus = 1");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            using (var collection = searcher.Get())
            {
                return collection.Count > 0;
            }
        }

        /* Check if windows has any key installed other than MAK. True if MAK,else false */
        public static bool IsKeyMAK(Dictionary<string, string> activationStatusMessagetoMCS)
        {
            var scope = GetScope();

            // Only the first product with an installed key is examined, even if WMI returns
            // several.
            var queryLicenseType = new ObjectQuery("SELECT ProductKeyChannel FROM SoftwareLicensingProduct WHERE PartialProductKey!=null and ApplicationID = '" + windowsApplicationID + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, queryLicenseType);
            using (var collection = searcher.Get())
            {
                // The result is recorded by adding ProductKeyType to the caller's dictionary; Add
                // throws if that key is already present, so each dictionary can pass through here
                // only once.
                var product = collection?.OfType<ManagementObject>().FirstOrDefault();
                if (product != null)
                {
                    var keyChannel = product["ProductKeyChannel"]?.ToString();
                    // Exact, case-sensitive match: "Volume:MAK" adds MAK and returns true,
                    // "Volume:GVLK" adds KMS, and any other channel adds UNK.
                    if (keyChannel == "Volume:MAK")
                    {
                        activationStatusMessagetoMCS.Add("ProductKeyType", "MAK");
                        return true;
                    }
                    else if (keyChannel == "Volume:GVLK")
                    {
                        activationStatusMessagetoMCS.Add("ProductKeyType", "KMS");
                    }
                    else
                    {
                        activationStatusMessagetoMCS.Add("ProductKeyType", "UNK");
                    }
                }
                // Reached for KMS, unknown channels and when no keyed product exists; in that last
                // case no ProductKeyType is added.
                return false;
            }
        }

        /* https://docs.microsoft.com/en-us/windows/win32/wmisdk/example--managing-win32-logical-disks
         * https://docs.microsoft.com/en-us/powershell/module/cimcmdlets/get-ciminstance?view=powershell-5.1
        */

        /* To check if caller method is on machine deployed by MCS or PVS. True if MCS false if PVS */
        public static bool IsMachineMCSProvisioned()
        {
            // Forward-only enumeration is enough because the results are walked only once.
            var enumerationOptions = new EnumerationOptions { Rewindable = false };
            // This WMI namespace is on the local machine; any WMI error from the query below
            // reaches the caller, where InitiateActivationCommunicationProcess traces it and sends
            // no status.
            var desktopInfoScope = new ManagementScope("\\\\localhost\\Root\\Obrotro\\DesktopInformation");

            SelectQuery query = new SelectQuery("SELECT * FROM Obrotro_virtualDesktopInfo");
            var searcher = new ManagementObjectSearcher(desktopInfoScope, query, enumerationOptions);
            using (var queryCollection = searcher.Get())
            {
                foreach (var manObject in queryCollection)
                {
                    var provisioningType = manObject["ProvisioningType"]?.ToString();
                    // The first instance whose ProvisioningType equals this exact text decides;
                    // instances with a null type are skipped.
                    if (provisioningType == "MachineCreationServices")
                        return true;
                }
                return false;
            }
        }
        public static Dictionary<string, string> GetConfirmationIDFromBrokerAgentInfo(string persistantDataLocation)
        {
            // Returns null when the folder is empty or null, the file is missing, or reading or
            // parsing fails; the caller reads null as nothing to deposit.
            Dictionary<string, string> confirmationIDFromBrokerAgentInfo = null;

            try
            {
                if (!string.IsNullOrEmpty(persistantDataLocation))
                {
                    string filePath = Path.Combine(persistantDataLocation, makFileName);
                    if (File.Exists(filePath))
                    {
                        confirmationIDFromBrokerAgentInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginTrace.TraceObj.TraceErr($"Exception while Getting ConfirmationID from BrokerAgentInfo : {ex.ToString()}");
            }
            return confirmationIDFromBrokerAgentInfo;
        }

        public static Dictionary<string, string> GetMAKActivationParametersFromWindows()
        {
            // Stays empty when no keyed product is found, so the broker then gets an empty JSON
            // object.
            Dictionary<string, string> activationParameters = new Dictionary<string, string> { };

            var scope = GetScope();

            var query = new ObjectQuery("SELECT OfflineInstallationId,ProductKeyID FROM SoftwareLicensingProduct WHERE ApplicationID = '" + windowsApplicationID + "' and PartialProductKey!=null");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            using (var collection = searcher.Get())
            {
                // Only the first keyed product is read.
                var winObj = collection?.OfType<ManagementObject>().FirstOrDefault();
                if (winObj != null)
                {
                    /* Get Installation ID from Windows */
                    activationParameters["OfflineInstallationId"] = winObj["OfflineInstallationId"]?.ToString();
                    // A null WMI property is stored as a null value and not left out.
                    activationParameters["ProductKeyID"] = winObj["ProductKeyID"]?.ToString();
                }
                return activationParameters;
            }
        }

        /// <summary>
        /// Runs a WMI method on the single object that queryString selects, copying every
        /// wmiParameter entry into the method's input parameters by name; a null dictionary sends
        /// no inputs.
        /// </summary>
        public static void ExecuteMethod(ManagementScope scope, string queryString, string actionValue, Dictionary<string, string> wmiParameter)
        {
            var q = new ObjectQuery(queryString);

            using (var managementObjectSearcher = new ManagementObjectSearcher(scope, q))
            {
                using (var managementObjectCollection = managementObjectSearcher.Get())
                {
                    // Zero or several matches both throw; for example, an empty activation ID
                    // selects no product and the deposit fails here.
                    if (managementObjectCollection.Count != 1)
                    {
                        throw new ArgumentNullException("Value not found to enumerate");
                    }
                    ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectCollection.GetEnumerator();
                    // Safe to read Current without checking MoveNext, since the count was just
                    // confirmed to be one.
                    managementObjectEnumerator.MoveNext();
                    using (var mo = (ManagementObject)managementObjectEnumerator.Current)
                    {
                        using (var methodParameters = mo.GetMethodParameters(actionValue))
                        {
                            if (wmiParameter != null)
                            {
                                foreach (var keyval in wmiParameter)
                                {
                                    methodParameters[keyval.Key] = keyval.Value;
                                }
                            }

                            // Waits for the WMI call; its output parameters are not read.
                            mo.InvokeMethod(actionValue, methodParameters, null);
                        }
                    }
                }
            }
        }

        public static void ActivateWindowsWithConfirmationId(Dictionary<string, string> activationParameters)
        {
            // Stays empty if no keyed product is found, which makes the deposit query match
            // nothing and fail.
            var activationId = "";
            var scope = GetScope();

            var queryString = "SELECT * FROM SoftwareLicensingProduct WHERE ApplicationID = '" + windowsApplicationID + "' and PartialProductKey!=null";
            SelectQuery parameterQuery = new SelectQuery(queryString);
            ManagementObjectSearcher idSearcher = new ManagementObjectSearcher(scope, parameterQuery);
            using (var collectionIDSearch = idSearcher.Get())
            {
                // When several keyed products exist, the ID of the last one enumerated is used.
                foreach (var product in collectionIDSearch)
                {
                    var productId = product["ID"].ToString();
                    if (productId != null)
                        activationId = productId;
                }

                //https://docs.microsoft.com/en-us/windows/win32/wmisdk/wmi-reference
                var actionValue = "DepositOfflineConfirmationId";
                // The broker's dictionary goes to the deposit unchanged, so its keys must be the
                // method's input parameter names.
                queryString = "SELECT ID FROM SoftwareLicensingProduct WHERE ID = '" + activationId + "'";
                /* Deposit id */
                try
                {
                    ExecuteMethod(scope, queryString, actionValue, activationParameters);
                }
                catch (Exception e)
                {
                    PluginTrace.TraceObj.TraceErr($"Exception thrown while depositing the Confirmation ID. The exception is {e.ToString()}");
                    // Rethrown so RefreshLicenseStatus never runs after a failed deposit.
                    throw;
                }
                /* Activate windows */

                actionValue = "RefreshLicenseStatus";
                // ExecuteMethod needs this query to return exactly one licensing service object.
                queryString = "SELECT Version FROM SoftwareLicensingService";
                try
                {
                    /* Activate windows */
                    ExecuteMethod(scope, queryString, actionValue, null);
                }
                catch (Exception e)
                {
                    PluginTrace.TraceObj.TraceErr($"Exception thrown while refreshing the windows. exception is {e.ToString()}");
                    // Rethrown after tracing so callers see the refresh failure.
                    throw;
                }
            }
        }

        /* MAK activation communication with MCS broker.
         * Get installation ID(offline) and Product Key ID from Brokeragent.json
         * Get activation Id & Installation Id from MCS broker.
         */
        public static void InitiateActivationCommunicationProcess(string PersistentDataLocation)
        {
            try
            {
                // Inactive unless the activation check further down succeeds; IsKeyMAK may add
                // ProductKeyType to the same dictionary.
                Dictionary<string, string> activationStatusToMCS = new Dictionary<string, string>
                {
                    ["Status"] = "Inactive"
                };

                // Machines not provisioned this way send nothing at all.
                if (IsMachineMCSProvisioned())
                {
                    if (IsKeyMAK(activationStatusToMCS))
                    {
                        try
                        {
                            // Deposits the confirmation ID saved by an earlier
                            // DepositConfirmationIdAndActivate command, if there is one.
                            Dictionary<string, string> confirmationIDFromBrokerAgentInfo = GetConfirmationIDFromBrokerAgentInfo(PersistentDataLocation);
                            if (confirmationIDFromBrokerAgentInfo != null)
                            {
                                ActivateWindowsWithConfirmationId(confirmationIDFromBrokerAgentInfo);
                            }
                        }
                        catch (Exception exc)
                        {
                            // Deposit failures are swallowed so the activation status is still
                            // reported.
                            PluginTrace.TraceObj.TraceErr($"Exception e : {exc.ToString()}");
                        }
                    }

                    // Checked after any deposit, so a deposit that works here is already reported
                    // as Active. For example, a MAK key that activates yields
                    // {"Status":"Active","ProductKeyType":"MAK"}.
                    if (IsWindowsActivated())
                    {
                        activationStatusToMCS["Status"] = "Active";
                    }

                    /* MCS failover issue, keep sending the activation status from every MCS Plugin re-registration */
                    var message = JsonConvert.SerializeObject(activationStatusToMCS);

                    /* raise message to prelaunch App */
                    PluginCommandQueueMessage response = new PluginCommandQueueMessage("ActivationStatus", message);
                    // Sent on every launch that reaches this point, whether or not anything was
                    // deposited.
                    CommandQueue.SendMessageToBroker(response, false);
                }
            }
            catch (Exception e)
            {
                // Any WMI failure in the checks above ends up here, and no status is sent.
                PluginTrace.TraceObj.TraceErr($"Exception e : {e.ToString()}");
            }
        }
    }

}
