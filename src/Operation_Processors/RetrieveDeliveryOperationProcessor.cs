/*
 * Builds the schema for the RetrieveDelivery operation and runs one retrieval request through the
 * message reader API. PerformRetrieve decrypts the stored credentials and parses the request's
 * supplementary reference, maximum count, acknowledge flag and destination address. It then calls
 * ReadMessages and turns each returned message into its own response data object. It returns the
 * number of data objects added, which ToolRuntime adds to its message count. Parsing failures and
 * nonzero status codes are rethrown as IntegrationToolException.
 */
using System;
using System.Linq;
using TIAPI.IntegrationToolSDK;
using ToucanText.Api.ReaderApi;
using Tool.ExceptionClasses;
using System.Xml.Schema;

namespace Tool.Operation_Processors
{
    public class RetrieveDeliveryOperationProcessor
    {
        /// <summary>
        /// Unlike the acknowledge processor, this builds the schema as an XML document and then
        /// parses it back from its text into an XmlSchema. Input and output both carry
        /// SupplementaryReference, so a caller's reference can be echoed onto each result.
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
                // OriginalMessageId is the one output field this operation has beyond those of
                // RetrieveMessages; it is filled from the message's DlrOriginalMessageId.
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("OriginalMessageId", "OriginalMessageId", "string"));
            }
            else
            {
                // SupplementaryReference
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("SupplementaryReference", "SupplementaryReference", "string"));
                // Among the input properties, only MaxMessageCount gets the extra null and "True"
                // arguments.
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("MaxMessageCount", "MaxMessageCount", "integer", null, "True"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("AcknowledgeMessages", "AcknowledgeMessages", "boolean"));
                schemaObject.AddProperty(new TIAPI.SchemaGenerator.Property("DestinationAddress", "DestinationAddress", "string"));
            }
            
            return TIAPI.IntegrationToolSDK.XmlUtils.XmlSchemaFromString(schemaObject.XmlSchemaDocument.OuterXml);
        }

        public int PerformRetrieve(ConnectionProperties connectionProperties, RequestObject requestObject, ResponseObject responseObject)
        {
            String username = Crutil.Decrypt(connectionProperties.GetField("Username"));
            String password = Crutil.Decrypt(connectionProperties.GetField("Password"));

            // Init the api class
            MessageReader messageReader = new MessageReader(username, password);

            // Counts the data objects added to the response, one per returned message; it stays 0
            // when the API returns none.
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
                // A missing SupplementaryReference gives null, as an empty one does.
                supplementaryReference = requestObject.LinkedProperties.Where(x => x.Name == "SupplementaryReference").Select(x => x.Value).FirstOrDefault();
                
                errorMessage = "The MaxMessageCount must be an integer.";
                // Convert.ToInt32 rejects non-numeric text with FormatException and values outside
                // the Int32 range with OverflowException; both reach the catch with this field
                // named in the description.
                maxMessageCount = Convert.ToInt32(requestObject.LinkedProperties.FirstOrDefault(x => x.Name == "MaxMessageCount").Value);
                
                errorMessage = "The AcknowledgeMessages must be a boolean.";
                // Convert.ToBoolean accepts "true" or "false" in any letter case and gives false
                // for a null value, so an absent AcknowledgeMessages means false. Text such as "1"
                // or "yes" throws and is reported as a boolean error.
                ackMessages = Convert.ToBoolean(requestObject.LinkedProperties.Where(x => x.Name == "AcknowledgeMessages").Select(x => x.Value).FirstOrDefault());
               
                errorMessage = "The DestinationAddress must be a string.";
                destinationAddress = requestObject.LinkedProperties.Where(x => x.Name == "DestinationAddress").Select(x => x.Value).FirstOrDefault();

            }
            catch(Exception e)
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
            
            // Read the delivery receipts
            ReadMessagesResult recMessagesResult = messageReader.ReadMessages(maxMessageCount, ackMessages, destinationAddress, false, true);

            // The ReadMessages call above sits outside any try block, so an exception it throws is
            // not an IntegrationToolException. It passes through ToolRuntime's per-object handling
            // to the catch in Run. Its last two flags are false, true, the reverse of what
            // RetrieveMessages passes.
            if (recMessagesResult.StatusCode == 0)
            {
                //process each received message
                foreach (Message message in recMessagesResult.Messages)
                {
                    //return object
                    DataObject returnObj = responseObject.CreateDataObject(requestObject.TargetObject);
                    // The reference is assigned even when it is null, whereas the acknowledge
                    // operation leaves it out.
                    returnObj.AddPropertyAssignment("SupplementaryReference", supplementaryReference);
                    returnObj.AddPropertyAssignment("MessageId", message.MessageId.ToString());
                    returnObj.AddPropertyAssignment("MbStorageId", message.MbStorageId.ToString());
                    returnObj.AddPropertyAssignment("SourceAddress", message.SourceAddr);
                    returnObj.AddPropertyAssignment("DestinationAddress", message.DestAddr);
                    returnObj.AddPropertyAssignment("ArrivalTime", message.ArrivalTimeUTC.ToString());
                    returnObj.AddPropertyAssignment("MessageContents", message.MessageContents);
                    returnObj.AddPropertyAssignment("OriginalMessageId", message.DlrOriginalMessageId.ToString());

                    // Counted as each object is added; when 3 messages come back, the method adds
                    // 3 data objects and returns 3.
                    messageCount++;
                    responseObject.AddDataObject(returnObj);

                }
            }
            else
            {
                // A nonzero status fails the whole request object, and no messages from that call
                // are added to the response.
                throw new IntegrationToolException(
                       new Tool.ExceptionClasses.IntegrationError
                       {
                           ErrorSource = requestObject.TargetObject,
                           ErrorCode = Convert.ToInt32(recMessagesResult.StatusCode),
                           ErrorMessage = "Failed to retrieve message.",
                           ErrorDescription = recMessagesResult.StatusMessage
                       });
            }

            return messageCount;
        }
    }
}
