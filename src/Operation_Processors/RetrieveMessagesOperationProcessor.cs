/*
 * Builds the schema for the RetrieveMessages operation and runs one retrieval request through the
 * message reader API. PerformRetrieve decrypts the stored credentials, parses four request fields
 * and calls ReadMessages once. It adds one response data object per returned message, each echoing
 * the request's supplementary reference. The returned count feeds ToolRuntime's message total. It
 * mirrors the RetrieveDelivery processor except for the ReadMessages flags and the absence of
 * OriginalMessageId in the output.
 */
using System;
using System.Linq;
using TIAPI.IntegrationToolSDK;
using ToucanText.Api.ReaderApi;
using Tool.ExceptionClasses;
using System.Xml.Schema;

namespace Tool.Operation_Processors
{
    public class RetrieveMessagesOperationProcessor
    {
        /// <summary>
        /// When outputSchema is true the seven result fields are built; otherwise the four request
        /// fields are. The generated document is serialized and parsed back into an XmlSchema.
        /// </summary>
        public XmlSchema GetOperationSchema(bool outputSchema)
        {
            TIAPI.SchemaGenerator.SchemaObject schemaObject = new TIAPI.SchemaGenerator.SchemaObject()
            {
                Name = "Message",
                FriendlyName = "Message"
            };

            if (outputSchema)
            {
                // SupplementaryReference
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("SupplementaryReference", "SupplementaryReference", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("MessageId", "MessageId", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("MbStorageId", "MbStorageId", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("SourceAddress", "SourceAddress", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("DestinationAddress", "DestinationAddress", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("ArrivalTime", "ArrivalTime", "string"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("MessageContents", "MessageContents", "string"));
            }
            else
            {
                // SupplementaryReference
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("SupplementaryReference", "SupplementaryReference", "string"));
                // The extra null and "True" arguments are given only to MaxMessageCount.
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("MaxMessageCount", "MaxMessageCount", "integer", null, "True"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("AcknowledgeMessages", "AcknowledgeMessages", "boolean"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("DestinationAddress", "DestinationAddress", "string"));
            }

            return TIAPI.IntegrationToolSDK.XmlUtils.XmlSchemaFromString(schemaObject.XmlSchemaDocument.OuterXml);
        }

        public int PerformRetrieve(ConnectionProperties connectionProperties, RequestObject requestObject, ResponseObject responseObject)
        {
            string username = Crutil.Decrypt(connectionProperties.GetField("Username"));
            string password = Crutil.Decrypt(connectionProperties.GetField("Password"));

            // Init the api class
            MessageReader messageReader = new MessageReader(username, password);

            // Incremented once per data object added and then returned, so on success it equals
            // the number of messages the API returned.
            int messageCount = 0;
            
            string errorMessage = "";

            //Get the request paramaters
            string supplementaryReference;
            int maxMessageCount;
            bool ackMessages;
            string destinationAddress;
            try
            {
                //Process 
                errorMessage = "The SupplementaryReference must be a string.";
                // An absent optional property gives null. A failure here is reported by the catch
                // with the errorMessage set just above.
                supplementaryReference = requestObject.LinkedProperties.Where(x => x.Name == "SupplementaryReference").Select(x => x.Value).FirstOrDefault();

                errorMessage = "The MaxMessageCount must be an integer.";
                // Non-numeric text throws FormatException and out-of-range values throw
                // OverflowException. For example, "50" parses to 50 and is passed to ReadMessages
                // unchanged.
                maxMessageCount = Convert.ToInt32(requestObject.LinkedProperties.FirstOrDefault(x => x.Name == "MaxMessageCount").Value);

                errorMessage = "The AcknowledgeMessages must be a boolean.";
                // A null value converts to false, so leaving AcknowledgeMessages out gives false;
                // only "true" or "false" text, in any letter case, converts without throwing.
                ackMessages = Convert.ToBoolean(requestObject.LinkedProperties.Where(x => x.Name == "AcknowledgeMessages").Select(x => x.Value).FirstOrDefault());

                errorMessage = "The DestinationAddress must be a string.";
                // DestinationAddress is null when absent and is passed to ReadMessages as it is.
                destinationAddress = requestObject.LinkedProperties.Where(x => x.Name == "DestinationAddress").Select(x => x.Value).FirstOrDefault();

            }
            catch (Exception e)
            {
                throw new IntegrationToolException(
                    new Tool.ExceptionClasses.IntegrationError
                    {
                        ErrorSource = requestObject.TargetObject,
                        ErrorCode = 1,
                        ErrorMessage = e.Message,
                        ErrorDescription = errorMessage
                    });
            }

            // This call is not wrapped in a try, so an API exception reaches ToolRuntime.Run
            // rather than the per-object handling in ProcessRequests. The last two flags are true,
            // false, where the delivery processor passes false, true.
            ReadMessagesResult recMessagesResult = messageReader.ReadMessages(maxMessageCount, ackMessages, destinationAddress, true, false);

            // Only a zero status code produces output. Any other code becomes the error code of
            // the thrown IntegrationToolException, with the API's status message as the
            // description.
            if (recMessagesResult.StatusCode == 0)
            {
                //process each received message
                foreach (Message message in recMessagesResult.Messages)
                {
                    //return object
                    DataObject returnObj = responseObject.CreateDataObject(requestObject.TargetObject);
                    // Assigned even when the request had no reference, in which case the value is
                    // null.
                    returnObj.AddPropertyAssignment("SupplementaryReference", supplementaryReference);
                    returnObj.AddPropertyAssignment("MessageId", message.MessageId.ToString());
                    returnObj.AddPropertyAssignment("MbStorageId", message.MbStorageId.ToString());
                    returnObj.AddPropertyAssignment("SourceAddress", message.SourceAddr);
                    returnObj.AddPropertyAssignment("DestinationAddress", message.DestAddr);
                    returnObj.AddPropertyAssignment("ArrivalTime", message.ArrivalTimeUTC.ToString());
                    returnObj.AddPropertyAssignment("MessageContents", message.MessageContents);

                    messageCount++;
                    responseObject.AddDataObject(returnObj);

                }
            }
            else
            {
                throw new IntegrationToolException(
                       new Tool.ExceptionClasses.IntegrationError
                       {
                           ErrorSource = requestObject.TargetObject,
                           ErrorCode = Convert.ToInt32(recMessagesResult.StatusCode),
                           ErrorMessage = "Failed to retrieve message.",
                           ErrorDescription = recMessagesResult.StatusMessage
                       });
            }

            // On success this is the count of messages returned; two messages add 2 to
            // ToolRuntime's message count.
            return messageCount;
        }


    }
}
