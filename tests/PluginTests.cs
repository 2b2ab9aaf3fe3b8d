/*
 * Drives one started plugin through the stub broker agent and a JSON machine description. Commands
 * go in through CommandQueue.ProcessSynchronousMessages, and everything the plugin sends to the
 * broker comes back through the MessageSentToBroker event into a shared list. The static
 * constructor runs once before any test and the instance constructor before each one, resetting
 * the captured messages, the persistent folder and the machine file. The list, the folder, the
 * WMI_REPOSITORY environment variable and a registry value are all process-wide, which is why the
 * assembly turns off test parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.Cds.BrokerAgent;
using Obrotro.Cds.CommandQueueInterface;
using Obrotro.Cds.MachineCreationServicesPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.Cds.MachineCreationServicesPlugin.Tests
{
    /* Plays the broker agent as the example host does: one plugin, started once for the process. */
    public class PluginTests
    {
        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE whose AzureArcOnboarding value the tests set and
        /// remove; writing it needs rights to HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string ToggleKey = @"SYSTEM\CurrentControlSet\Control\Obrotro";
        /// <summary>
        /// A fresh GUID per test process, so separate runs never share persisted files.
        /// </summary>
        private static readonly string persistentFolder = Path.Combine(Path.GetTempPath(), "mcs-tests-" + Guid.NewGuid());
        /// <summary>
        /// A sibling path of the folder rather than a file inside it, so the per-test cleanup that
        /// empties the folder leaves the machine file alone.
        /// </summary>
        private static readonly string machineFile = persistentFolder + "-machine.json";
        /// <summary>
        /// Every message the plugin sends to the broker, with its flag, in arrival order, guarded
        /// by locking the list itself.
        /// </summary>
        private static readonly List<(PluginCommandQueueMessage Message, bool Flag)> sent = new List<(PluginCommandQueueMessage, bool)>();

        /// <summary>
        /// The location is set and the capture handler attached before StartPlugin, so anything the
        /// plugin sends while starting is also recorded; the plugin is never stopped.
        /// </summary>
        static PluginTests()
        {
            Directory.CreateDirectory(persistentFolder);
            AgentSupportMethods.PersistentDataLocation = persistentFolder;
            CommandQueue.MessageSentToBroker += (message, flag) =>
            {
                lock (sent)
                {
                    sent.Add((message, flag));
                }
            };
            new VdaPlugin().StartPlugin();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the shared state: captured
        /// messages, files left in the persistent folder (the identity error and activation files
        /// that other tests write), and the machine file's default values.
        /// </summary>
        public PluginTests()
        {
            lock (sent)
            {
                sent.Clear();
            }
            foreach (var file in Directory.GetFiles(persistentFolder))
            {
                File.Delete(file);
            }
            UseMachine();
        }

        /// <summary>
        /// The defaults describe a MachineCreationServices machine with a Volume:MAK key,
        /// LicenseStatus 0 and a key installed. Passing keyed false omits PartialProductKey
        /// entirely rather than setting it to null. The stub reads the file on every query, so
        /// calling this partway through a test changes what the next command sees.
        /// </summary>
        private static void UseMachine(string provisioningType = "MachineCreationServices", string channel = "Volume:MAK", int licenseStatus = 0, bool keyed = true)
        {
            var product = new JObject
            {
                ["ApplicationID"] = "55c92734-d682-4d71-983e-d6ec3f16059f",
                ["ID"] = "product-1",
                ["ProductKeyChannel"] = channel,
                ["LicenseStatus"] = licenseStatus,
                ["OfflineInstallationId"] = "406316958",
                ["ProductKeyID"] = "00330-80000"
            };
            if (keyed)
            {
                product["PartialProductKey"] = "7CFBY";
            }
            var machine = new JObject
            {
                [@"root\cimv2"] = new JObject
                {
                    ["SoftwareLicensingProduct"] = new JArray(product),
                    ["SoftwareLicensingService"] = new JArray(new JObject { ["Version"] = "10.0" })
                },
                [@"root\Obrotro\DesktopInformation"] = new JObject
                {
                    ["Obrotro_virtualDesktopInfo"] = new JArray(new JObject { ["ProvisioningType"] = provisioningType })
                }
            };
            File.WriteAllText(machineFile, machine.ToString());
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", machineFile);
        }

        private static PluginSynchronousMessageResponse Send(string commandName, string json = "")
        {
            var answers = CommandQueue.ProcessSynchronousMessages(new PluginSynchronousMessageList
            {
                MessageList = new List<PluginSynchronousMessage>
                {
                    new PluginSynchronousMessage { CommandName = commandName, Message = Encoding.UTF8.GetBytes(json) }
                }
            });
            // Fails the test unless exactly one response comes back for the one message sent.
            return Assert.Single(answers.ResponseList);
        }

        private static Dictionary<string, string> Json(string text)
        {
            // Compares bodies as key/value maps, so key order and whitespace do not affect the
            // asserts.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
        }

        private static Dictionary<string, string> Json(byte[] message)
        {
            return Json(Encoding.UTF8.GetString(message));
        }

        private static List<(PluginCommandQueueMessage Message, bool Flag)> Sent()
        {
            lock (sent)
            {
                // Returns a copy so the asserts see a fixed snapshot while the handler may still
                // be adding messages.
                return sent.ToList();
            }
        }

        [Fact]
        public void VdaRegisteredSendsActivationIdentityAndAzureArcStatusOnce()
        {
            File.WriteAllText(Path.Combine(persistentFolder, "MachineIdentityError"), "machine identity lost");
            File.WriteAllText(Path.Combine(persistentFolder, "MultipleActivationKeyInformation.json"),
                "{\"InstallationId\":\"406316958\",\"ConfirmationId\":\"123456\"}");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ToggleKey, "AzureArcOnboarding", "1");
            try
            {
                // The unregistered event comes first and a second registered event repeats the
                // first; the exact three-message asserts below show that neither adds messages.
                SessionNotifications.RaiseRegistrationEvent(PluginRegistrationEvent.VdaUnregistered);
                SessionNotifications.RaiseRegistrationEvent(PluginRegistrationEvent.VdaRegistered);
                SessionNotifications.RaiseRegistrationEvent(PluginRegistrationEvent.VdaRegistered);
                // Polls every 100 ms for up to 30 s (300 × 100 ms) until three messages arrive. It
                // then waits 300 ms more, so a late extra message would break the exact-sequence
                // asserts.
                for (int wait = 0; wait < 300 && Sent().Count < 3; wait++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(300);
            }
            finally
            {
                // Removes the toggle even if the waiting throws, so the test that expects nothing
                // to be sent never sees it.
                Registry.LocalMachine.OpenSubKey(ToggleKey, true).DeleteValue("AzureArcOnboarding");
            }

            var messages = Sent();
            Assert.Equal(new[] { "ActivationStatus", "IdentityCheckAlert", "RequestAzureArcOnboarding" }, messages.Select(m => m.Message.Name));
            // Only the Azure Arc request carries flag true.
            Assert.Equal(new[] { false, false, true }, messages.Select(m => m.Flag));
            // The default machine, Volume:MAK with LicenseStatus 0, gives MAK and Inactive; the
            // identity alert carries the error file's text as its Status.
            Assert.Equal(new Dictionary<string, string> { ["ProductKeyType"] = "MAK", ["Status"] = "Inactive" }, Json(messages[0].Message.Message));
            Assert.Equal(new Dictionary<string, string> { ["Status"] = "machine identity lost" }, Json(messages[1].Message.Message));
            var azureArcStatus = Json(messages[2].Message.Message);
            Assert.Equal("Unknown", azureArcStatus["Status"]);
            Assert.NotEmpty(azureArcStatus["Message"]);
        }

        [Fact]
        public void NoIdentityErrorFileOrAzureArcToggleSendsNothing()
        {
            // OpenSubKey gives null when the key is absent, which the ?. covers, and false makes
            // DeleteValue ignore a missing value.
            Registry.LocalMachine.OpenSubKey(ToggleKey, true)?.DeleteValue("AzureArcOnboarding", false);

            // Calls the plugin's triggers directly, without a registration event. With neither the
            // error file (cleared by the constructor) nor the toggle, nothing reaches the broker.
            IdentityCheck.IdentityCheckInitiationTrigger(persistentFolder);
            AzureArcOnboarding.InitiateAzureArcOnboardingProcess();

            Assert.Empty(Sent());
        }

        /// <summary>
        /// Rows: a ProvisioningServices machine sends no message at all, Volume:GVLK with status 0
        /// gives KMS and Inactive, and Retail with status 1 gives UNK and Active.
        /// </summary>
        [Theory]
        [InlineData("ProvisioningServices", "Volume:MAK", 0, null)]
        [InlineData("MachineCreationServices", "Volume:GVLK", 0, "{\"ProductKeyType\":\"KMS\",\"Status\":\"Inactive\"}")]
        [InlineData("MachineCreationServices", "Retail", 1, "{\"ProductKeyType\":\"UNK\",\"Status\":\"Active\"}")]
        public void ActivationStatusFollowsProvisioningKeyChannelAndLicenseStatus(string provisioningType, string channel, int licenseStatus, string expected)
        {
            UseMachine(provisioningType, channel, licenseStatus);

            MultipleActivationKey.InitiateActivationCommunicationProcess(persistentFolder);

            var messages = Sent();
            if (expected == null)
            {
                Assert.Empty(messages);
            }
            else
            {
                Assert.Equal("ActivationStatus", Assert.Single(messages).Message.Name);
                Assert.Equal(Json(expected), Json(messages[0].Message.Message));
            }
        }

        [Fact]
        public void GetActivationParametersAnswersTheKeyedProduct()
        {
            // The default machine has a key installed, so its installation ID and product key ID
            // come back.
            var answer = Send("GetActivationParameters");
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Success, answer.Status);
            Assert.Equal(new Dictionary<string, string> { ["OfflineInstallationId"] = "406316958", ["ProductKeyID"] = "00330-80000" }, Json(answer.Message));

            // Without PartialProductKey the answer is still Success, but with an empty object.
            UseMachine(keyed: false);
            answer = Send("GetActivationParameters");
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Success, answer.Status);
            Assert.Equal("{}", Encoding.UTF8.GetString(answer.Message));
        }

        [Fact]
        public void DepositConfirmationIdSavesTheParametersAndReportsTheRefusal()
        {
            var parameters = "{\"InstallationId\":\"406316958\",\"ConfirmationId\":\"123456\"}";

            // The stub's InvokeMethod always refuses the deposit, so the answer is Error with the
            // refusal text in Status, yet the parameters are still written to the persistent
            // folder.
            var answer = Send("DepositConfirmationIdAndActivate", parameters);

            Assert.Equal(PluginSynchronousMessageSuccessStatus.Error, answer.Status);
            Assert.Contains("refused", Json(answer.Message)["Status"]);
            Assert.Equal(Json(parameters), Json(File.ReadAllText(Path.Combine(persistentFolder, "MultipleActivationKeyInformation.json"))));

            UseMachine(keyed: false);
            // On a machine without a key installed, the error text is about enumeration instead.
            answer = Send("DepositConfirmationIdAndActivate", parameters);
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Error, answer.Status);
            Assert.Contains("Value not found to enumerate", Json(answer.Message)["Status"]);

            // A JSON array where an object is expected puts the JsonSerializationException text in
            // Status.
            answer = Send("DepositConfirmationIdAndActivate", "[\"123456\"]");
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Error, answer.Status);
            Assert.Contains("JsonSerializationException", Json(answer.Message)["Status"]);
        }

        [Fact]
        public void StartAzureArcOnboardingWithItsOwnCommandNameFailsBeforeThePipe()
        {
            // A CommandName inside the body that differs from the command gives Error, a non-empty
            // ErrorMessage and Status Unknown.
            var answer = Send("StartAzureArcOnboarding", "{\"CommandName\":\"Other\"}");

            Assert.Equal(PluginSynchronousMessageSuccessStatus.Error, answer.Status);
            Assert.NotEmpty(answer.ErrorMessage);
            Assert.Equal(new Dictionary<string, string> { ["Status"] = "Unknown" }, Json(answer.Message));
        }

        [Fact]
        public void UnknownCommandIsInvalid()
        {
            // A name the plugin does not handle gives InvalidCommand with an empty JSON object as
            // the body.
            var answer = Send("NoSuchCommand");

            Assert.Equal(PluginSynchronousMessageSuccessStatus.InvalidCommand, answer.Status);
            Assert.Equal("{}", Encoding.UTF8.GetString(answer.Message));
        }
    }
}
