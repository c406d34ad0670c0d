/*
 * Checks the XML schema that each operation processor returns for its input (false) and its output
 * (true). It does this by flattening the schema into a string of field paths, one per element, in
 * schema document order.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;

using Tool.Operation_Processors;
using Xunit;

namespace Tool.Tests
{
    /// <summary>
    /// The schema job: each operation gives its input and output fields.
    /// </summary>
    public class SchemaTests
    {
        /// <summary>
        /// Lists the fields below the object as paths; "!" marks a required field and "*" an
        /// unbounded one.
        /// </summary>
        private static string Fields(XmlSchema schema)
        {
            // The schema is written to text and reparsed so LINQ to XML can walk it. The first
            // Skip(1) drops the root object element, and the second drops the root's name from
            // each path. Only a minOccurs of exactly "1" adds "!", so an element with no minOccurs
            // attribute stays unmarked. For example, an unbounded AcknowledgedIds gives
            // "AcknowledgedIds*", and its child gives "AcknowledgedIds/MbStorageId".
            StringWriter writer = new StringWriter();
            schema.Write(writer);
            XNamespace xs = "http://www.w3.org/2001/XMLSchema";
            return string.Join(" ", XElement.Parse(writer.ToString()).Descendants(xs + "element").Skip(1).Select(e =>
                string.Join("/", e.AncestorsAndSelf(xs + "element").Reverse().Skip(1).Select(a => (string)a.Attribute("name")))
                + ((string)e.Attribute("minOccurs") == "1" ? "!" : "")
                + ((string)e.Attribute("maxOccurs") == "unbounded" ? "*" : "")));
        }

        [Fact]
        public void EachOperationGivesItsInputAndOutputFields()
        {
            // Send input requires only DestinationAddress and Message; every other field may be
            // absent.
            SendOperationProcessor send = new SendOperationProcessor();
            Assert.Equal("SupplementaryReference SourceAddress DestinationAddress! Message! DeliveryReceipt", Fields(send.GetOperationSchema(false)));
            Assert.Equal("SupplementaryReference MessageId StatusText Balance SourceAddress", Fields(send.GetOperationSchema(true)));

            RetrieveMessagesOperationProcessor retrieve = new RetrieveMessagesOperationProcessor();
            Assert.Equal("SupplementaryReference MaxMessageCount! AcknowledgeMessages DestinationAddress", Fields(retrieve.GetOperationSchema(false)));
            Assert.Equal("SupplementaryReference MessageId MbStorageId SourceAddress DestinationAddress ArrivalTime MessageContents", Fields(retrieve.GetOperationSchema(true)));

            // Delivery uses the same input fields as retrieving messages, and its output adds
            // OriginalMessageId at the end.
            RetrieveDeliveryOperationProcessor delivery = new RetrieveDeliveryOperationProcessor();
            Assert.Equal("SupplementaryReference MaxMessageCount! AcknowledgeMessages DestinationAddress", Fields(delivery.GetOperationSchema(false)));
            Assert.Equal("SupplementaryReference MessageId MbStorageId SourceAddress DestinationAddress ArrivalTime MessageContents OriginalMessageId", Fields(delivery.GetOperationSchema(true)));

            AckMessagesOperationProcessor ack = new AckMessagesOperationProcessor();
            Assert.Equal("SupplementaryReference MbStorageId", Fields(ack.GetOperationSchema(false)));
            // Ack output nests MbStorageId under a repeatable AcknowledgedIds element rather than
            // listing the ids at the top level.
            Assert.Equal("SupplementaryReference StatusCode StatusMessage AckCount AcknowledgedIds* AcknowledgedIds/MbStorageId", Fields(ack.GetOperationSchema(true)));
        }
    }
}
