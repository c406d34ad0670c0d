/*
 * Runs one step for the integration host. Initialise and PostInitialise store host services, and
 * Run translates the step's input into a request document, processes it and publishes output,
 * error and response XML. ProcessRequests handles each request object in turn, and ProcessRequest
 * dispatches it by operation name to an operation processor, summing the returned counts into
 * MessageCount. Step fail options decide whether a failed object becomes an error response or
 * aborts the run; task fail options decide whether Run swallows that failure or rethrows it.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Resources;
using System.Xml;

using FennoRen;
using TIAPI;
using TIAPI.IntegrationToolSDK;
using TIAPI.StrongTypes;
using Tool.ExceptionClasses;
using Tool.Operation_Processors;


namespace Tool
{
    /// <summary> 
    /// Tool Runtime
    /// </summary>
    /// <remarks>The Runtime should implement the methods defined in this class. See the TIAPI.Integration Tool SDK for details</remarks>
    [Guid("0E19E5F5-7165-3B7D-91FB-EC8B7F403B15")]
    class ToolRuntime : IRuntimeInitialise, IXmlTranslationCallback
    {
        /// <summary>
        /// Host services stored by Initialise. Run and ProcessRequests call them without null
        /// checks, so Initialise has to run before Run.
        /// </summary>
        IStoreEntry _stepData;
        IStoreEntry _globalData;
        IStatusUpdater _statusUpdater;
        ILogger _logger;
        IIterationCounter _counter;
        INamespaceResolver _namespaceResolver;
        ICustomData _inputData;
        string _outputXmlStringData;
        string _errorXmlStringData;
        string _responseXmlStringData;
        /// <summary>
        /// Total of the counts returned by operation processors. Run does not reset it, so repeated
        /// runs on one instance keep adding to it.
        /// </summary>
        int _messageCount = 0;
        // ToolRuntime specific data
        StepFailOptions _stepFailOptions;
        /// <summary>
        /// Read from step data in Run together with _stepFailOptions. Until then both hold their
        /// enum's default value, which also decides the branch taken in Run's catch if a failure
        /// comes earlier.
        /// </summary>
        TaskFailOptions _taskFailOptions;
        /// <summary>
        /// Created with the instance, so OutputData, ErrorData and Response never return null,
        /// though their XML is set only when Run gets through processing.
        /// </summary>
        TCXMLData2 _outputData = new TCXMLData2();
        TCXMLData2 _errorData = new TCXMLData2();
        TCXMLData2 _responseData = new TCXMLData2();

        /// <summary> Initialise </summary>
        public void Initialise(
            IStoreEntry stepData,
            IStoreEntry globalData,
            IStatusUpdater statusUpdater,
            ILogger logger,
            IIterationCounter counter,
            IToolDebugger toolDebugger)
        {
            _stepData = stepData;
            _globalData = globalData;
            _statusUpdater = statusUpdater;
            _logger = logger;
            _counter = counter;
        }

        /// <summary> PostInitialise </summary>
        public void PostInitialise(INamespaceResolver namespaceResolver, IToolMemoryRuntime toolMemoryRuntime)
        {
            _namespaceResolver = namespaceResolver;
        }

        /// <summary> Main process to run the tool requests </summary>
        private string ProcessRequests(ConnectionProperties connectionProperties, string objectName, string requestXml, bool batch)
        {
            // All objects share one operation, which is taken from the request document and copied
            // onto the response.
            Request request = new Request(requestXml);
            Response response = new Response();
            response.Operation = request.Operation;
            bool bRequestFailed = false;

            foreach (RequestObject requestObject in request.Objects)
            {
                // Each request object gets its own response object before processing, so a failure
                // is recorded against the object that caused it.
                ResponseObject respObject = response.CreateResponseObject();
                try
                {
                    ProcessRequest(request, connectionProperties, requestObject, respObject);
                    // Success is counted for any object whose processor returns, including an
                    // unmatched operation that does nothing.
                    _counter.SuccessCount++;
                }
                catch (IntegrationToolException exception)
                {
                    // Only IntegrationToolException is handled here. Other exceptions leave the
                    // loop, are not counted as failures and reach Run's catch.
                    _counter.FailureCount++;
                    if (_stepFailOptions == StepFailOptions.StepTerminatesCurrentIteration)
                    {
                        // The message and description are joined with a space, for example a
                        // FormatException's text followed by "The MaxMessageCount must be an
                        // integer.", and processing moves on to the next object.
                        respObject.SetErrorResponse(exception.ErrorSource, exception.ErrorCode.ToString(), exception.ErrorMessage + " " + exception.ErrorDescription, null);
                        bRequestFailed = true;
                    }
                    else
                    {
                        // Any other step fail option stops at the first failed object. The plain
                        // Exception drops the error code and skips the remaining objects.
                        throw new Exception(exception.ErrorMessage + " " + exception.ErrorDescription);
                    }
                }
            }
            if (bRequestFailed)
            {
                // Logged once, after all objects, if at least one was turned into an error
                // response.
                _logger.LogEvent(LogEventType.ltWarning, "One or more requests failed processing, see Error XML for details", 1);
            }
            return response.ToString();
        }

        /// <summary>Convert the request in to a response </summary>
        private void ProcessRequest(Request request, ConnectionProperties connectionProperties, RequestObject requestObject, ResponseObject responseObject)
        {

            int resCount = 0;
            // Operation names must match exactly. An unmatched name falls to default, leaves
            // resCount at 0 and adds no data to that object's response.
            switch (request.Operation)
            {
                case "SendMessage":
                    SendOperationProcessor sendProcessor = new SendOperationProcessor();
                    resCount = sendProcessor.PerformSend(connectionProperties, requestObject, responseObject);
                    break;
                case "RetrieveMessages":
                    RetrieveMessagesOperationProcessor retrieveMessagesProcessor = new RetrieveMessagesOperationProcessor();
                    resCount = retrieveMessagesProcessor.PerformRetrieve(connectionProperties, requestObject, responseObject);
                    break;
                case "RetrieveDelivery":
                    RetrieveDeliveryOperationProcessor retrieveDeliveryProcessor = new RetrieveDeliveryOperationProcessor();
                    resCount = retrieveDeliveryProcessor.PerformRetrieve(connectionProperties, requestObject, responseObject);
                    break;
                case "AckMessages":
                    AckMessagesOperationProcessor ackMessagesProcessor = new AckMessagesOperationProcessor();
                    resCount = ackMessagesProcessor.ProcessRequest(connectionProperties, requestObject, responseObject);
                    break;
                default:
                    break;
            }
            // For example, RetrieveMessages objects returning 3 and 2 raise the total by 5, while
            // AckMessages adds 0.
            _messageCount = _messageCount + resCount;
        }

        /// <summary> Primary running processing. All the work is done here </summary>
        public void Run()
        {
            try
            {
                // step start processing
                _logger.LogEvent(LogEventType.ltInformation, "Step Started", 0);
                _statusUpdater.UpdateStepStatusProgress(StepStatus.ssPartiallyCompleted, "Retrieving step data");

                // Combines global, step and input data and supplies the connection settings,
                // object name and transaction mode used below.
                RuntimeStepData runtimeStepData = ConnectorRuntime.SetupStepData(_globalData, _stepData, _inputData, _namespaceResolver, "CRYPTO_SEED_PLACEHOLDER");
                _stepFailOptions = (StepFailOptions)_stepData.GetField("StepFailOption");
                _taskFailOptions = (TaskFailOptions)_stepData.GetField("TaskFailOption");
                _statusUpdater.UpdateStepStatusProgress(StepStatus.ssPartiallyCompleted, "Performing translation");

                // Extended logging decides both whether the logger is handed to the translation
                // and whether the full response XML is logged.
                bool logging = (bool)_globalData.GetField("UseExtendedLogging");

                string outputSchema = (string)_stepData.GetField("OutputSchema");
                string errorSchema = TCXMLData.GetConfigField("XSD_Schema_ErrorData", _stepData) as string;

                // pass to API to translate in and out 
                // and get the connection if present (can be null) 
                ILogger lgr = null;
                if (logging)
                {
                    lgr = _logger;
                }
                // Checked before translation. The throw lands in the catch below, which updates
                // the status again according to the task fail option.
                if (runtimeStepData.ConnectionSettings == null)
                {
                    _statusUpdater.UpdateStepStatusProgress(StepStatus.ssFailed, "Cannot find connection, re-configure and try again");
                    throw new Exception("Cannot find connection, re-configure connection and try again");
                }
                   
                // IXmlTranslationCallback this
                XmlDocument requestDoc = ConnectorRuntime.PerformRuntimeTranslation(runtimeStepData, lgr, _namespaceResolver, this);
                // The batch flag is the negation of IsMultipleTransactions, so a
                // multiple-transaction step is processed with batch set to false.
                string xmlResponse = ProcessRequests(runtimeStepData.ConnectionSettings, runtimeStepData.ObjectName, requestDoc.OuterXml, !runtimeStepData.IsMultipleTransactions);
                
                if (logging)
                {
                    _logger.LogEvent(LogEventType.ltInformation, "Response : \r\n" + xmlResponse, -1);
                }
                _responseData.OutputXML = xmlResponse;
                // Output XML comes from the object name and the response. Error XML comes from the
                // step data, the request and the response, so both reflect the error responses
                // recorded per object.
                _outputData.OutputXML = ConnectorRuntime.GenerateOutputDataXML(runtimeStepData.ObjectName, xmlResponse);
                _errorData.OutputXML = ConnectorRuntime.GenerateErrorDataXML(_stepData, requestDoc.OuterXml, xmlResponse);

                // String copies that back OutputXmlString, ErrorXmlString and ResponseXmlString;
                // on a swallowed failure they keep whatever they held before.
                _outputXmlStringData = _outputData.OutputXML.ToString();
                _errorXmlStringData = _errorData.OutputXML.ToString();
                _responseXmlStringData = xmlResponse;

                _outputData.XmlSchema = outputSchema;
                _errorData.XmlSchema = errorSchema;

                // step complete and pass data on - change the status
                _statusUpdater.UpdateStepStatusProgress(StepStatus.ssSuccessful, "Complete");
                _logger.LogEvent(LogEventType.ltInformation, "Completed Processing", 0);
            }
            catch (Exception error)
            {
                _logger.LogEvent(LogEventType.ltError, error.Message, -1);
                // With TaskTerminatesCurrentIteration the failure is swallowed, and the counters
                // are overwritten to one failure and no successes, whatever counts ProcessRequests
                // had reached. Otherwise the status is set and the exception is rethrown to the
                // host.
                if (_taskFailOptions == TaskFailOptions.TaskTerminatesCurrentIteration)
                {
                    _statusUpdater.UpdateStepStatusProgress(StepStatus.ssFailed, error.Message);
                    _counter.SuccessCount = 0;
                    _counter.FailureCount = 1;
                }
                else
                {
                    _statusUpdater.UpdateStepStatus(StepStatus.ssFailed);
                    throw error;
                }
            }
        }

        /// <summary> TIAPI Input Data </summary>
        public ICustomData InputData { set { _inputData = value; } get { return _inputData; } }

        /// <summary>TIAPI Output Data </summary>
        public ICustomData OutputData { get { return _outputData; } }

        /// <summary>TIAPI Error Data </summary>
        public ICustomData ErrorData { get { return _errorData; } }

        /// <summary>TIAPI Response Data </summary>
        public ICustomData Response { get { return _responseData; } }
        
        /// <summary>TIAPI Output Data as string </summary>
        public string OutputXmlString { get { return _outputXmlStringData; } }

        /// <summary>TIAPI Error Data as string </summary>
        public string ErrorXmlString { get { return _errorXmlStringData; } }

        /// <summary>TIAPI Response Data as string</summary>
        public string ResponseXmlString { get { return _responseXmlStringData; } }

        public int MessageCount{ get { return _messageCount; } }

        /// <summary> Active Mode </summary>
        public bool ActiveMode { get { return true; } set { } }

        #region Not Implemented Methods
        public bool ProcessDynamicData(XmlNodeList taskcentreObjectNodes, object taskcentreObject)
        { throw new NotSupportedException(); }
        #endregion
    }
}
