// Stand-in for the Gmail v1 client library (Google.Apis.Gmail.v1), which NuGet does not serve
// here, and for the Gmail service behind it: one mailbox for "me" held in memory and shared by
// every GmailService of the process. Raw messages are parsed with MimeKit. Only the members that
// DaldaLio calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;
using MimeKit;
using MessagePart = Google.Apis.Gmail.v1.Data.MessagePart;

namespace Google.Apis.Gmail.v1
{
    public class GmailService
    {
        public static class Scope
        {
            public const string MailGoogleCom = "https://mail.google.com/";
        }

        /// <summary>
        /// The initializer is ignored. Instead of calling the Gmail API over HTTP, every
        /// GmailService here works on the same in-memory mailbox.
        /// </summary>
        public GmailService(BaseClientService.Initializer initializer)
        {
        }

        public UsersResource Users { get; } = new UsersResource();
    }

    /// <summary>The mailbox: labels, messages and the attachments' bytes.</summary>
    internal static class Mailbox
    {
        public static readonly object Lock = new object();
        public static readonly List<Label> Labels = new List<Label>();
        public static readonly List<Message> Messages = new List<Message>();
        public static readonly Dictionary<string, byte[]> Attachments = new Dictionary<string, byte[]>();
        public static readonly Dictionary<string, string> RawText = new Dictionary<string, string>();
        static int userLabels = 0;

        static Mailbox()
        {
            foreach (string id in new[] { "INBOX", "SENT", "DRAFT", "TRASH", "SPAM", "UNREAD", "STARRED", "IMPORTANT" })
                Labels.Add(new Label() { Id = id, Name = id, Type = "system" });
        }

        public static void CheckUser(string userId)
        {
            if (userId != "me" && userId != Admin.Directory.directory_v1.DirectoryStore.AccountEmail)
                throw Server.Error(HttpStatusCode.Forbidden, "Delegation denied for " + userId);
        }

        public static Label CreateLabel(Label sent)
        {
            if (Labels.Any(l => string.Equals(l.Name, sent.Name, StringComparison.OrdinalIgnoreCase)))
                throw Server.Error(HttpStatusCode.Conflict, "Label name exists or conflicts");
            Label label = Server.Copy(sent);
            label.Id = "Label_" + (++userLabels);
            label.Type = "user";
            label.LabelListVisibility = label.LabelListVisibility ?? "labelShow";
            label.MessageListVisibility = label.MessageListVisibility ?? "show";
            Labels.Add(label);
            return label;
        }

        /// <summary>A copy with the counts taken from the mailbox.</summary>
        public static Label Counted(string labelId)
        {
            Label label = Labels.FirstOrDefault(l => l.Id == labelId);
            if (label == null)
                throw Server.NotFound("label " + labelId);
            Label copy = Server.Copy(label);
            copy.ETag = Server.ETag();
            List<Message> with = Messages.Where(m => m.LabelIds.Contains(labelId)).ToList();
            List<Message> unread = with.Where(m => m.LabelIds.Contains("UNREAD")).ToList();
            copy.MessagesTotal = with.Count;
            copy.MessagesUnread = unread.Count;
            copy.ThreadsTotal = with.Select(m => m.ThreadId).Distinct().Count();
            copy.ThreadsUnread = unread.Select(m => m.ThreadId).Distinct().Count();
            return copy;
        }

        public static Message Find(string id)
        {
            Message msg = Messages.FirstOrDefault(m => m.Id == id);
            if (msg == null)
                throw Server.NotFound("message " + id);
            return msg;
        }

        public static void CheckLabels(IEnumerable<string> labelIds)
        {
            foreach (string id in labelIds ?? new List<string>())
                if (!Labels.Any(l => l.Id == id))
                    throw Server.Error(HttpStatusCode.BadRequest, "Invalid label: " + id);
        }

