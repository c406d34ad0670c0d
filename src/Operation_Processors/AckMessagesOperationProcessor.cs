/*
 * Builds the XML schema for the acknowledge operation and runs one acknowledge request through the
 * message reader API. ProcessRequest decrypts the stored credentials and collects every
 * MbStorageId in the request object as a 64-bit number. It sends them in one AckMessages call and
 * maps a zero status code to a response data object with a nested AcknowledgedIds child. Parsing
 * failures, exceptions from the API call and nonzero status codes are all rethrown as
 * IntegrationToolException, which ToolRuntime handles per request object.
 */
using System;
using System.Linq;
using TIAPI.IntegrationToolSDK;
using ToucanText.Api.ReaderApi;
using System.Xml.Schema;
using FennoRen.ToolSchemaBuilder;
using Tool.ComplexProperties;
using Tool.ExceptionClasses;

namespace Tool.Operation_Processors
{
    public class AckMessagesOperationProcessor
    {
        /// <summary>
        /// Returns the output schema when outputSchema is true and the input schema otherwise; both
        /// include the property added by AddSupplementaryReferenceProperty before the branch.
        /// </summary>
        public XmlSchema GetOperationSchema(bool outputSchema)
        {
            SchemaGen schemaObject = new SchemaGen("Message", "Message", 0, null, "AckMessages");

            schemaObject.AddSupplementaryReferenceProperty();

            if (outputSchema)
            { 
                schemaObject.AddProperty("StatusCode");
                schemaObject.AddProperty("StatusMessage");
                schemaObject.AddProperty("AckCount");

                // The acknowledged IDs form a nested complex property holding MbStorageId,
                // matching the child data object that ProcessRequest builds for the response.
                AckMessageProperty ackProp = new AckMessageProperty("AcknowledgedIds", "AcknowledgedIds", true);
                ackProp.AddProperty("MbStorageId");
                schemaObject.AddComplexProperty(ackProp);
            }
            else
            {
                schemaObject.AddProperty("MbStorageId");
            }

            return schemaObject.XmlSchema;
        }

        public int ProcessRequest(ConnectionProperties connectionProperties, RequestObject requestObject, ResponseObject responseObject)
        {
            string username = Crutil.Decrypt(connectionProperties.GetField("Username"));
            string password = Crutil.Decrypt(connectionProperties.GetField("Password"));

            // Init the api class
            MessageReader messageReader = new MessageReader(username, password);

            // Each parsing step sets this before it runs, so the catch below can name the field
            // that failed, while the exception's own text goes in ErrorMessage.
            string errorMessage = "";

            //Get the request paramaters
            string supplementaryReference;
            long[] ackArray;
            try 
            {
                //Process 
                errorMessage = "The SupplementaryReference must be a string.";
                // If no SupplementaryReference property is present, it is null and is left out of
                // the response below.
                supplementaryReference = requestObject.LinkedProperties.Where(x => x.Name == "SupplementaryReference").Select(x => x.Value).FirstOrDefault();

                // Every MbStorageId property is kept in request order, duplicates included.
                // ToArray forces the conversion inside the try, so text such as "12a" raises
                // FormatException and values beyond the Int64 range raise OverflowException here,
                // while a null value becomes 0. A request with no MbStorageId gives an empty
                // array.
                errorMessage = "The MbStorageId must be an integer.";
                //get array of mbStorageIDs
                ackArray =  requestObject.LinkedProperties.Where(x => x.Name == "MbStorageId").Select(y => Convert.ToInt64(y.Value)).ToArray();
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

            // Acknowledge the messages
            AckMessagesResult ackMessagesResult = null;
            try
            {
                // Any exception from the API call is wrapped with error code 1, and the API's
                // exception text becomes the description.
                ackMessagesResult = messageReader.AckMessages(ackArray);
            }
            catch(Exception e)
            {
                 throw new IntegrationToolException(
                        new Tool.ExceptionClasses.IntegrationError
                        {
                            ErrorSource = requestObject.TargetObject,
                            ErrorCode = 1,
                            ErrorMessage = "Failed to acknowledge the specified messages.",
                            ErrorDescription = e.Message
                        });
            }

            //Process response
            if (ackMessagesResult.StatusCode == 0)
            {
                //return object
                DataObject returnObj = responseObject.CreateDataObject(requestObject.TargetObject);

                //process supplementary reference
                if (supplementaryReference != null)
                {
                    returnObj.AddPropertyAssignment("SupplementaryReference", supplementaryReference);
                }
                // The status is 0 on this path, so StatusCode is always written as "0".
                returnObj.AddPropertyAssignment("StatusCode", Convert.ToString(ackMessagesResult.StatusCode));
                returnObj.AddPropertyAssignment("StatusMessage", ackMessagesResult.StatusMessage);
                returnObj.AddPropertyAssignment("AckCount", Convert.ToString(ackMessagesResult.AckCount));

                //process acknowledgedIds returned
                DataObject ackArrayObj = responseObject.CreateDataObject("AcknowledgedIds");
                // One MbStorageId assignment is added to the single AcknowledgedIds child for each
                // ID the API reports back; an empty result leaves that child with no assignments.
                foreach (long acknowledgedId in ackMessagesResult.AcknowledgedIds)
                {
                    ackArrayObj.AddPropertyAssignment("MbStorageId", Convert.ToString(acknowledgedId));
                }
                returnObj.AddDataObject(ackArrayObj);

                responseObject.AddDataObject(returnObj);
            }
            else
            {
                // A nonzero status becomes the error code, so ToolRuntime reports the API's own
                // code and status message for this request object.
                throw new IntegrationToolException(
                       new Tool.ExceptionClasses.IntegrationError
                       {
                           ErrorSource = requestObject.TargetObject,
                           ErrorCode = Convert.ToInt32(ackMessagesResult.StatusCode),
                           ErrorMessage = "Failed to acknowledge the specified messages.",
                           ErrorDescription = ackMessagesResult.StatusMessage
                       });
            }
            
            // Returns 0, so acknowledge requests add nothing to ToolRuntime's message count.
            return 0;
        }


    }
}
