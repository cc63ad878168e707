/*
 * Wraps MailKit's SMTP, POP3 and IMAP clients behind calls that return numeric status codes.
 * Callers first set the protocol, server and user through the setters, and Connect then builds one
 * client from those fields. An SMTP client goes into transport, which SendMail uses. A reading
 * client goes into store, which every read or delete call uses through MailIds and, for IMAP,
 * Inbox. GetNextMail keeps a cursor in lastMailId between calls, and Disconnect closes and clears
 * both clients. Exceptions are caught inside each public call and turned into a 0 result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace Unify.TD.Runtime.Mail
{
    // The mail client: SMTP to send, POP3 (protocol 0) or IMAP (protocol 1) to read.
    // A mail's id is its IMAP UID, or its POP3 message number (1 = oldest).
    // Each member returns 1 (or the number asked for) on success and 0 on failure.
    internal class SalMail
    {
        /// <summary>
        /// Connect picks POP3 when this is 0 and IMAP for any other value.
        /// </summary>
        private int protocol;
        private string server;
        private long port;
        private bool ssl;
        /// <summary>
        /// When true, Connect builds an SMTP client whatever the protocol.
        /// </summary>
        private bool sender;
        private string userName;
        private string password;
        private SmtpClient transport;
        private MailService store;
        /// <summary>
        /// Cursor for GetNextMail: the last id it returned, or 0 to start again from the beginning.
        /// </summary>
        private long lastMailId;

        internal void SetMailProtocol(int protocol)
        {
            this.protocol = protocol;
        }

        internal void SetMailServer(string server, long port, bool ssl, bool sender)
        {
            this.server = server;
            this.port = port;
            this.ssl = ssl;
            this.sender = sender;
        }

        internal void SetUser(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        internal long Connect()
        {
            // Any failure disposes the new client and leaves transport and store as they were.
            MailService client = sender ? new SmtpClient() : protocol == 0 ? new Pop3Client() : (MailService)new ImapClient();
            try
            {
                client.Connect(server, (int)port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto);
                // Only SMTP with an empty user name skips authentication; POP3 and IMAP always
                // authenticate.
                if (!sender || userName.Length > 0)
                {
                    client.Authenticate(userName, password);
                }
                (client as ImapClient)?.Inbox.Open(FolderAccess.ReadWrite);
            }
            catch (Exception)
            {
                client.Dispose();
                return 0;
            }
            if (sender)
            {
                transport = (SmtpClient)client;
            }
            else
            {
                store = client;
            }
            return 1;
        }

        internal long GetNumberMessages()
        {
            try
            {
                // An empty mailbox and a failure both give 0.
                return MailIds().Count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// startIndex is a zero-based position in the MailIds list, not an id. With ids 3, 7, 9,
        /// 12, a startIndex of 1 and a count of 2 return 7 and 9. POP3 headers are fetched at index
        /// id - 1 because message numbers start at 1 and MailKit indexes from 0.
        /// </summary>
        internal long GetEnvelopes(long startIndex, long count, ref long[] messageIds, ref string[] dates, ref string[] subjects, ref string[] originators)
        {
            try
            {
                long[] ids = MailIds().Skip((int)startIndex).Take((int)count).ToArray();
                // The three string arrays are replaced before the loop, so a failure part-way
                // leaves them replaced while messageIds keeps its old value.
                dates = new string[ids.Length];
                subjects = new string[ids.Length];
                originators = new string[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    MimeMessage message = new MimeMessage(store is Pop3Client pop3 ? pop3.GetMessageHeaders((int)ids[i] - 1) : Inbox().GetHeaders(new UniqueId((uint)ids[i])));
                    dates[i] = DateUtils.FormatDate(message.Date);
                    subjects[i] = message.Subject ?? "";
                    originators[i] = message.From.ToString();
                }
                messageIds = ids;
                return ids.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal long GetMail(long formatFlag, long mailId, ref string date, ref string subject, ref string originator, ref string recipient, ref string ccList, ref string body, ref string attachments)
        {
            try
            {
                MimeMessage message = store is Pop3Client pop3 ? pop3.GetMessage((int)mailId - 1) : Inbox().GetMessage(new UniqueId((uint)mailId));
                date = DateUtils.FormatDate(message.Date);
                subject = message.Subject ?? "";
                originator = message.From.ToString();
                recipient = message.To.ToString();
                ccList = message.Cc.ToString();
                // A formatFlag of 1 prefers the HTML body and falls back to text; any other value
                // does the reverse, and the result is empty when neither body exists.
                body = (formatFlag == 1 ? message.HtmlBody ?? message.TextBody : message.TextBody ?? message.HtmlBody) ?? "";
                // Each MimePart attachment is saved to the temp directory, and the paths are
                // joined by ';'. Attached messages are not MimePart instances and are left out.
                attachments = string.Join(";", message.Attachments.OfType<MimePart>().Select(Save));
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal long GetNextMail(bool firstMail, long formatFlag, ref long mailId, ref string date, ref string subject, ref string originator, ref string recipient, ref string ccList, ref string body, ref string attachments)
        {
            if (firstMail)
            {
                lastMailId = 0;
            }
            try
            {
                long next = lastMailId;
                // Takes the first id in MailIds order above the cursor. With ids 3, 7, 9 and a
                // cursor of 7 it gives 9, and on the next call First throws, which gives 0.
                mailId = MailIds().First(id => id > next);
            }
            catch (Exception)
            {
                return 0;
            }
            // The cursor moves before the fetch, so a mail whose GetMail fails is passed over on
            // the next call.
            lastMailId = mailId;
            return GetMail(formatFlag, mailId, ref date, ref subject, ref originator, ref recipient, ref ccList, ref body, ref attachments);
        }

        internal long DeleteMail(long mailId)
        {
            try
            {
                // An id that is not in the mailbox gives 0 without touching the server.
                if (!MailIds().Contains(mailId))
                {
                    return 0;
                }
                if (store is Pop3Client pop3)
                {
                    // POP3 only marks the message; it is removed when the session ends with QUIT,
                    // which Disconnect(true) sends.
                    pop3.DeleteMessage((int)mailId - 1);
                }
                else
                {
                    UniqueId uid = new UniqueId((uint)mailId);
                    // Sets the Deleted flag silently and then expunges just this UID.
                    Inbox().AddFlags(uid, MessageFlags.Deleted, true);
                    Inbox().Expunge(new[] { uid });
                }
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Any failure gives 0, such as an unparsable address, a missing attachment file, or a null
        /// transport when no SMTP connection exists.
        /// </summary>
        internal long SendMail(int formatFlag, string subject, string originator, string recipients, string carbonCopies, string body, string attachments, bool receiptRequested, long priority)
        {
            try
            {
                MimeMessage message = new MimeMessage();
                message.Subject = subject;
                message.From.AddRange(InternetAddressList.Parse(originator));
                message.To.AddRange(InternetAddressList.Parse(recipients));
                if (carbonCopies.Length > 0)
                {
                    message.Cc.AddRange(InternetAddressList.Parse(carbonCopies));
                }
                if (receiptRequested)
                {
                    // The read-receipt header carries the originator string as given.
                    message.Headers[HeaderId.DispositionNotificationTo] = originator;
                }
                // The number is cast straight to MimeKit's MessagePriority, so the caller passes
                // that enum's numeric value.
                message.Priority = (MessagePriority)priority;
                BodyBuilder builder = new BodyBuilder();
                if (formatFlag == 1)
                {
                    builder.HtmlBody = body;
                }
                else
                {
                    builder.TextBody = body;
                }
                // Attachment paths are separated by ';', and empty entries such as a trailing
                // separator are dropped.
                foreach (string path in attachments.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    builder.Attachments.Add(path);
                }
                message.Body = builder.ToMessageBody();
                transport.Send(message);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 if at least one client disconnected without error, and 0 when none was
        /// connected. Both clients are disposed and cleared either way.
        /// </summary>
        internal long Disconnect()
        {
            long result = 0;
            foreach (MailService client in new MailService[] { transport, store }.Where(client => client != null))
            {
                try
                {
                    client.Disconnect(true);
                    result = 1;
                }
                catch (Exception)
                {
                }
                client.Dispose();
            }
            transport = null;
            store = null;
            return result;
        }

        private IMailFolder Inbox()
        {
            // Callers reach this only after ruling out POP3. A null store throws here, and the
            // calling method turns that into 0.
            return ((ImapClient)store).Inbox;
        }

        // The ids of the mails in the mailbox, oldest first.
        private List<long> MailIds()
        {
            if (store is Pop3Client pop3)
            {
                // POP3 ids are the message numbers 1 through Count.
                return Enumerable.Range(1, pop3.Count).Select(id => (long)id).ToList();
            }
            return Inbox().Search(SearchQuery.All).Select(uid => (long)uid.Id).ToList();
        }

        /// <summary>
        /// Path.GetFileName keeps only the name part, so the file lands directly in the temp
        /// directory and overwrites an earlier file of the same name. A part without a file name
        /// makes Path.Combine throw, which GetMail turns into 0.
        /// </summary>
        private static string Save(MimePart part)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(part.FileName));
            using (FileStream stream = File.Create(path))
            {
                part.Content.DecodeTo(stream);
            }
            return path;
        }
    }
}
