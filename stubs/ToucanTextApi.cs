// Stand-in for the SMS provider's API client and its service (namespaces ToucanText.Api.*): a small
// working gateway with no network. Each account is one file in the folder that TOUCANTEXT_STUB_DIR
// names (default: toucantext-stub under the system's temp folder), kept between runs; a sent
// message, and its delivery receipt when one is asked for, lands in the sender's own mailbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ToucanText.Api
{
    /// <summary>
    /// One account of the gateway: its password, credit, counters and mailbox entries.
    /// </summary>
    internal class Gateway
    {
        internal const int LoginRefused = 401;
        internal const int InvalidRequest = 400;
        internal const int NoCredit = 402;

        private string _path;
        internal XElement Account;

        /// <summary>
        /// Opens the account, creating it with 100 credits on the first use of the username;
        /// gives null and the reason when the login is refused.
        /// </summary>
        internal static Gateway Login(string username, string password, out string refusal)
        {
            refusal = null;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                refusal = "A username and a password are required.";
                return null;
            }
            string folder = Environment.GetEnvironmentVariable("TOUCANTEXT_STUB_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "toucantext-stub");
            }
            Directory.CreateDirectory(folder);
            Gateway gateway = new Gateway();
            gateway._path = Path.Combine(folder, username + ".xml");
            if (!File.Exists(gateway._path))
            {
                gateway.Account = new XElement("Account", new XAttribute("Password", password), new XAttribute("Credit", 100),
                    new XAttribute("NextMessageId", 1), new XAttribute("NextStorageId", 1));
                gateway.Save();
            }
            gateway.Account = XElement.Load(gateway._path);
            if ((string)gateway.Account.Attribute("Password") != password)
            {
                refusal = "Invalid username or password.";
                return null;
            }
            return gateway;
        }

        internal long Next(string counter)
        {
            long value = (long)Account.Attribute(counter);
            Account.SetAttributeValue(counter, value + 1);
            return value;
        }

        internal void Deliver(long messageId, string source, string destination, string text, long originalMessageId, bool receipt)
        {
            Account.Add(new XElement("Entry",
                new XAttribute("MbStorageId", Next("NextStorageId")),
                new XAttribute("MessageId", messageId),
                new XAttribute("Receipt", receipt),
                new XAttribute("Source", source ?? ""),
                new XAttribute("Destination", destination),
                new XAttribute("Arrival", DateTime.UtcNow),
                new XAttribute("DlrOriginalMessageId", originalMessageId),
                text));
        }

        internal void Save()
        {
            Account.Save(_path);
        }
    }
}

namespace ToucanText.Api.SenderApi
{
    public class SendMessageResult
    {
        public int Status { get; internal set; }
        public string StatusText { get; internal set; }
        public long MessageId { get; internal set; }
        public int Balance { get; internal set; }
    }

    /// <summary>
    /// Sends messages from one account.
    /// </summary>
    public class MessageSender
    {
        private string _username;
        private string _password;

        public MessageSender(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Takes one credit and gives the message the account's next MessageId; status 0 on
        /// success, else a refusal that says why.
        /// </summary>
        public SendMessageResult SendMessage(string source, string destination, string text, bool deliveryReceipt)
        {
            string refusal;
            Gateway gateway = Gateway.Login(_username, _password, out refusal);
            if (gateway == null)
            {
                return new SendMessageResult { Status = Gateway.LoginRefused, StatusText = refusal };
            }
            if (string.IsNullOrEmpty(destination) || string.IsNullOrEmpty(text))
            {
                return new SendMessageResult { Status = Gateway.InvalidRequest, StatusText = "A destination address and a message text are required." };
            }
            int credit = (int)gateway.Account.Attribute("Credit");
            if (credit < 1)
            {
                return new SendMessageResult { Status = Gateway.NoCredit, StatusText = "The account has no credit left." };
            }
            gateway.Account.SetAttributeValue("Credit", credit - 1);
            long messageId = gateway.Next("NextMessageId");
            gateway.Deliver(messageId, source, destination, text, 0, false);
            if (deliveryReceipt)
            {
                gateway.Deliver(0, destination, source ?? "", "Delivered", messageId, true);
            }
            gateway.Save();
            return new SendMessageResult { Status = 0, StatusText = "Message sent.", MessageId = messageId, Balance = credit - 1 };
        }
    }
}

namespace ToucanText.Api.ReaderApi
{
    /// <summary>
    /// A mailbox entry: an incoming message, or a delivery receipt for DlrOriginalMessageId.
    /// </summary>
    public class Message
    {
        public long MessageId { get; internal set; }
        public long MbStorageId { get; internal set; }
        public string SourceAddr { get; internal set; }
        public string DestAddr { get; internal set; }
        public DateTime ArrivalTimeUTC { get; internal set; }
        public string MessageContents { get; internal set; }
        public long DlrOriginalMessageId { get; internal set; }
    }

