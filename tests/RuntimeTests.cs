/*
 * Drives each operation step through StepHost.RunStep with a HostCallbacks recorder, then checks
 * output XML, error XML, message counts and recorded host events. Each test points the
 * stub-directory environment variable at its own temporary folder. Gateway state therefore carries
 * from one Run call to the next within a test, so messages sent first can be retrieved or
 * acknowledged later, but it does not carry across tests. Because an environment variable is
 * shared by the whole process, the assembly attribute turns off parallel test runs. Message ids
 * are expected to count from 1 in each fresh folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Example;
using TIAPI;
using TIAPI.IntegrationToolSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tool.Tests
{
    /// <summary>
    /// The runtime's jobs, run through ToolRuntime as the example host runs them, each test with
    /// its own gateway folder.
    /// </summary>
    public class RuntimeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a new Guid and its
        /// own folder; the folder only appears once a step reaches the gateway.
        /// </summary>
        private string _gateway = Path.Combine(Path.GetTempPath(), "toucantext-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Replaced on every Run, so assertions on _host see only the most recent step's callbacks.
        /// </summary>
        private HostCallbacks _host;

        /// <summary>
        /// Set in the constructor so that it is in place before any Run in the test.
        /// </summary>
        public RuntimeTests()
        {
            Environment.SetEnvironmentVariable("TOUCANTEXT_STUB_DIR", _gateway);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TOUCANTEXT_STUB_DIR", null);
            // The check is needed because a test that fails before any request never creates the
            // folder; the delete is recursive so nested gateway files go too.
            if (Directory.Exists(_gateway))
            {
                Directory.Delete(_gateway, true);
            }
        }

        /// <summary>
        /// Runs one step of user "alice"; attributes may add fail options or replace the
        /// connection.
        /// </summary>
        private IRuntimeInitialise Run(string operation, string records, string attributes = "Username='alice' Password='secret'")
        {
            _host = new HostCallbacks();
            // The attributes and records are pasted in as raw XML text. They must already be
            // well-formed, and the records end up inside the step's Input element.
            XElement step = XElement.Parse("<Step Operation='" + operation + "' " + attributes + "><Input>" + records + "</Input></Step>");
            return StepHost.RunStep(step, _host);
        }

        /// <summary>
        /// Builds one SendMessage input record whose outer element and text field are both named
        /// Message; an empty deliveryReceipt still emits an empty DeliveryReceipt element.
        /// </summary>
        private static string Send(string destination, string text, string deliveryReceipt = "")
        {
            return "<Message><SupplementaryReference>ref</SupplementaryReference><SourceAddress>+441000</SourceAddress><DestinationAddress>"
                + destination + "</DestinationAddress><Message>" + text + "</Message><DeliveryReceipt>" + deliveryReceipt + "</DeliveryReceipt></Message>";
        }

        private static string Retrieve(string maxMessageCount, string destination = "")
        {
            // An empty destination gives an empty DestinationAddress element, which the tests
            // treat as no filter; SupplementaryReference and AcknowledgeMessages are always empty.
            return "<Message><SupplementaryReference /><MaxMessageCount>" + maxMessageCount
                + "</MaxMessageCount><AcknowledgeMessages /><DestinationAddress>" + destination + "</DestinationAddress></Message>";
        }

        /// <summary>A retrieve record that leaves out every optional field.</summary>
        private const string BareRetrieve = "<Message><MaxMessageCount>10</MaxMessageCount></Message>";

        private static XElement Output(IRuntimeInitialise runtime)
        {
            // Both helpers cast the runtime's data objects to TCXMLData2 and parse OutputXML as a
            // single XML document.
            return XElement.Parse(((TCXMLData2)runtime.OutputData).OutputXML);
        }

        private static XElement Errors(IRuntimeInitialise runtime)
        {
            return XElement.Parse(((TCXMLData2)runtime.ErrorData).OutputXML);
        }

        private static string[] Values(IRuntimeInitialise runtime, string field)
        {
            // Collects every descendant with that name in document order, so array comparisons
            // also check order.
            return Output(runtime).Descendants(field).Select(e => e.Value).ToArray();
        }

        [Fact]
        public void SendMessageGivesMessageIdAndBalance()
        {
            // The second record carries only DestinationAddress and Message, showing that the
            // optional fields may be left out; Element returns only the first output message, so
            // the id and balance checked belong to the first send.
            IRuntimeInitialise runtime = Run("SendMessage", Send("+44 7700 900123", "Hello")
                + "<Message><DestinationAddress>+4401</DestinationAddress><Message>Only the required fields</Message></Message>");

            XElement message = Output(runtime).Element("Message");
            Assert.Equal("1", (string)message.Element("MessageId"));
            Assert.Equal("99", (string)message.Element("Balance"));
            Assert.Equal(2, runtime.MessageCount);
            Assert.Equal(2, _host.SuccessCount);
            Assert.Equal("Status ssSuccessful: Complete", _host.Events.Last(e => e.StartsWith("Status")));
        }

        [Fact]
        public void RetrieveMessagesKeepsToMaxMessageCountAndDestination()
        {
            Run("SendMessage", Send("+4402", "To B") + Send("+4401", "First to A") + Send("+4401", "Second to A"));

            // With MaxMessageCount 1 and a destination filter, only the earlier of the two
            // messages to that address is expected, in send order.
            IRuntimeInitialise runtime = Run("RetrieveMessages", Retrieve("1", "+4401"));

            Assert.Equal(new[] { "First to A" }, Values(runtime, "MessageContents"));
            Assert.Equal(1, runtime.MessageCount);
            // Without a filter and with a limit of 10, all three sends come back in send order,
            // and retrieving did not remove them.
            Assert.Equal(new[] { "To B", "First to A", "Second to A" }, Values(Run("RetrieveMessages", Retrieve("10")), "MessageContents"));
            Assert.Equal(3, Run("RetrieveMessages", BareRetrieve).MessageCount);
        }

        [Fact]
        public void RetrieveDeliveryPointsAtTheSentMessage()
        {
            // Only the second send asks for a receipt. Its MessageId is 2, so the delivery
            // record's OriginalMessageId is 2 and its SourceAddress is that message's destination.
            Run("SendMessage", Send("+4401", "No receipt") + Send("+4402", "With receipt", "True"));

            IRuntimeInitialise runtime = Run("RetrieveDelivery", Retrieve("10"));

            Assert.Equal(new[] { "2" }, Values(runtime, "OriginalMessageId"));
            Assert.Equal(new[] { "+4402" }, Values(runtime, "SourceAddress"));
            // A second retrieve still returns the same receipt, so retrieving deliveries does not
            // consume them.
            Assert.Equal(new[] { "2" }, Values(Run("RetrieveDelivery", BareRetrieve), "OriginalMessageId"));
        }

        [Fact]
        public void AckMessagesRemovesTheAcknowledgedIds()
        {
            Run("SendMessage", Send("+4401", "One") + Send("+4401", "Two"));

            // Only id 1 exists, so the output lists just 1 and AckCount is 1; the unknown 99 is
            // left out of both.
            IRuntimeInitialise runtime = Run("AckMessages", "<Message><SupplementaryReference /><MbStorageId>1</MbStorageId><MbStorageId>99</MbStorageId></Message>");

            Assert.Equal(new[] { "1" }, Values(runtime, "MbStorageId"));
            Assert.Equal(new[] { "1" }, Values(runtime, "AckCount"));
            Assert.Equal(new[] { "Two" }, Values(Run("RetrieveMessages", Retrieve("10")), "MessageContents"));
            // Acknowledging the remaining id 2 with a record that has no SupplementaryReference
            // still counts 1.
            Assert.Equal(new[] { "1" }, Values(Run("AckMessages", "<Message><MbStorageId>2</MbStorageId></Message>"), "AckCount"));
        }

        [Fact]
        public void StepTerminatesCurrentIterationRecordsTheErrorAndGoesOn()
        {
            // "abc" fails destination validation. Under StepTerminatesCurrentIteration the bad
            // record counts as one failure, gets one warning log and an error record with code 1,
            // and the next record is still sent.
            IRuntimeInitialise runtime = Run("SendMessage", Send("abc", "Bad") + Send("+4401", "Good"),
                "Username='alice' Password='secret' StepFailOption='StepTerminatesCurrentIteration'");

            Assert.Equal(1, _host.SuccessCount);
            Assert.Equal(1, _host.FailureCount);
            Assert.Single(_host.Events, e => e.StartsWith("Log ltWarning"));
            Assert.Equal(new[] { "Good" }, Values(Run("RetrieveMessages", Retrieve("10")), "MessageContents"));
            XElement failed = Errors(runtime).Elements("Message").Single();
            Assert.Equal("abc", (string)failed.Element("DestinationAddress"));
            Assert.Equal("1", (string)failed.Element("Error").Attribute("Code"));
            Assert.StartsWith("Invalid destination address.", (string)failed.Element("Error").Attribute("Message"));
        }

        [Fact]
        public void TaskTerminatesCurrentIterationFailsTheStepWithoutThrowing()
        {
            // Under TaskTerminatesCurrentIteration the valid first record is not counted as a
            // success: the whole step is reported failed with the validation message, yet Run
            // returns normally.
            Run("SendMessage", Send("+4401", "Good") + Send("abc", "Bad"),
                "Username='alice' Password='secret' TaskFailOption='TaskTerminatesCurrentIteration'");

            Assert.Equal(0, _host.SuccessCount);
            Assert.Equal(1, _host.FailureCount);
            Assert.StartsWith("Status ssFailed: Invalid destination address.", _host.Events.Last(e => e.StartsWith("Status")));
        }

        [Fact]
        public void WithoutAFailOptionRunThrows()
        {
            // With no fail option, Assert.Throws needs exactly Exception, not a subtype, carrying
            // the validation message; the last host event is then the bare "Status ssFailed".
            Exception error = Assert.Throws<Exception>(() => Run("SendMessage", Send("abc", "Bad")));

            Assert.StartsWith("Invalid destination address.", error.Message);
            Assert.Equal("Status ssFailed", _host.Events.Last());
        }

        [Fact]
        public void AStepWithoutAConnectionFailsBeforeAnyRequest()
        {
            // The attributes are replaced outright, so there is no Username or Password. Even with
            // extended logging on, no request is logged and the gateway folder is never created.
            Exception error = Assert.Throws<Exception>(() => Run("SendMessage", Send("+4401", "Hello"), "UseExtendedLogging='true'"));

            Assert.Equal("Cannot find connection, re-configure connection and try again", error.Message);
            Assert.DoesNotContain(_host.Events, e => e.Contains("Request :"));
            Assert.False(Directory.Exists(_gateway));
        }

        [Fact]
        public void BadInputFieldsGiveTheirOwnErrorDescriptions()
        {
            const string Options = "Username='alice' Password='secret' StepFailOption='StepTerminatesCurrentIteration'";

            // EndsWith is used because each field's description comes after a leading message;
            // "ten" and "yes" fail the integer and boolean checks.
            IRuntimeInitialise retrieve = Run("RetrieveMessages", Retrieve("ten"), Options);
            Assert.EndsWith(" The MaxMessageCount must be an integer.", (string)Errors(retrieve).Descendants("Error").Single().Attribute("Message"));

            IRuntimeInitialise send = Run("SendMessage", Send("+4401", "Hello", "yes"), Options);
            Assert.EndsWith(" The DeliveryReceipt must be a boolean.", (string)Errors(send).Descendants("Error").Single().Attribute("Message"));
        }

        [Fact]
        public void AGatewayRefusalCarriesItsStatusCodeAndText()
        {
            // A send with the right password runs first, so the later send with a wrong password
            // reaches a gateway that already has state.
            Run("SendMessage", Send("+4401", "Opens the account"));

            IRuntimeInitialise runtime = Run("SendMessage", Send("+4401", "Hello"),
                "Username='alice' Password='wrong' StepFailOption='StepTerminatesCurrentIteration'");

            XElement error = Errors(runtime).Descendants("Error").Single();
            Assert.Equal("401", (string)error.Attribute("Code"));
            // The expected message joins the error text and the gateway's description with a
            // space, unlike the colon used when IntegrationToolException is built from an
            // IntegrationError.
            Assert.Equal("Failed to send message Invalid username or password.", (string)error.Attribute("Message"));
        }
    }
}
