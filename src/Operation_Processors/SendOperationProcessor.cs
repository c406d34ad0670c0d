/*
 * Builds the input and output schemas of a message-send operation and carries out that send.
 * GetOperationSchema with outputSchema false lists the fields PerformSend reads from the request,
 * and with true the fields it writes to the response. PerformSend reads linked properties by name,
 * normalizes and checks the addresses, and parses the delivery-receipt flag. It then sends through
 * a MessageSender built from the connection's decrypted credentials. On success it adds one data
 * object to the response; otherwise it throws an IntegrationToolException carrying the sender's
 * status.
 */
using System;
using System.Linq;

using Exception = System.Exception;

using TIAPI.IntegrationToolSDK;
using TIAPI.SchemaGenerator;

// SUpporting classes
using Tool.ComplexProperties;

using CodelessPlatforms.ToolSchemaBuilder;

using System.Xml.Serialization;


using Tool.ExceptionClasses;

using ToucanText.Api.SenderApi;
using System.Xml.Schema;

namespace Tool.Operation_Processors
{
    public class SendOperationProcessor
    {
        /// <summary>
        /// The object is always named Message, and both property lists share SupplementaryReference
        /// and SourceAddress, which PerformSend copies from request to response.
        /// </summary>
        public XmlSchema GetOperationSchema(bool outputSchema)
        {
            SchemaObject objectSchema = new SchemaObject();
            objectSchema.Name = "Message";
            objectSchema.FriendlyName = "Message";

            if(outputSchema)
            {
                objectSchema.AddProperty(new Property("SupplementaryReference", "SupplementaryReference", "string"));
                objectSchema.AddProperty(new Property("MessageId", "MessageId", "integer"));
                objectSchema.AddProperty(new Property("StatusText", "StatusText", "string"));
                objectSchema.AddProperty(new Property("Balance", "Balance", "string"));
                objectSchema.AddProperty(new Property("SourceAddress", "SourceAddress", "string"));
            }
            else
            {
                objectSchema.AddProperty(new Property("SupplementaryReference", "SupplementaryReference", "string"));
                objectSchema.AddProperty(new Property("SourceAddress", "SourceAddress", "string"));
                // Only DestinationAddress and Message get the extra null and "True" arguments, and
                // PerformSend reads both with First(), so a request lacking either fails before
                // any send.
                objectSchema.AddProperty(new Property("DestinationAddress", "DestinationAddress", "string", null, "True"));
                objectSchema.AddProperty(new Property("Message", "Message", "string", null, "True"));
                objectSchema.AddProperty(new Property("DeliveryReceipt", "DeliveryReceipt", "string"));
            }

            // SchemaObject builds an XML document, whose outer XML is then parsed again into an
            // XmlSchema.
            return XmlUtils.XmlSchemaFromString(objectSchema.XmlSchemaDocument.OuterXml);
        }

        public int PerformSend(ConnectionProperties connectionProperties, RequestObject requestObject, ResponseObject responseObject)
        {
            MessageSender sender = new MessageSender(Crutil.Decrypt(connectionProperties.GetField("Username")), Crutil.Decrypt(connectionProperties.GetField("Password")));
            int objectCount = 0;

            // An absent optional property, like a present one without a value, gives null and
            // reaches the null checks below.
            string supplementaryReference = requestObject.LinkedProperties.Where(x => x.Name == "SupplementaryReference").Select(x => x.Value).FirstOrDefault();
            string sourceAddress = requestObject.LinkedProperties.Where(x => x.Name == "SourceAddress").Select(x => x.Value).FirstOrDefault();
            // First() throws if no DestinationAddress property is linked, and a linked one with a
            // null Value fails at the Replace below.
            string destinationAddress = requestObject.LinkedProperties.Where(x => x.Name == "DestinationAddress").First().Value;
            string message = requestObject.LinkedProperties.Where(x => x.Name == "Message").First().Value;
            string deliveryReceiptText = requestObject.LinkedProperties.Where(x => x.Name == "DeliveryReceipt").Select(x => x.Value).FirstOrDefault();


            if (sourceAddress != null) {
                sourceAddress = sourceAddress.Replace(" ", "");

            }
            // Only spaces are removed, so "+12 345 678" becomes "+12345678", while tabs or dashes
            // stay and are rejected by the check below.
            destinationAddress = destinationAddress.Replace(" ", "");

            // Each character must be a digit or '+', with '+' allowed anywhere and more than once;
            // an empty address passes because All is true when there are no characters.
            if (!destinationAddress.All(c => (c >= '0' && c <= '9') || c == '+'))
            {
                 throw new IntegrationToolException(new IntegrationError
                {
                    ErrorSource = requestObject.TargetObject,
                    ErrorCode = 1,
                    ErrorMessage = "Invalid destination address.",
                    ErrorDescription = "Destination address format is '+' (optional) and digits only."
                });
            }
            bool deliveryReceipt;
            if (deliveryReceiptText != null)
            {
                try
                {
                    // bool.Parse ignores case and surrounding white space, so "true" and " False "
                    // parse, while "1" or "yes" throw and are rewrapped with error code 1.
                    deliveryReceipt = bool.Parse(deliveryReceiptText);
                }
                catch (System.Exception e)
                {
                    throw new IntegrationToolException(new IntegrationError
                    {
                        ErrorSource = requestObject.TargetObject,
                        ErrorCode = 1,
                        ErrorMessage = e.Message,
                        ErrorDescription = "The DeliveryReceipt must be a boolean."
                    });
                }
            }
            else
            {
                deliveryReceipt = false;
            }

            SendMessageResult result = sender.SendMessage(sourceAddress, destinationAddress, message, deliveryReceipt);
            // A Status of 0 is treated as success; any other value becomes the error code of the
            // thrown exception.
            if (result.Status == 0)
            {
                DataObject dataObject = responseObject.CreateDataObject(requestObject.TargetObject);
                dataObject.AddPropertyAssignment("SupplementaryReference", supplementaryReference);
                dataObject.AddPropertyAssignment("MessageId", result.MessageId.ToString());
                dataObject.AddPropertyAssignment("StatusText", result.StatusText);
                dataObject.AddPropertyAssignment("Balance", result.Balance.ToString());
                // The response reports the space-stripped source address, not the raw input.
                dataObject.AddPropertyAssignment("SourceAddress", sourceAddress);

                objectCount++;
                responseObject.AddDataObject(dataObject);
            }
            else
            {
                throw new IntegrationToolException(
                    new IntegrationError
                    {
                        ErrorSource = requestObject.TargetObject,
                        ErrorCode = Convert.ToInt32(result.Status),
                        ErrorMessage = "Failed to send message",
                        ErrorDescription = result.StatusText
                    });
            }
            // Success always yields 1, since every failure path throws instead of returning 0.
            return objectCount;
        }
    }
}