        /// <summary>Parses the base64url MIME text of Raw into a stored message.</summary>
        public static Message Store(Message sent, IList<string> labelIds)
        {
            if (string.IsNullOrEmpty(sent.Raw))
                throw Server.Error(HttpStatusCode.BadRequest, "'raw' RFC822 payload message string or uploading message via /upload/* URL required");
            CheckLabels(labelIds);
            string base64 = sent.Raw.Replace('-', '+').Replace('_', '/');
            byte[] raw = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
            MimeMessage mime = MimeMessage.Load(new MemoryStream(raw));
            if (mime.From.Count == 0)
                mime.From.Add(MailboxAddress.Parse(Admin.Directory.directory_v1.DirectoryStore.AccountEmail));
            Message msg = new Message() { Id = Server.NewId(16), LabelIds = new List<string>(labelIds ?? new List<string>()) };
            // Any ThreadId given is used as it is. Gmail adds a message to a thread only when its
            // References or In-Reply-To headers and its subject also fit that thread.
            msg.ThreadId = sent.ThreadId ?? msg.Id;
            msg.SizeEstimate = raw.Length;
            msg.InternalDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            msg.HistoryId = (ulong)Messages.Count + 1;
            msg.Payload = Part(mime.Body, "", msg.Id);
            msg.Payload.Headers = mime.Headers.Select(h => new MessagePartHeader() { Name = h.Field, Value = h.Value }).Concat(msg.Payload.Headers).ToList();
            string text = mime.TextBody ?? "";
            msg.Snippet = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            msg.Snippet = msg.Snippet.Substring(0, Math.Min(200, msg.Snippet.Length));
            Messages.Insert(0, msg);
            RawText[msg.Id] = sent.Raw;
            return msg;
        }

        /// <summary>
        /// One part of the tree: text as base64url data in the body, a file as an attachment id.
        /// </summary>
        static MessagePart Part(MimeEntity entity, string partId, string messageId)
        {
            MessagePart part = new MessagePart() { PartId = partId, MimeType = entity.ContentType.MimeType.ToLower(), Filename = "" };
            part.Headers = entity.Headers.Select(h => new MessagePartHeader() { Name = h.Field, Value = h.Value }).ToList();
            part.Body = new MessagePartBody() { Size = 0 };
            if (entity is Multipart multipart)
            {
                part.Parts = new List<MessagePart>();
                for (int i = 0; i < multipart.Count; i++)
                    part.Parts.Add(Part(multipart[i], (partId == "" ? "" : partId + ".") + i, messageId));
            }
            else if (entity is MimePart mimePart)
            {
                MemoryStream content = new MemoryStream();
                mimePart.Content.DecodeTo(content);
                byte[] bytes = content.ToArray();
                part.Body.Size = bytes.Length;
                part.Filename = mimePart.FileName ?? "";
                if (part.Filename != "")
                {
                    part.Body.AttachmentId = "ANGjdJ" + Server.NewId(40);
                    Attachments[messageId + "/" + part.Body.AttachmentId] = bytes;
                }
                else
                {
                    part.Body.Data = Base64Url(bytes);
                }
            }
            return part;
        }

        public static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
        }

        public static void Delete(string id)
        {
            Message msg = Find(id);
            Messages.Remove(msg);
            foreach (MessagePart part in Parts(msg.Payload))
                if (part.Body.AttachmentId != null)
                    Attachments.Remove(id + "/" + part.Body.AttachmentId);
        }

