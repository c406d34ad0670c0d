using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;

using TIAPI;
using TIAPI.IntegrationToolSDK;
using TIAPI.StrongTypes;
using Tool.Operation_Processors;

namespace Example
{
    /// <summary>
    /// Named fields, as the host keeps step data and global data; a field it does not hold reads
    /// as null.
    /// </summary>
    public class StoreEntry : IStoreEntry
    {
        private Dictionary<string, object> _fields = new Dictionary<string, object>();

        public void SetField(string name, object value)
        {
            _fields[name] = value;
        }

        public object GetField(string name)
        {
            object value;
            _fields.TryGetValue(name, out value);
            return value;
        }
    }

    /// <summary>
    /// The host's status updater, logger and iteration counter: prints each event as it comes and
    /// keeps it in Events.
    /// </summary>
    public class HostCallbacks : IStatusUpdater, ILogger, IIterationCounter
    {
        public List<string> Events = new List<string>();

        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }

        public void UpdateStepStatusProgress(StepStatus status, string text)
        {
            Record("Status " + status + ": " + text);
        }

        public void UpdateStepStatus(StepStatus status)
        {
            Record("Status " + status);
        }

        public void LogEvent(LogEventType eventType, string text, int level)
        {
            Record("Log " + eventType + ": " + text);
        }

        private void Record(string line)
        {
            Events.Add(line);
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Does the host's part for one step: stores the step's data, creates the tool's runtime and
    /// runs it.
    /// </summary>
    public static class StepHost
    {
        /// <summary>
        /// The operation's input or output schema as the designer shows it; null for an unknown
        /// operation.
        /// </summary>
        public static string SchemaText(string operation, bool outputSchema)
        {
            XmlSchema schema;
            switch (operation)
            {
                case "SendMessage":
                    schema = new SendOperationProcessor().GetOperationSchema(outputSchema);
                    break;
                case "RetrieveMessages":
                    schema = new RetrieveMessagesOperationProcessor().GetOperationSchema(outputSchema);
                    break;
                case "RetrieveDelivery":
                    schema = new RetrieveDeliveryOperationProcessor().GetOperationSchema(outputSchema);
                    break;
                case "AckMessages":
                    schema = new AckMessagesOperationProcessor().GetOperationSchema(outputSchema);
                    break;
                default:
                    return null;
            }
            StringWriter writer = new StringWriter();
            schema.Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Runs the step that a step file describes; an exception of the runtime's Run is passed
        /// on.
        /// </summary>
        public static IRuntimeInitialise RunStep(XElement step, HostCallbacks host)
        {
            string operation = (string)step.Attribute("Operation");

            StoreEntry globalData = new StoreEntry();
            globalData.SetField("UseExtendedLogging", (bool?)step.Attribute("UseExtendedLogging") ?? false);
            if (step.Attribute("Username") != null)
            {
                // The connection form stores the credentials encrypted.
                ConnectionProperties connection = new ConnectionProperties();
                connection.SetField("Username", Crutil.Encrypt((string)step.Attribute("Username")));
                connection.SetField("Password", Crutil.Encrypt((string)step.Attribute("Password")));
                globalData.SetField("Connection", connection);
            }

            StoreEntry stepData = new StoreEntry();
            stepData.SetField("Operation", operation);
            stepData.SetField("ObjectName", "Message");
            stepData.SetField("StepFailOption", Option<StepFailOptions>(step, "StepFailOption"));
            stepData.SetField("TaskFailOption", Option<TaskFailOptions>(step, "TaskFailOption"));
            stepData.SetField("OutputSchema", SchemaText(operation, true));

            // The host finds the tool's runtime by its class name; the class is internal.
            Type runtimeType = typeof(SendOperationProcessor).Assembly.GetType("Tool.ToolRuntime", true);
            IRuntimeInitialise runtime = (IRuntimeInitialise)Activator.CreateInstance(runtimeType);
            runtime.Initialise(stepData, globalData, host, host, host, null);
            runtime.PostInitialise(null, null);
            runtime.InputData = new TCXMLData2 { OutputXML = step.Element("Input").ToString() };
            runtime.Run();
            return runtime;
        }

        /// <summary>
        /// A fail option named by the step's attribute; without one, the first member.
        /// </summary>
        private static T Option<T>(XElement step, string name)
        {
            string value = (string)step.Attribute(name);
            return value == null ? default(T) : (T)Enum.Parse(typeof(T), value);
        }
    }
}
