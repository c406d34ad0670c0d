// Stand-in for the integration platform's SDK (namespaces TIAPI.IntegrationToolSDK,
// TIAPI.StrongTypes and TIAPI). The platform is a host program and is not rebuilt here: these are
// the members the tool calls, with just enough behaviour for a host to run it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Schema;

using TIAPI.StrongTypes;

namespace TIAPI.IntegrationToolSDK
{
    /// <summary>
    /// The calls the host makes on a tool's runtime.
    /// </summary>
    public interface IRuntimeInitialise
    {
        void Initialise(IStoreEntry stepData, IStoreEntry globalData, IStatusUpdater statusUpdater, ILogger logger, IIterationCounter counter, IToolDebugger toolDebugger);
        void PostInitialise(INamespaceResolver namespaceResolver, IToolMemoryRuntime toolMemoryRuntime);
        ICustomData InputData { get; set; }
        void Run();
        ICustomData OutputData { get; }
        ICustomData ErrorData { get; }
        ICustomData Response { get; }
        int MessageCount { get; }
    }

    /// <summary>
    /// Called back by the translation for dynamic data.
    /// </summary>
    public interface IXmlTranslationCallback
    {
        bool ProcessDynamicData(System.Xml.XmlNodeList taskcentreObjectNodes, object taskcentreObject);
    }

    /// <summary>
    /// A store of named fields (step data, global data).
    /// </summary>
    public interface IStoreEntry
    {
        object GetField(string name);
    }

    public interface IStatusUpdater
    {
        void UpdateStepStatusProgress(StepStatus status, string text);
        void UpdateStepStatus(StepStatus status);
    }

    public interface ILogger
    {
        void LogEvent(LogEventType eventType, string text, int level);
    }

    public interface IIterationCounter
    {
        int SuccessCount { get; set; }
        int FailureCount { get; set; }
    }

    public interface INamespaceResolver
    {
    }

    public interface IToolDebugger
    {
    }

    public interface IToolMemoryRuntime
    {
    }

    public interface ICustomData
    {
    }

    /// <summary>
    /// A connection's fields, filled by the host.
    /// </summary>
    public class ConnectionProperties
    {
        private Dictionary<string, string> _fields = new Dictionary<string, string>();

        public void SetField(string name, string value)
        {
            _fields[name] = value;
        }

        public string GetField(string name)
        {
            string value;
            _fields.TryGetValue(name, out value);
            return value;
        }
    }

    /// <summary>
    /// One property of a request object.
    /// </summary>
    public class LinkedProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// One record of a request: the target object and its properties in order.
    /// </summary>
    public class RequestObject
    {
        public string TargetObject { get; set; }
        public List<LinkedProperty> LinkedProperties { get; set; }
    }

    /// <summary>
    /// Reads a request document: &lt;Request Operation="..."&gt; holding one element per request
    /// object, each holding one element per property; an empty element has a null Value.
    /// </summary>
    public class Request
    {
        public Request(string xml)
        {
            XElement root = XElement.Parse(xml);
            Operation = (string)root.Attribute("Operation");
            Objects = root.Elements().Select(o => new RequestObject
            {
                TargetObject = o.Name.LocalName,
                LinkedProperties = o.Elements().Select(p => new LinkedProperty { Name = p.Name.LocalName, Value = p.Value == "" ? null : p.Value }).ToList()
            }).ToList();
        }

        public string Operation { get; private set; }
        public List<RequestObject> Objects { get; private set; }
    }

    /// <summary>
    /// A response document: one ResponseObject per request object, in order.
    /// </summary>
    public class Response
    {
        private List<ResponseObject> _objects = new List<ResponseObject>();

        public string Operation { get; set; }

        /// <summary>
        /// Creates a response object and adds it to the response.
        /// </summary>
        public ResponseObject CreateResponseObject()
        {
            ResponseObject responseObject = new ResponseObject();
            _objects.Add(responseObject);
            return responseObject;
        }

        /// <summary>
        /// The response XML: &lt;Response Operation="..."&gt; with one &lt;ResponseObject&gt; each.
        /// </summary>
        public override string ToString()
        {
            return new XElement("Response", new XAttribute("Operation", Operation ?? ""), _objects.Select(o => o.Element)).ToString();
        }
    }

    /// <summary>
    /// Holds either data objects or one Error element.
    /// </summary>
    public class ResponseObject
    {
        internal XElement Element = new XElement("ResponseObject");

        public void SetErrorResponse(string source, string code, string message, string detail)
        {
            Element.Add(new XElement("Error",
                new XAttribute("Source", source ?? ""),
                new XAttribute("Code", code ?? ""),
                new XAttribute("Message", message ?? ""),
                detail == null ? null : new XAttribute("Detail", detail)));
        }

        /// <summary>
        /// Only creates the data object; AddDataObject adds it.
        /// </summary>
        public DataObject CreateDataObject(string name)
        {
            return new DataObject(name);
        }

        public void AddDataObject(DataObject dataObject)
        {
            Element.Add(dataObject.Element);
        }
    }

    /// <summary>
    /// A named object of property assignments and nested objects.
    /// </summary>
    public class DataObject
    {
        internal XElement Element;

        internal DataObject(string name)
        {
            Element = new XElement(name);
        }

        public void AddPropertyAssignment(string name, string value)
        {
            Element.Add(new XElement(name, value ?? ""));
        }

        public void AddDataObject(DataObject dataObject)
        {
            Element.Add(dataObject.Element);
        }
    }

    public static class XmlUtils
    {
        public static XmlSchema XmlSchemaFromString(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return XmlSchema.Read(reader, null);
            }
        }
    }

    /// <summary>
    /// Encrypts connection fields with AES under this stand-in's own key; the text is the IV and
    /// the cipher text in base 64.
    /// </summary>
    public static class Crutil
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("stand-in key of the host SDK 32b");

        public static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}

namespace TIAPI.StrongTypes
{
    public enum StepStatus
    {
        ssPartiallyCompleted,
        ssFailed,
        ssSuccessful
    }

    public enum LogEventType
    {
        ltInformation,
        ltWarning,
        ltError
    }

    public enum StepFailOptions
    {
        StepFails,
        StepTerminatesCurrentIteration
    }

    public enum TaskFailOptions
    {
        TaskFails,
        TaskTerminatesCurrentIteration
    }
}

namespace TIAPI
{
    /// <summary>
    /// XML data passed between steps, with its schema.
    /// </summary>
    public class TCXMLData2 : TIAPI.IntegrationToolSDK.ICustomData
    {
        public string OutputXML { get; set; }
        public string XmlSchema { get; set; }
    }

    public static class TCXMLData
    {
        public static object GetConfigField(string name, TIAPI.IntegrationToolSDK.IStoreEntry entry)
        {
            return entry.GetField(name);
        }
    }
}
