// Stand-in for the platform's connector runtime library (namespace FennoRen): it reads a step's
// data, translates the step's input XML into a request document and turns the response into the
// step's output and error data. Part of the host platform, which is not rebuilt here.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using TIAPI;
using TIAPI.IntegrationToolSDK;
using TIAPI.StrongTypes;

namespace FennoRen
{
    /// <summary>
    /// What a step needs at run time: its connection (null when it has none), object, operation
    /// and input.
    /// </summary>
    public class RuntimeStepData
    {
        public ConnectionProperties ConnectionSettings { get; set; }
        public string ObjectName { get; set; }
        public bool IsMultipleTransactions { get; set; }
        public string Operation { get; set; }
        public string InputXml { get; set; }
    }

    public static class ConnectorRuntime
    {
        /// <summary>
        /// Reads the connection the host keeps in global data under "Connection", the object name
        /// and operation from step data, and the input XML. The seed is not used.
        /// </summary>
        public static RuntimeStepData SetupStepData(IStoreEntry globalData, IStoreEntry stepData, ICustomData inputData, INamespaceResolver namespaceResolver, string seed)
        {
            return new RuntimeStepData
            {
                ConnectionSettings = globalData.GetField("Connection") as ConnectionProperties,
                ObjectName = (string)stepData.GetField("ObjectName"),
                Operation = (string)stepData.GetField("Operation"),
                InputXml = ((TCXMLData2)inputData).OutputXML
            };
        }

        /// <summary>
        /// Builds &lt;Request Operation="..."&gt; with one object, named by the object name, for
        /// each record of the input and one property for each field of the record, in order.
        /// </summary>
        public static XmlDocument PerformRuntimeTranslation(RuntimeStepData stepData, ILogger logger, INamespaceResolver namespaceResolver, IXmlTranslationCallback callback)
        {
            XElement request = new XElement("Request",
                new XAttribute("Operation", stepData.Operation),
                XElement.Parse(stepData.InputXml).Elements().Select(record => new XElement(stepData.ObjectName,
                    record.Elements().Select(field => new XElement(field.Name.LocalName, field.Value)))));
            XmlDocument requestDoc = new XmlDocument();
            requestDoc.LoadXml(request.ToString());
            if (logger != null)
            {
                logger.LogEvent(LogEventType.ltInformation, "Request : \r\n" + requestDoc.OuterXml, -1);
            }
            return requestDoc;
        }

        /// <summary>
        /// Every data object of the response, nested ones kept, under one Output root.
        /// </summary>
        public static string GenerateOutputDataXML(string objectName, string responseXml)
        {
            return new XElement("Output", XElement.Parse(responseXml).Elements("ResponseObject").Elements().Where(e => e.Name != "Error")).ToString();
        }

        /// <summary>
        /// For each response object holding an error, the request object at the same position with
        /// its properties and the Error (source, code and message), under one Errors root.
        /// </summary>
        public static string GenerateErrorDataXML(IStoreEntry stepData, string requestXml, string responseXml)
        {
            List<XElement> requests = XElement.Parse(requestXml).Elements().ToList();
            List<XElement> responses = XElement.Parse(responseXml).Elements("ResponseObject").ToList();
            XElement errors = new XElement("Errors");
            for (int i = 0; i < responses.Count; i++)
            {
                XElement error = responses[i].Element("Error");
                if (error != null)
                {
                    errors.Add(new XElement(requests[i].Name, requests[i].Elements(), error));
                }
            }
            return errors.ToString();
        }
    }
}