    public class ReadMessagesResult
    {
        public int StatusCode { get; internal set; }
        public string StatusMessage { get; internal set; }
        public Message[] Messages { get; internal set; }
    }

    public class AckMessagesResult
    {
        public int StatusCode { get; internal set; }
        public string StatusMessage { get; internal set; }
        public int AckCount { get; internal set; }
        public long[] AcknowledgedIds { get; internal set; }
    }

    /// <summary>
    /// Reads and acknowledges the entries of one account's mailbox.
    /// </summary>
    public class MessageReader
    {
        private string _username;
        private string _password;

        public MessageReader(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Gives, oldest first, at most maxCount entries of the kinds asked for, addressed to
        /// destinationAddress when it is not empty; acknowledge removes them from the mailbox.
        /// </summary>
        public ReadMessagesResult ReadMessages(int maxCount, bool acknowledge, string destinationAddress, bool incoming, bool receipts)
        {
            string refusal;
            Gateway gateway = Gateway.Login(_username, _password, out refusal);
            if (gateway == null)
            {
                return new ReadMessagesResult { StatusCode = Gateway.LoginRefused, StatusMessage = refusal };
            }
            if (maxCount < 1)
            {
                return new ReadMessagesResult { StatusCode = Gateway.InvalidRequest, StatusMessage = "The message count must be at least 1." };
            }
            List<XElement> entries = gateway.Account.Elements("Entry")
                .Where(e => ((bool)e.Attribute("Receipt") ? receipts : incoming)
                    && (string.IsNullOrEmpty(destinationAddress) || (string)e.Attribute("Destination") == destinationAddress))
                .Take(maxCount).ToList();
            Message[] messages = entries.Select(e => new Message
            {
                MessageId = (long)e.Attribute("MessageId"),
                MbStorageId = (long)e.Attribute("MbStorageId"),
                SourceAddr = (string)e.Attribute("Source"),
                DestAddr = (string)e.Attribute("Destination"),
                ArrivalTimeUTC = ((DateTime)e.Attribute("Arrival")).ToUniversalTime(),
                MessageContents = e.Value,
                DlrOriginalMessageId = (long)e.Attribute("DlrOriginalMessageId")
            }).ToArray();
            if (acknowledge)
            {
                entries.ForEach(e => e.Remove());
                gateway.Save();
            }
            return new ReadMessagesResult { StatusCode = 0, StatusMessage = "OK", Messages = messages };
        }

        /// <summary>
        /// Removes the entries with these MbStorageIds and gives the ones it found.
        /// </summary>
        public AckMessagesResult AckMessages(long[] ids)
        {
            string refusal;
            Gateway gateway = Gateway.Login(_username, _password, out refusal);
            if (gateway == null)
            {
                return new AckMessagesResult { StatusCode = Gateway.LoginRefused, StatusMessage = refusal };
            }
            List<XElement> entries = gateway.Account.Elements("Entry").Where(e => ids.Contains((long)e.Attribute("MbStorageId"))).ToList();
            entries.ForEach(e => e.Remove());
            gateway.Save();
            long[] acknowledged = entries.Select(e => (long)e.Attribute("MbStorageId")).ToArray();
            return new AckMessagesResult { StatusCode = 0, StatusMessage = "OK", AckCount = acknowledged.Length, AcknowledgedIds = acknowledged };
        }
    }
}