        public static IEnumerable<MessagePart> Parts(MessagePart part)
        {
            yield return part;
            foreach (MessagePart child in part.Parts ?? new List<MessagePart>())
                foreach (MessagePart p in Parts(child))
                    yield return p;
        }
    }

    /// <summary>
    /// The search terms of Messages.List: words, "-" negation and the operators that the mail
    /// handler builds.
    /// </summary>
    internal static class Query
    {
        /// <summary>
        /// Terms are joined only by AND. OR, braces and parentheses have no special meaning here,
        /// though Gmail search supports them, so OR is searched as a plain word.
        /// </summary>
        public static bool Matches(Message msg, string q)
        {
            foreach (string raw in Terms(q))
            {
                bool negate = raw.StartsWith("-") && raw.Length > 1;
                string term = negate ? raw.Substring(1) : raw;
                if (Term(msg, term) == negate)
                    return false;
            }
            return true;
        }

        static IEnumerable<string> Terms(string q)
        {
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in (q ?? "") + " ")
            {
                if (c == '"')
                    quoted = !quoted;
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0)
                        yield return current.ToString();
                    current.Clear();
                }
                else
                    current.Append(c);
            }
        }

        static string Header(Message msg, string name)
        {
            return string.Join(", ", msg.Payload.Headers.Where(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value));
        }

        static bool Has(string text, string word)
        {
            return (text ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool HasLabel(Message msg, string value)
        {
            return msg.LabelIds.Any(id => string.Equals(id, value, StringComparison.OrdinalIgnoreCase) ||
                Mailbox.Labels.Any(l => l.Id == id && string.Equals(l.Name.Replace(' ', '-'), value.Replace(' ', '-'), StringComparison.OrdinalIgnoreCase)));
        }

        static long Seconds(string value)
        {
            long seconds;
            if (long.TryParse(value, out seconds))
                return seconds;
            return new DateTimeOffset(DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture), TimeSpan.Zero).ToUnixTimeSeconds();
        }

        static bool Term(Message msg, string term)
        {
            int colon = term.IndexOf(':');
            string op = colon > 0 ? term.Substring(0, colon).ToLower() : "";
            string value = colon > 0 ? term.Substring(colon + 1) : term;
            long sent = (msg.InternalDate ?? 0) / 1000;
            switch (op)
            {
                case "from":
                case "to":
                case "cc":
                case "bcc":
                case "subject":
                    return Has(Header(msg, op), value);
                case "label":
                case "in":
                case "l":
                    return HasLabel(msg, value) || (op == "in" && value.ToLower() == "anywhere");
                case "is":
                    switch (value.ToLower())
                    {
                        case "unread": return msg.LabelIds.Contains("UNREAD");
                        case "read": return !msg.LabelIds.Contains("UNREAD");
                        case "starred": return msg.LabelIds.Contains("STARRED");
                        default: return HasLabel(msg, value);
                    }
                case "has":
                    return value.ToLower() == "attachment" ? Mailbox.Parts(msg.Payload).Any(p => p.Filename != "") : HasLabel(msg, value);
                case "filename":
                    return Mailbox.Parts(msg.Payload).Any(p => Has(p.Filename, value));
                case "after":
                case "newer":
                    return sent > Seconds(value);
                case "before":
                case "older":
                    return sent < Seconds(value);
                case "larger":
                    // Only a plain byte count parses here. Gmail also accepts sizes with a suffix
                    // such as 10M, and in this stub those throw a FormatException.
                    return msg.SizeEstimate > long.Parse(value);
                case "smaller":
                    return msg.SizeEstimate < long.Parse(value);
                case "rfc822msgid":
                    return Header(msg, "Message-ID").Trim('<', '>') == value.Trim('<', '>');
                default:
                    // A bare term matches as a case-insensitive substring of the headers and text
                    // parts. Gmail matches whole words, so a search for part of a word can find
                    // messages here that Gmail would not.
                    return Has(Header(msg, "Subject") + " " + Header(msg, "From") + " " + Header(msg, "To") + " " + Header(msg, "Cc") + " " + Body(msg.Payload), term);
            }
        }

        static string Body(MessagePart payload)
        {
            return string.Join(" ", Mailbox.Parts(payload).Where(p => p.Body.Data != null).Select(p => Encoding.UTF8.GetString(Convert.FromBase64String(p.Body.Data.Replace('-', '+').Replace('_', '/')))));
        }
    }

    public class UsersResource
    {
        public LabelsResource Labels { get; } = new LabelsResource();
        public MessagesResource Messages { get; } = new MessagesResource();

        public class LabelsResource
        {
            public ListRequest List(string userId)
            {
                return new ListRequest() { UserId = userId };
            }

            public GetRequest Get(string userId, string id)
            {
                return new GetRequest() { UserId = userId, Id = id };
            }

            public CreateRequest Create(Label body, string userId)
            {
                return new CreateRequest() { Body = body, UserId = userId };
            }

            public class ListRequest
            {
                internal string UserId;

                public ListLabelsResponse Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        return new ListLabelsResponse() { Labels = Mailbox.Labels.Select(l => Mailbox.Counted(l.Id)).ToList() };
                    }
                }
            }

            public class GetRequest
            {
                internal string UserId;
                internal string Id;

                public Label Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        return Mailbox.Counted(Id);
                    }
                }
            }

            public class CreateRequest
            {
                internal Label Body;
                internal string UserId;

                public Label Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        return Mailbox.Counted(Mailbox.CreateLabel(Body).Id);
                    }
                }
            }
        }

        public class MessagesResource
        {
            public ListRequest List(string userId)
            {
                return new ListRequest() { UserId = userId };
            }

            public GetRequest Get(string userId, string id)
            {
                return new GetRequest() { UserId = userId, Id = id };
            }

            public SendRequest Send(Message body, string userId)
            {
                return new SendRequest() { Body = body, UserId = userId };
            }

            public InsertRequest Insert(Message body, string userId)
            {
                return new InsertRequest() { Body = body, UserId = userId };
            }

            public ModifyRequest Modify(ModifyMessageRequest body, string userId, string id)
            {
                return new ModifyRequest() { Body = body, UserId = userId, Id = id };
            }

            public TrashRequest Trash(string userId, string id)
            {
                return new TrashRequest() { UserId = userId, Id = id };
            }

            public DeleteRequest Delete(string userId, string id)
            {
                return new DeleteRequest() { UserId = userId, Id = id };
            }

            public BatchDeleteRequest BatchDelete(BatchDeleteMessagesRequest body, string userId)
            {
                return new BatchDeleteRequest() { Body = body, UserId = userId };
            }

            /// <summary>
            /// Newest first, only Id and ThreadId, Messages null when nothing matches. Without
            /// LabelIds, TRASH and SPAM are left out.
            /// </summary>
            public class ListRequest
            {
                internal string UserId;
                public Repeatable<string> LabelIds { get; set; }
                public string Q { get; set; }
                public string PageToken { get; set; }

                public ListMessagesResponse Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        List<string> labels = LabelIds == null ? new List<string>() : LabelIds.ToList();
                        List<Message> matches = Mailbox.Messages.Where(m =>
                            (labels.Count > 0 ? labels.All(m.LabelIds.Contains) : !m.LabelIds.Contains("TRASH") && !m.LabelIds.Contains("SPAM")) &&
                            Query.Matches(m, Q)).Select(m => new Message() { Id = m.Id, ThreadId = m.ThreadId }).ToList();
                        string next;
                        List<Message> page = Server.Page(matches, PageToken, null, out next);
                        return new ListMessagesResponse() { Messages = page.Count == 0 ? null : page, NextPageToken = next };
                    }
                }
            }

            /// <summary>The full message, or with Format Raw the MIME text in Raw and no Payload.</summary>
            public class GetRequest
            {
                internal string UserId;
                internal string Id;
                public FormatEnum? Format { get; set; }

                /// <summary>
                /// Raw is the only value here; the library's enum also has Minimal, Full and
                /// Metadata.
                /// </summary>
                public enum FormatEnum
                {
                    Raw
                }

                public Message Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        Message msg = Server.Copy(Mailbox.Find(Id));
                        if (Format == FormatEnum.Raw)
                        {
                            msg.Payload = null;
                            msg.Raw = Mailbox.RawText[Id];
                        }
                        return msg;
                    }
                }
            }

            public class SendRequest
            {
                internal Message Body;
                internal string UserId;

                public Message Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        // The message is only stored, with the SENT label, and nothing is
                        // delivered to its recipients. Gmail sends it.
                        Message msg = Mailbox.Store(Body, new List<string>() { "SENT" });
                        return new Message() { Id = msg.Id, ThreadId = msg.ThreadId, LabelIds = msg.LabelIds.ToList() };
                    }
                }
            }

            public class InsertRequest
            {
                internal Message Body;
                internal string UserId;

                public Message Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        Message msg = Mailbox.Store(Body, Body.LabelIds);
                        return new Message() { Id = msg.Id, ThreadId = msg.ThreadId, LabelIds = msg.LabelIds.ToList() };
                    }
                }
            }

            public class ModifyRequest
            {
                internal ModifyMessageRequest Body;
                internal string UserId;
                internal string Id;

                public Message Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        Message msg = Mailbox.Find(Id);
                        Mailbox.CheckLabels(Body.AddLabelIds);
                        Mailbox.CheckLabels(Body.RemoveLabelIds);
                        foreach (string id in Body.AddLabelIds ?? new List<string>())
                            if (!msg.LabelIds.Contains(id))
                                msg.LabelIds.Add(id);
                        foreach (string id in Body.RemoveLabelIds ?? new List<string>())
                            msg.LabelIds.Remove(id);
                        return Server.Copy(msg);
                    }
                }
            }

            public class TrashRequest
            {
                internal string UserId;
                internal string Id;

                public Message Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        Message msg = Mailbox.Find(Id);
                        msg.LabelIds.Remove("INBOX");
                        if (!msg.LabelIds.Contains("TRASH"))
                            msg.LabelIds.Add("TRASH");
                        return Server.Copy(msg);
                    }
                }
            }

            public class DeleteRequest
            {
                internal string UserId;
                internal string Id;

                public string Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        Mailbox.Delete(Id);
                        return "";
                    }
                }
            }

            public class BatchDeleteRequest
            {
                internal BatchDeleteMessagesRequest Body;
                internal string UserId;

                public string Execute()
                {
                    lock (Mailbox.Lock)
                    {
                        Mailbox.CheckUser(UserId);
                        foreach (string id in Body.Ids)
                            if (Mailbox.Messages.Any(m => m.Id == id))
                                Mailbox.Delete(id);
                        return "";
                    }
                }
            }

            public class AttachmentsResource
            {
                public class GetRequest
                {
                    readonly string userId, messageId, id;

                    /// <summary>
                    /// The service argument is ignored; the request reads the one shared mailbox.
                    /// </summary>
                    public GetRequest(GmailService service, string userId, string messageId, string id)
                    {
                        this.userId = userId;
                        this.messageId = messageId;
                        this.id = id;
                    }

                    public MessagePartBody Execute()
                    {
                        lock (Mailbox.Lock)
                        {
                            Mailbox.CheckUser(userId);
                            Mailbox.Find(messageId);
                            byte[] bytes;
                            if (id == null || !Mailbox.Attachments.TryGetValue(messageId + "/" + id, out bytes))
                                throw Server.NotFound("attachment " + id);
                            return new MessagePartBody() { AttachmentId = id, Size = bytes.Length, Data = Mailbox.Base64Url(bytes) };
                        }
                    }
                }
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    public class Label
    {
        public string ETag { get; set; }
        public string Id { get; set; }
        public string LabelListVisibility { get; set; }
        public string MessageListVisibility { get; set; }
        public int? MessagesTotal { get; set; }
        public int? MessagesUnread { get; set; }
        public string Name { get; set; }
        public int? ThreadsTotal { get; set; }
        public int? ThreadsUnread { get; set; }
        public string Type { get; set; }
    }

    public class ListLabelsResponse
    {
        public IList<Label> Labels { get; set; }
    }

    public class ListMessagesResponse
    {
        public IList<Message> Messages { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Message
    {
        public string ETag { get; set; }
        public ulong? HistoryId { get; set; }
        public string Id { get; set; }
        public long? InternalDate { get; set; }
        public IList<string> LabelIds { get; set; }
        public MessagePart Payload { get; set; }
        public string Raw { get; set; }
        public int? SizeEstimate { get; set; }
        public string Snippet { get; set; }
        public string ThreadId { get; set; }
    }

    public class MessagePart
    {
        public MessagePartBody Body { get; set; }
        public string ETag { get; set; }
        public string Filename { get; set; }
        public IList<MessagePartHeader> Headers { get; set; }
        public string MimeType { get; set; }
        public string PartId { get; set; }
        public IList<MessagePart> Parts { get; set; }
    }

    public class MessagePartBody
    {
        public string AttachmentId { get; set; }
        public string Data { get; set; }
        public int? Size { get; set; }
    }

    public class MessagePartHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ModifyMessageRequest
    {
        public IList<string> AddLabelIds { get; set; }
        public IList<string> RemoveLabelIds { get; set; }
    }

    public class BatchDeleteMessagesRequest
    {
        public IList<string> Ids { get; set; }
    }

    /// <summary>
    /// Empty in this stub; the library's Draft carries Id and Message.
    /// </summary>
    public class Draft
    {
    }
}
