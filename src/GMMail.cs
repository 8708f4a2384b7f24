/*
 * Connects to the Gmail API and lets a caller treat labels as folders and messages as records.
 * SetService builds the GmailService from OAuth credentials, and every request uses that service
 * together with UserID, which defaults to "me". Folder methods list, open, count and create
 * labels. Record methods list, open, delete and save messages in two forms: Gmail Message objects
 * edited through SetFieldData and GetFieldData, and System.Net.Mail messages that MimeKit converts
 * into base64url raw text. OpenRecord must run before the attachment accessors because it fills
 * the shared attachment list they index, and it also clears the pending label removals that
 * SetFieldData collects and SaveRecord applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Requests;
using System.Threading;


namespace DaldaLio
{
    class GMMail
    {
        /// <summary>
        /// Gmail's system label ID for the trash. ClearDeletedRecords passes it straight to
        /// Labels.Get as a label ID, the same way it would pass a user label's ID.
        /// </summary>
        private static string LABEL_TRASH = "TRASH";
        private static string LABEL_INBOX = "INBOX";
        private static string LABEL_SENTMAIL = "SENT";
        private static string LABEL_UNREAD = "UNREAD";

        /// <summary>
        /// Shared error slot. SetError receives a message, a GMErrors code and sometimes a detail
        /// such as a field name or an exception message. Many methods return a sentinel (null,
        /// false, -1 or "!!ERROR!!") and leave the reason here, while others let exceptions escape.
        /// Callers therefore have to handle both. The slot is not cleared between calls except
        /// where a method calls ClearError first, so a stale error can remain after a later
        /// success.
        /// </summary>
        public GMError lastError;

        /// <summary>
        /// Null until SetService receives credentials, and null again after SetService(null). Every
        /// request is built from this field, so a call made while it is null fails as soon as the
        /// request is built. Depending on the method, that failure is either thrown or recorded in
        /// lastError.
        /// </summary>
        private GmailService service;

        /// <summary>
        /// Holds the folder argument most recently given to NewFolder.
        /// </summary>
        private Label m_currentFolderParent;
        /// <summary>
        /// Updated only when OpenFolder or NewFolder succeeds, and returned by GetCurrentFolder.
        /// </summary>
        private Label m_currentFolder;
        private Draft m_currentDraft;
        /// <summary>
        /// Set by both SaveRecord overloads to the message the API returned. After a send, it is
        /// the newly sent message rather than the object that was passed in.
        /// </summary>
        public Message m_currentMessage;

        // Google/Gmail specific.
        private List<string> LabelIDsToRemove;

        // Attachment handling variable for the request object.
        private List<MessagePart> ListAttachments;


        /// <summary>
        /// Gmail user ID placed in every request path. The constructor sets "me", which the Gmail
        /// API reads as the account the credentials belong to. An empty string makes most API
        /// methods stop before any request, returning their sentinel with UserIDUnspecified in
        /// lastError.
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// Leaves service null, so SetService has to run with real credentials before any method
        /// that reaches the API.
        /// </summary>
        public GMMail()
        {
            service = null;
            UserID = "me";
            lastError = new GMError();
        }


        public void WriteLog(string contents)
        {
        }

        /// <summary>
        /// Produces unpadded base64url text, the form the Gmail API takes in Message.Raw. The text
        /// is encoded as UTF-8 bytes and then as standard base64. After that, '+' becomes '-', '/'
        /// becomes '_', and every '=' padding character is removed. For example, "hi" is bytes 0x68
        /// 0x69, which is "aGk=" in standard base64, so the result is "aGk".
        /// </summary>
        public string Encode(string text)
        {
            var textBytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(textBytes).Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        /// <summary>
        /// Restores the standard base64 alphabet but adds no padding back. Convert.FromBase64String
        /// only accepts a length that is a multiple of four, so the input must already carry its
        /// '=' padding. For example, "aGk=" decodes to "hi", while "aGk" throws FormatException.
        /// Non-UTF-8 bytes are decoded with replacement characters rather than rejected.
        /// </summary>
        public static string Decode(string text)
        {
            var codedBytes = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/'));
            return Encoding.UTF8.GetString(codedBytes);
        }


        /// <summary>
        /// Builds the GmailService that all later calls share. The credentials add OAuth headers to
        /// each HTTP request, and AppName is sent as the application name. Null credentials clear
        /// the service and still return true, so a true result does not mean API calls will work.
        /// Exceptions from construction are rethrown unchanged.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials is null)
                {
                    // Null user credentials passed for service. Logged out?
                    service = null;
                    return true;
                }

                // Create a new Gmail API service
                service = new GmailService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName
                });

                if (service is null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the user's labels, both system and user-created, from one Labels.List call. Each
        /// Label here is the list entry the API sent back, and GetCount fetches fresh counts
        /// separately. Returns null with UserIDUnspecified when UserID is empty. Any API error,
        /// including one caused by a null service, propagates to the caller.
        /// </summary>
        public IList<Label> GetFolderList()
        {
            IList<Label> LabelList = null;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return null;
            }

            try
            {
                UsersResource.LabelsResource.ListRequest req = service.Users.Labels.List(UserID);

                ListLabelsResponse response = req.Execute();

                LabelList = response.Labels;
            }
            catch (Exception e)
            {
                throw;
            }

            return LabelList;
        }

        /// <summary>
        /// Lists the messages that carry one label, optionally narrowed by a filter of the form
        /// kind|value, and follows NextPageToken until every page is read. The entries hold message
        /// and thread IDs. OpenRecord fetches a full message by its ID. Returns null when UserID is
        /// empty, and also when the first page has no messages, so callers must treat null as a
        /// possible empty result.
        /// </summary>
        public IList<Message> GetRecordList(Label label, string filter = "")
        {
            IList<Message> msgList = null;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return null;
            }

            try
            {
                UsersResource.MessagesResource.ListRequest req = service.Users.Messages.List(UserID);
                // Messages.List returns messages that carry every listed label ID, so a single ID
                // limits the result to that one label. label must be non-null, or this line throws
                // and the exception propagates.
                req.LabelIds = new List<string>() { label.Id };
                if (filter != "")
                {
                    // The text before the first '|' selects the filter kind, and the text after it
                    // is the value. Only filterValues[1] is read, so a value that itself contains
                    // '|' is cut at that character. A filter with no '|' makes filterValues[1]
                    // throw IndexOutOfRangeException, which propagates. An unrecognised kind
                    // leaves Q unset, so the whole label is listed.
                    string[] filterValues = filter.Split('|');
                    switch (filterValues[0])
                    {
                        case "lastmod":
                            // Converts the value to Unix seconds for Gmail's after: search
                            // operator. Convert.ToDateTime parses with the current culture, and
                            // ToUniversalTime treats an unspecified kind as local time. The tick
                            // difference from the epoch is then divided by 10,000,000 ticks per
                            // second, truncating. For example, a UTC time 90 minutes after the
                            // epoch gives 54,000,000,000 ticks, divided by 10,000,000 that is
                            // 5400, so Q becomes "after:5400".
                            long epochTicks = new DateTime(1970, 1, 1).Ticks;
                            long unixTime = (Convert.ToDateTime(filterValues[1]).ToUniversalTime().Ticks - epochTicks) / TimeSpan.TicksPerSecond;
                            req.Q = "after:" + unixTime;
                            break;
                        case "filterstring":
                            // The value goes to Gmail unchanged as a search query, so any Gmail
                            // search syntax can be used here, for example a sender or subject
                            // operator.
                            req.Q = filterValues[1];
                            break;
                    }
                }
                ListMessagesResponse response = req.Execute();
                // When the first page is empty, Messages is null. The method then returns null
                // rather than an empty list, and the page loop does not run.
                if (response.Messages != null)
                {
                    // msgList is the first page's own list, and later pages are appended to it in
                    // place. The same request object is reused with only PageToken changed, so the
                    // label and query stay the same across pages. For example, pages of 100, 100
                    // and 40 messages produce one list of 240.
                    msgList = response.Messages;
                    while (response.NextPageToken != null)
                    {
                        req.PageToken = response.NextPageToken;
                        response = req.Execute();

                        foreach (Message msg in response.Messages)
                        {
                            msgList.Add(msg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return msgList;
        }

        /// <summary>
        /// Fetches the label again by ID rather than reading the counts on folder, so the result
        /// reflects the server at call time. Only folder.Id is used. Returns MessagesTotal as an
        /// int, or -1 when UserID is empty or the API gives no total. An unknown label ID (HTTP
        /// 404) gives 0. Every other API error is thrown to the caller.
        /// </summary>
        public int GetCount(Label folder)
        {
            int count = -1;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return -1;
            }

            try
            {
                UsersResource.LabelsResource.GetRequest request = service.Users.Labels.Get(UserID, folder.Id);
                try
                {
                    Label label = request.Execute();

                    if (label.MessagesTotal is object)
                    {
                        count = (int)label.MessagesTotal;
                    }
                }
                catch (GoogleApiException ex)
                {
                    // Only a 404 becomes a count of 0. Any other status, such as an authorisation
                    // failure or a rate limit, goes to the caller.
                    if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                        // The specified ID was not found, return 0
                        count = 0;
                    }
                    else
                    {
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                throw;
            }

            return count;
        }

        /// <summary>
        /// Reads one property from a Label object already in memory, with no API call. The name is
        /// matched case-insensitively, so "MessagesTotal" and "messagestotal" are the same. A null
        /// folder or propName throws, and the exception is rethrown. An unknown name returns
        /// "!!ERROR!!" and records InvalidFieldName with that name as the detail.
        /// </summary>
        public string GetFolderProperty(Label folder, string propName)
        {
            string propData = "";

            try
            {
                switch (propName.ToLower())
                {
                    case "etag":
                        propData = folder.ETag;
                        break;
                    // "resourcename" is an alias for the label ID, the same alias GetFieldData
                    // accepts for messages.
                    case "id":
                    case "resourcename":
                        propData = folder.Id;
                        break;
                    case "labellistvisibility":
                        propData = folder.LabelListVisibility;
                        break;
                    case "messagelistvisibility":
                        propData = folder.MessageListVisibility;
                        break;
                    case "messagestotal":
                        // The count is a nullable number. string.Format turns 12 into "12", and a
                        // missing count becomes "0" rather than an empty string. An unknown count
                        // and an empty label therefore read the same here, and GetCount returns
                        // the server's count instead.
                        propData = folder.MessagesTotal is object ? string.Format("{0}", folder.MessagesTotal) : "0";
                        break;
                    case "messagesunread":
                        propData = folder.MessagesUnread is object ? string.Format("{0}", folder.MessagesUnread) : "0";
                        break;
                    case "name":
                        propData = folder.Name;
                        break;
                    case "threadstotal":
                        propData = folder.ThreadsTotal is object ? string.Format("{0}", folder.ThreadsTotal) : "0";
                        break;
                    case "threadsunread":
                        propData = folder.ThreadsUnread is object ? string.Format("{0}", folder.ThreadsUnread) : "0";
                        break;
                    case "type":
                        propData = folder.Type;
                        break;
                    default:
                        // The rejected name goes into lastError as the detail, and the caller
                        // receives the same "!!ERROR!!" sentinel the record methods use.
                        lastError.SetError("Invalid folder property name specified", GMErrors.InvalidFieldName, propName);
                        propData = "!!ERROR!!";
                        break;
                }
            }
            catch (GoogleApiException ex)
            {
                if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    // The specified ID was not found, return an empty value
                    propData = "";
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return propData;
        }

        /// <summary>
        /// Fetches one label by ID and makes it the current folder. A 404 returns null without
        /// touching lastError. An empty UserID returns null with UserIDUnspecified. Any other API
        /// error is thrown.
        /// </summary>
        public Label OpenFolder(string folderID)
        {
            Label folder = null;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return null;
            }

            try
            {
                UsersResource.LabelsResource.GetRequest request = service.Users.Labels.Get(UserID, folderID);
                folder = request.Execute();
                // The current folder changes only after Execute succeeds, so a failed or not-found
                // open keeps whichever folder was current before.
                m_currentFolder = folder;
            }
            catch (GoogleApiException ex)
            {
                if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    // The specified ID was not found, return null
                    folder = null;
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return folder;
        }

        /// <summary>
        /// Permanently deletes trashed messages. It reads the TRASH label, lists the messages
        /// carrying it, and sends their IDs in one BatchDelete call. Returns true when messages
        /// were deleted or the trash was already empty. Google API errors return false with a
        /// General error in lastError. Other exceptions, for example from a null service, are
        /// rethrown.
        /// </summary>
        public bool ClearDeletedRecords()
        {
            bool bRetVal = false;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return false;
            }

            try
            {
                // Insure the TRASH folder is opened, and if so, clear all messages.
                Label trashFolder = null;
                // TRASH is a system label ID, so the method asks Labels.Get for it directly
                // instead of searching the label list by name.
                UsersResource.LabelsResource.GetRequest request = service.Users.Labels.Get(UserID, LABEL_TRASH);
                trashFolder = request.Execute();

                if (trashFolder is object)
                {
                    UsersResource.MessagesResource.ListRequest req = service.Users.Messages.List(UserID);
                    // Assigning the single ID string makes the label filter contain just the trash
                    // label.
                    req.LabelIds = trashFolder.Id;
                    ListMessagesResponse response;
                    try
                    {
                        response = req.Execute();
                    }
                    catch (GoogleApiException ex)
                    {
                        // A 404 from the listing is treated as an empty trash, and the method
                        // returns true at once without any deletion.
                        if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                        {
                            // Empty records, return true
                            return true;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                    // Only the IDs in this one list response are collected, and NextPageToken is
                    // not read. Each call therefore deletes at most the messages of the first page
                    // returned. When the trash is empty, Messages is null and the method still
                    // returns true.
                    if (response.Messages is object && response.Messages.Count > 0)
                    {
                        // All IDs go into a single BatchDelete request instead of one Delete call
                        // per message.
                        BatchDeleteMessagesRequest bdreq = new BatchDeleteMessagesRequest() { Ids = new List<string>() };
                        for (int i = 0; i < response.Messages.Count; i++)
                        {
                            bdreq.Ids.Add(response.Messages[i].Id);
                        }
                        // BatchDelete removes the messages for good rather than moving them
                        // anywhere, and it returns no body. Success is judged only by the absence
                        // of an exception.
                        UsersResource.MessagesResource.BatchDeleteRequest bdrequest = service.Users.Messages.BatchDelete(bdreq, UserID);
                        bdrequest.Execute();
                        bRetVal = true;
                    }
                    else
                    {
                        bRetVal = true;
                    }
                }
                else
                {
                    lastError.SetError("Unable to acquire the TRASH label.", GMErrors.General);
                }
            }
            catch (GoogleApiException ex)
            {
                // This handler covers the Labels.Get and BatchDelete calls. A 404 here means the
                // TRASH label itself could not be read. Any other API error records the exception
                // message as the detail.
                if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    lastError.SetError("Could not locate the TRASH label for clearing.", GMErrors.General);
                }
                else
                {

                    lastError.SetError("Exception received from Google API:", GMErrors.General, ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return bRetVal;
        }

        /// <summary>
        /// Stores folder as the current parent, then asks the API to create a label with only Name
        /// set. Any failure, including a name the API rejects because it already exists, returns
        /// false. In that case the exception message is recorded in lastError and nothing is
        /// thrown.
        /// </summary>
        public bool NewFolder(Label folder, string folderName)
        {
            bool bRetVal = false;

            try
            {
                m_currentFolderParent = folder;

                Label label = new Label();
                label.Name = folderName;
                UsersResource.LabelsResource.CreateRequest request = service.Users.Labels.Create(label, UserID);
                // The created label, carrying its server-assigned ID, replaces the current folder,
                // so GetCurrentFolder returns it next.
                m_currentFolder = request.Execute();
                bRetVal = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", GMErrors.General, ex.Message);
            }

            return bRetVal;
        }

        /// <summary>
        /// Returns the label last stored by OpenFolder or NewFolder. Returns null with a General
        /// error in lastError when neither has succeeded on this object yet.
        /// </summary>
        public Label GetCurrentFolder()
        {
            if (m_currentFolder is null)
            {
                lastError.SetError("No current label folder in memory.", GMErrors.General);
                return null;
            }

            return m_currentFolder;
        }

        /// <summary>
        /// Fetches a full message by ID and, on success, resets the per-message state. Pending
        /// label removals are discarded, and the attachment list is rebuilt from this message's
        /// parts. The attachment accessors read that list, so they always describe the message
        /// opened last. A 404 returns null without setting lastError, and other failures return
        /// null with the reason in lastError.
        /// </summary>
        public Message OpenRecord(string messageId)
        {
            Message retMsg = null;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return null;
            }

            try
            {
                UsersResource.MessagesResource.GetRequest request = service.Users.Messages.Get(UserID, messageId);

                Message msg = request.Execute();

                if (msg is null)
                {
                    lastError.SetError("No email found with that record ID", GMErrors.General);
                }
                else
                {
                    retMsg = msg;

                    // Reset any label deletions since we're reading new info
                    LabelIDsToRemove = null;

                    // Build attachment list.
                    if (ListAttachments is null)
                    {
                        // The list is created once and then reused. Clear empties it before
                        // BuildAttachmentList refills it, so attachment counts never build up
                        // across messages.
                        ListAttachments = new List<MessagePart>();
                    }
                    ListAttachments.Clear();

                    // Insure all atachment headers are built as they are a list due to supporting multi-part messages
                    BuildAttachmentList(msg);
                }
            }
            catch (GoogleApiException ex)
            {
                if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    // Signifies "NOT FOUND"
                    return null;
                }
                else
                {

                    lastError.SetError("Exception received from Google API:", GMErrors.General, ex.Message);
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception opening the record", GMErrors.General, ex.Message);
            }


            return retMsg;
        }

        /// <summary>
        /// Starts the attachment walk from the children of the top-level payload. The payload
        /// itself is not checked for a filename. A message whose payload has no child parts, such
        /// as a single text body, leaves the list empty. Payload must be non-null, or this throws,
        /// and OpenRecord's catch records it.
        /// </summary>
        void BuildAttachmentList(Message msg)
        {
            if (msg.Payload.Parts != null)
            {
                BuildAttachmentListRecur(msg.Payload.Parts);
            }
        }

        /// <summary>
        /// Adds each part with a non-empty Filename before descending into that part's own
        /// children, so the list follows pre-order over the MIME tree. For example, for parts
        /// [body, mixed[a.pdf, inner[b.png]], c.txt] the list becomes a.pdf, b.png, c.txt, and
        /// index 1 in the accessors means b.png. Parts without a filename, such as text bodies, are
        /// walked but never added.
        /// </summary>
        void BuildAttachmentListRecur(IList<MessagePart> msgParts)
        {
            if (msgParts is null || msgParts.Count == 0)
            {
                return;
            }

            foreach (MessagePart msgPart in msgParts)
            {
                if (!string.IsNullOrEmpty(msgPart.Filename))
                {
                    ListAttachments.Add(msgPart);
                }

                if (msgPart.Parts != null)
                {
                    BuildAttachmentListRecur(msgPart.Parts);
                }
            }
        }





        /// <summary>
        /// Returns an empty MailMessage. It is meant to be filled through the MailMessage overloads
        /// of SetFieldData and AddAttachment and then passed to the MailMessage overload of
        /// SaveRecord.
        /// </summary>
        public System.Net.Mail.MailMessage NewNetRecord()
        {
            System.Net.Mail.MailMessage retMsg = null;

            try
            {
                retMsg = new System.Net.Mail.MailMessage();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", GMErrors.General, ex.Message);
                return null;
            }

            return retMsg;
        }

        /// <summary>
        /// Returns an empty Gmail Message with no labels, payload or headers. SetFieldData creates
        /// those parts on demand as fields are set.
        /// </summary>
        public Message NewRecord()
        {
            Message retMsg = null;

            try
            {
                retMsg = new Message();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", GMErrors.General, ex.Message);
                return null;
            }

            return retMsg;
        }

        /// <summary>
        /// Gets the full message to check that it exists. A 404 is reported as false without setting
        /// lastError; any other failure is recorded in lastError.
        /// </summary>
        public bool RecordExists(string recordID)
        {
            // The API doesn't allow us to ask if a record exists or not, so we grab the whole record
            // and check that it came back with the requested ID.

            bool retVal = false;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return false;
            }

            try
            {
                UsersResource.MessagesResource.GetRequest request = service.Users.Messages.Get(UserID, recordID);

                Message msg = null;

                try
                {
                    msg = request.Execute();
                    if (msg is object && msg.Id == recordID)
                    {
                        retVal = true;
                    }
                }
                catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception while testing for record existence", GMErrors.General, ex.Message);
                return false;
            }

            return retVal;
        }

        /// <summary>
        /// Confirms the message exists with a Get, then trashes it, or deletes it outright when
        /// bPermanent is true. An unknown ID makes the Get throw, so not-found ends up as false
        /// with the exception message in lastError rather than as a separate result. An empty
        /// UserID returns false with UserIDUnspecified.
        /// </summary>
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            bool bDeleted = false;

            if (UserID == "")
            {
                lastError.SetError("No User ID specified.", GMErrors.UserIDUnspecified);
                return false;
            }

            try
            {
                // This one requires a get, as we have to retreive the message ID.
                UsersResource.MessagesResource.GetRequest request = service.Users.Messages.Get(UserID, recordID);

                // The Get fetches the whole message only to prove it exists. msg.Id then equals
                // recordID, and nothing is deleted when this call throws.
                Message msg = request.Execute();

                if (bPermanent)
                {
                    // Permanently delete the message right off.
                    UsersResource.MessagesResource.DeleteRequest req = service.Users.Messages.Delete(UserID, msg.Id);
                    // Delete removes the message immediately and cannot be undone. It does not
                    // pass through the trash, so ClearDeletedRecords never sees it.
                    req.Execute();
                }
                else
                {
                    // Trash adds the TRASH label. The message can still be opened by ID until
                    // ClearDeletedRecords or a permanent delete removes it.
                    UsersResource.MessagesResource.TrashRequest req = service.Users.Messages.Trash(UserID, msg.Id);
                    req.Execute();
                }

                bDeleted = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception deleting a record", GMErrors.General, ex.Message);
            }

            return bDeleted;
        }

        /// <summary>
        /// Saves a Gmail Message. A new record is sent, or with optParams "dontsend" (any case) it
        /// is stored with the DRAFT label. An existing record has its labels modified and, unless
        /// "dontsend" is given, is then sent. Returns the saved message ID, or "!!ERROR!!" with
        /// lastError set.
        /// </summary>
        public string SaveRecord(Message msg, string parentID, string optParams, bool newRecord)
        {
            string retVal = "!!ERROR!!";

            try
            {
                bool bSend = true;
                // optParams is lowered without a null check, so it must be non-null. A null value
                // throws, and the catch returns "!!ERROR!!" with the exception in lastError. Any
                // text other than "dontsend" counts as send.
                if (optParams.ToLower() == "dontsend")
                {
                    bSend = false;
                }

                Message retMsg = null;

                if (newRecord)
                {
                    // This is a new message, do the insert thang.
                    if (bSend)
                    {
                        UsersResource.MessagesResource.SendRequest request = service.Users.Messages.Send(msg, UserID);
                        retMsg = request.Execute();
                    }
                    else
                    {
                        // Insert stores the message in the mailbox without sending it. The DRAFT
                        // label makes it appear among drafts. Any labels already on msg are
                        // replaced by this one-item list.
                        msg.LabelIds = new List<string> { "DRAFT" };
                        UsersResource.MessagesResource.InsertRequest request = service.Users.Messages.Insert(msg, UserID);
                        retMsg = request.Execute();
                    }
                }
                else
                {
                    // This is a modified message, do the modify thing.
                    ModifyMessageRequest mmRequest = new ModifyMessageRequest();
                    // Every label now on msg is sent as an addition, including labels it already
                    // had. msg.LabelIds must be non-null, or the foreach throws and the save fails
                    // with lastError set. Labels moved into LabelIDsToRemove by SetFieldData have
                    // already left LabelIds, so no ID is both added and removed. For example,
                    // LabelIds [INBOX] plus pending UNREAD adds INBOX and removes UNREAD.
                    foreach (string str in msg.LabelIds)
                    {
                        if (mmRequest.AddLabelIds is null)
                        {
                            mmRequest.AddLabelIds = new List<string>();
                        }
                        mmRequest.AddLabelIds.Add(str);
                    }
                    if (LabelIDsToRemove is object)
                    {
                        foreach (string str in LabelIDsToRemove)
                        {
                            if (mmRequest.RemoveLabelIds is null)
                            {
                                mmRequest.RemoveLabelIds = new List<string>();
                            }
                            mmRequest.RemoveLabelIds.Add(str);
                        }
                    }

                    // A ModifyMessageRequest carries only label IDs. This call therefore changes
                    // labels and nothing else, and payload or header edits made on msg are not
                    // sent.
                    UsersResource.MessagesResource.ModifyRequest request = service.Users.Messages.Modify(mmRequest, UserID, msg.Id);

                    retMsg = request.Execute();

                    //If message was created (like, modified to include the DRAFT label because it was created with NEW)
                    // and we are supposed to send it, send the new message
                    if (retMsg is object)
                    {
                        if (bSend)
                        {
                            // Send takes the whole message as Raw, which a get in raw format gives.
                            UsersResource.MessagesResource.GetRequest rawRequest = service.Users.Messages.Get(UserID, retMsg.Id);
                            rawRequest.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Raw;
                            // Sending creates a new message with its own ID. retMsg is replaced,
                            // so the returned ID and m_currentMessage refer to the sent copy,
                            // while the modified message keeps its ID and labels.
                            retMsg = service.Users.Messages.Send(new Message() { Raw = rawRequest.Execute().Raw }, UserID).Execute();
                        }
                    }
                    // Pending removals are cleared after a modify that did not throw, whether or
                    // not a send followed, so a second save does not repeat them.
                    if (LabelIDsToRemove is object)
                    {
                        LabelIDsToRemove.Clear();
                    }
                    LabelIDsToRemove = null;
                }

                // retMsg is null only if an Execute call returned null. That case returns
                // "!!ERROR!!" and is recorded as EventWriteFail.
                if (retMsg is object)
                {
                    // The returned ID is the server's. After a send it identifies the sent
                    // message, and after a draft insert it identifies the stored copy.
                    retVal = retMsg.Id;
                    m_currentMessage = retMsg;
                }
                else
                {
                    lastError.SetError("Failed to create or update event", GMErrors.EventWriteFail);
                    retVal = "!!ERROR!!";
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception saving the record", GMErrors.General, ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Converts a System.Net.Mail message to MIME with MimeKit and encodes its text as unpadded
        /// base64url for Raw. For a new record, it either sends the message or, when optParams is
        /// "dontsend" in any case, stores it with the DRAFT label. Returns the server's message ID,
        /// or "!!ERROR!!" with lastError set when any step throws.
        /// </summary>
        public string SaveRecord(System.Net.Mail.MailMessage msg, string optParams, bool newRecord)
        {
            string retVal = "!!ERROR!!";

            try
            {
                // CreateFromMailMessage builds the MIME structure from the recipients, subject,
                // body and attachments set through SetFieldData and AddAttachment. Attachment
                // streams must still be open at this point.
                MimeKit.MimeMessage mimeMsg = MimeKit.MimeMessage.CreateFromMailMessage(msg);

                // ToString renders the whole MIME message as text. Encode then turns its UTF-8
                // bytes into unpadded base64url, the form Raw expects.
                Message newMessage = new Message() { Raw = Encode(mimeMsg.ToString()) };

                bool bSend = true;
                // A null optParams is accepted here and means send.
                if (optParams != null && optParams.ToLower() == "dontsend")
                {
                    bSend = false;
                }

                Message retMsg = null;

                if (newRecord)
                {
                    // This is a new message, do the insert thang.
                    if (bSend)
                    {
                        var request = service.Users.Messages.Send(newMessage, UserID);
                        retMsg = request.Execute();
                    }
                    else
                    {
                        // Inserting with only the DRAFT label stores the raw message in the
                        // mailbox without delivering it to any recipient.
                        newMessage.LabelIds = new List<string> { "DRAFT" };
                        var request = service.Users.Messages.Insert(newMessage, UserID);
                        retMsg = request.Execute();
                    }
                }
                else
                {
                    // This is a modified message, do the modify thing.
                    var mmrequest = new ModifyMessageRequest();
                    foreach (var str in newMessage.LabelIds)
                    {
                        mmrequest.AddLabelIds.Add(str);
                    }

                    if (bSend)
                    {
                        var request = service.Users.Messages.Modify(mmrequest, UserID, newMessage.Id);

                        retMsg = request.Execute();

                        //If message was created (like, modified to include the DRAFT label because it was created with NEW)
                        // and we are supposed to send it, send the new message
                        if (retMsg is object)
                        {
                            service.Users.Messages.Send(retMsg, UserID);
                            retMsg = request.Execute();
                        }
                    }
                    else
                    {
                        // This is also the modification of content of the record and adding it the DRAFT label...
                        mmrequest.AddLabelIds.Add("DRAFT");
                        var request = service.Users.Messages.Modify(mmrequest, UserID, newMessage.Id);
                        retMsg = request.Execute();
                    }
                }

                // On success, the server's ID is returned and the returned message becomes
                // m_currentMessage. A null result is recorded as EventWriteFail.
                if (retMsg is object)
                {
                    retVal = retMsg.Id;
                    m_currentMessage = retMsg;
                }
                else
                {
                    lastError.SetError("Failed to create or update event", GMErrors.EventWriteFail);
                    retVal = "!!ERROR!!";
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception saving the record", GMErrors.General, ex.Message);
            }

            return retVal;
        }

        // Function to decompress (gunzip) attachment data using the GzipStream functionality of the .NET framework.
        // Returns a memory stream of the unzipped data.
        private MemoryStream Decompress(byte[] data)
        {
            WriteLog("Entered Decompress subroutine");
            if (data is null)
            {
                WriteLog("Data is null, exiting.");
                return null;
            }

            WriteLog("Allocating Stream and Result data streams");
            // ms is owned by the GZipStream and is disposed when the using block ends. outStream
            // is not, so it stays open and is returned to the caller.
            MemoryStream ms = new MemoryStream(data);
            MemoryStream outStream = new MemoryStream();

            // Data that is not valid gzip makes the stream throw InvalidDataException. The catch
            // rethrows it, and AddAttachment then records it in lastError.
            try
            {
                using (System.IO.Compression.GZipStream archiveStream = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    WriteLog("Using DecompressionStream.CopyTo function...");
                    archiveStream.CopyTo(outStream);
                    WriteLog("Setting result stream position to 0");
                    // After CopyTo, the position sits at the end of the data. Rewinding to 0 lets
                    // a reader that starts from the current position, such as an Attachment, see
                    // every byte.
                    outStream.Position = 0;
                }
            }
            catch (Exception ex)
            {
                WriteLog("Throwing exception!");
                throw;
            }

            if (outStream.Length > 0)
            {
                WriteLog("Result length: " + outStream.Length);
            }
            else
            {
                WriteLog("Result length is 0 or less. Bad write?");
            }

            WriteLog("Exiting Decompress subroutine");

            return outStream;
        }

        // Add an attachment to the specified user's mail message.
        public bool AddAttachment(System.Net.Mail.MailMessage msg, byte[] data, string filename, bool isCompressed)
        {
            bool bRetVal = true;

            lastError.ClearError();

            WriteLog("Entered AddAttachment MailHandler subroutine");

            try
            {
                WriteLog("Determining File Stream data type");
                MemoryStream fs;
                if (isCompressed)
                {
                    WriteLog("Data is compressed, decompressing...");
                    fs = Decompress(data);
                }
                else
                {
                    WriteLog("Data is uncompressed, allocating data as new memory stream");
                    fs = new MemoryStream(data);
                }

                // Create the mail attachment.
                if (fs is null)
                {
                    WriteLog("ERROR - Attachment data stream is invalid");
                    lastError.SetError("Attachment data stream is invalid.", GMErrors.General);
                    bRetVal = false;
                }
                else
                {
                    WriteLog("Attachment is valid. Creating new attachment object.");
                    // The Attachment keeps the stream, and the stream is not disposed here. It has
                    // to stay readable until SaveRecord converts the message, so disposing it
                    // early would make the attachment unreadable.
                    System.Net.Mail.Attachment mailAttach = new System.Net.Mail.Attachment(fs, filename);

                    WriteLog("Adding attachment to message.");
                    msg.Attachments.Add(mailAttach);

                    WriteLog("Contents of attachment array:");
                    foreach (System.Net.Mail.Attachment att in msg.Attachments)
                    {
                        WriteLog($"Name: {att.Name}, Size: {att.ContentStream.Length}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("ERROR - Exception adding attachment: " + ex.Message);
                lastError.SetError("Exception adding attachment", GMErrors.General, ex.Message);
                bRetVal = false;
            }

            WriteLog("Exiting the AddAttachment subroutine.");

            return bRetVal;
        }

        // Add an attachment to the specified user's mail message.
        public bool AddAttachment(System.Net.Mail.MailMessage msg, string filePath, string filename)
        {
            bool bRetVal = true;

            lastError.ClearError();

            try
            {
                // Create the mail attachment.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                System.Net.Mail.Attachment mailAttach = new System.Net.Mail.Attachment(fs, filename);
                msg.Attachments.Add(mailAttach);
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception adding attachment", GMErrors.General, ex.Message);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Returns the size of the attachment list built by the last OpenRecord. msg is not
        /// consulted, so the count belongs to the message opened last. Before any message has been
        /// opened, the count is 0.
        /// </summary>
        public int GetAttachmentCount(Message msg)
        {
            int count = 0;

            lastError.ClearError();

            try
            {
                if (ListAttachments is object)
                {
                    return ListAttachments.Count;
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return count;
        }

        private int GetAttachmentCountFromParts(IList<MessagePart> msgPart)
        {
            int count = 0;

            if (msgPart is object && msgPart.Count > 0)
            {
                foreach (MessagePart part in msgPart)
                {
                    if (!string.IsNullOrEmpty(part.Filename))
                    {
                        count = count + 1;
                    }

                    if (part.Parts != null)
                    {
                        count += GetAttachmentCountFromParts(part.Parts);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Downloads one attachment's bytes. The part comes from the list built by the last
        /// OpenRecord, and its AttachmentId is fetched under msg.Id, so msg must be the message
        /// that was opened. On success, fileName receives the part's filename. On a failure caught
        /// here, null is returned with RecordIDNotInFolder in lastError, and fileName is left as it
        /// was passed. API errors are rethrown.
        /// </summary>
        public byte[] GetAttachmentData(Message msg, int index, ref string fileName)
        {
            byte[] bRetVal = null;

            lastError.ClearError();

            try
            {
                if (ListAttachments is object && ListAttachments.Count >= 0)
                {
                    // Only indexes past the end are caught here. With 2 attachments, index 2 fails
                    // because 2 > 1. With an empty list, Count - 1 is -1, so index 0 is reported
                    // as out of bounds. A negative index passes this check, and ElementAt then
                    // throws ArgumentOutOfRangeException, which is rethrown.
                    if (index > ListAttachments.Count - 1)
                    {
                        lastError.SetError("Index out of bounds.", GMErrors.RecordIDNotInFolder);
                        return null;
                    }

                    MessagePart part = ListAttachments.ElementAt(index);

                    UsersResource.MessagesResource.AttachmentsResource.GetRequest request = new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msg.Id, part.Body.AttachmentId);

                    MessagePartBody mpb = request.Execute();

                    // Attachment data arrives as base64url. Putting '+' and '/' back gives
                    // standard base64 for Convert.FromBase64String, which also needs the length to
                    // be a multiple of four.
                    string base64String = mpb.Data;
                    base64String = base64String.Replace('-', '+');
                    base64String = base64String.Replace('_', '/');
                    bRetVal = Convert.FromBase64String(base64String);
                    fileName = part.Filename;
                }
                else
                {
                    lastError.SetError("No attachments found for the message.", GMErrors.RecordIDNotInFolder);
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return bRetVal;
        }

        private byte[] GetAttachmentDataFromParts(IList<MessagePart> msgPart, int index, string msgId, ref string fileName, int fileIdx = 0)
        {
            byte[] bRetVal = null;

            if (msgPart is object && msgPart.Count > 0)
            {
                foreach (MessagePart part in msgPart)
                {
                    if (!string.IsNullOrEmpty(part.Filename))
                    {
                        if (fileIdx == index)
                        {
                            UsersResource.MessagesResource.AttachmentsResource.GetRequest request = new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msgId, part.Body.AttachmentId);

                            MessagePartBody mpb = request.Execute();

                            string base64String = mpb.Data;
                            base64String = base64String.Replace('-', '+');
                            base64String = base64String.Replace('_', '/');
                            bRetVal = Convert.FromBase64String(base64String);
                            fileName = part.Filename;

                            break;
                        }
                        fileIdx = fileIdx + 1;
                    }

                    if (part.Parts is object)
                    {
                        bRetVal = GetAttachmentDataFromParts(part.Parts, index, msgId, ref fileName, fileIdx);
                        if (bRetVal is object)
                        {
                            break;
                        }
                    }
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Performs the same list lookup and download as GetAttachmentData but writes the bytes to
        /// filePath. Every failure, API errors included, returns false with lastError set instead
        /// of throwing, and the bad-index and no-list cases use RecordIDNotInFolder. msg must be
        /// the message last opened, since its ID is combined with a part from the shared list.
        /// </summary>
        public bool SaveAttachmentToFile(Message msg, string filePath, int index)
        {
            bool bRetVal = true;

            lastError.ClearError();

            try
            {
                if (ListAttachments is object && ListAttachments.Count >= 0)
                {
                    if (index > ListAttachments.Count - 1)
                    {
                        lastError.SetError("Index out of bounds.", GMErrors.RecordIDNotInFolder);
                        return false;
                    }

                    MessagePart part = ListAttachments.ElementAt(index);

                    UsersResource.MessagesResource.AttachmentsResource.GetRequest request = new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msg.Id, part.Body.AttachmentId);

                    MessagePartBody mpb = request.Execute();

                    string base64String = mpb.Data;
                    base64String = base64String.Replace('-', '+');
                    base64String = base64String.Replace('_', '/');
                    byte[] buffer = Convert.FromBase64String(base64String);

                    // WriteAllBytes creates the file or replaces an existing one at filePath. A
                    // missing directory or a denied write throws, and the catch below turns that
                    // into false.
                    System.IO.File.WriteAllBytes(filePath, buffer);
                }
                else
                {
                    lastError.SetError("No attachments found for the message.", GMErrors.RecordIDNotInFolder);
                    return false;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception encountered while saving attachment to file", GMErrors.General, ex.Message);
                return false;
            }

            return bRetVal;
        }

        private bool SaveAttachmentFromParts(IList<MessagePart> msgPart, string msgId, int index, string filePath, int fileIdx = 0)
        {
            bool bRetVal = false;

            if (msgPart is object && msgPart.Count > 0)
            {
                foreach (MessagePart part in msgPart)
                {
                    if (!string.IsNullOrEmpty(part.Filename))
                    {
                        if (fileIdx == index)
                        {
                            UsersResource.MessagesResource.AttachmentsResource.GetRequest request = new UsersResource.MessagesResource.AttachmentsResource.GetRequest(service, UserID, msgId, part.Body.AttachmentId);

                            MessagePartBody mpb = request.Execute();

                            string base64String = mpb.Data;
                            base64String = base64String.Replace('-', '+');
                            base64String = base64String.Replace('_', '/');
                            byte[] buffer = Convert.FromBase64String(base64String);

                            System.IO.File.WriteAllBytes(filePath, buffer);
                            break;
                        }

                        fileIdx++;
                    }

                    if (part.Parts is object)
                    {
                        bRetVal = SaveAttachmentFromParts(part.Parts, msgId, index, filePath, fileIdx);

                        if (bRetVal)
                        {
                            break;
                        }
                    }
                }
            }

            return bRetVal;
        }


        /// <summary>
        /// Returns the Content-ID header of an attachment in the last opened message, the value an
        /// HTML body uses to refer to an inline image through cid:. "!!ERROR!!" marks a bad index
        /// or that no message has been opened. An empty string means the part has no such header. A
        /// part with no header list throws, and the exception is rethrown.
        /// </summary>
        public string GetAttachmentContentID(Message msg, int index)
        {
            string contentID = "";

            lastError.ClearError();

            try
            {
                if (ListAttachments is object && ListAttachments.Count >= 0)
                {
                    if (index > ListAttachments.Count - 1)
                    {
                        lastError.SetError("Index out of bounds.", GMErrors.RecordIDNotInFolder);
                        return "!!ERROR!!";
                    }

                    MessagePart part = ListAttachments.ElementAt(index);

                    // GetPayloadField lowers the name to "contentid" and accepts either Content-Id
                    // or Content-ID. The value is returned exactly as stored, angle brackets
                    // included if present.
                    contentID = GetPayloadField(part.Headers, "ContentId");
                }
                else
                {
                    lastError.SetError("No attachments found for the message.", GMErrors.RecordIDNotInFolder);
                    return "!!ERROR!!";
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return contentID;
        }

        private string GetAttachmentContentIDFromParts(IList<MessagePart> msgPart, int index, int fileIdx = 0)
        {
            string contentId = "";

            if (msgPart is object && msgPart.Count > 0)
            {
                foreach (MessagePart part in msgPart)
                {
                    if (!string.IsNullOrEmpty(part.Filename))
                    {
                        if (fileIdx == index)
                        {
                            contentId = GetPayloadField(part.Headers, "ContentId");
                            break;
                        }

                        fileIdx++;
                    }

                    if (part.Parts is object)
                    {
                        contentId = GetAttachmentContentIDFromParts(part.Parts, index, fileIdx);
                        if (contentId != "")
                        {
                            break;
                        }
                    }
                }
            }

            return contentId;
        }

        /// <summary>
        /// Returns the filename of the attachment at index in the last opened message, without any
        /// API call. Its sentinel and error codes match GetAttachmentContentID.
        /// </summary>
        public string GetAttachmentName(Message msg, int index)
        {
            string filename = "";

            lastError.ClearError();

            try
            {
                if (ListAttachments is object && ListAttachments.Count >= 0)
                {
                    if (index > ListAttachments.Count - 1)
                    {
                        lastError.SetError("Index out of bounds.", GMErrors.RecordIDNotInFolder);
                        return "!!ERROR!!";
                    }

                    MessagePart part = ListAttachments.ElementAt(index);

                    filename = part.Filename;
                }
                else
                {
                    lastError.SetError("No attachments found for the message.", GMErrors.RecordIDNotInFolder);
                    return "!!ERROR!!";
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return filename;
        }

        private string GetAttachmentNameFromParts(IList<MessagePart> msgPart, int index, int fileIdx = 0)
        {
            string filename = "";

            if (msgPart is object && msgPart.Count > 0)
            {
                foreach (MessagePart part in msgPart)
                {
                    if (!string.IsNullOrEmpty(part.Filename))
                    {
                        if (fileIdx == index)
                        {
                            filename = part.Filename;
                            break;
                        }

                        fileIdx++;
                    }

                    if (part.Parts is object)
                    {
                        filename = GetAttachmentNameFromParts(part.Parts, index, fileIdx);
                        if (filename != "")
                        {
                            break;
                        }
                    }
                }
            }

            return filename;
        }


        /// <summary>
        /// Sets one named field on a Gmail Message, matching names case-insensitively. Plain
        /// message and payload properties are written directly. Label names edit LabelIds and the
        /// pending removal list that SaveRecord sends. Any other name is tried as a header through
        /// SetPayloadField. Returns false only for an unknown name or when a step throws. Read-only
        /// names set lastError but still return true, so callers must check lastError as well.
        /// </summary>
        public bool SetFieldData(Message msg, string field, string value)
        {
            bool bRetVal = true;

            try
            {
                switch (field.ToLower())
                {
                    case "etag":
                        msg.ETag = value;
                        break;
                    case "historyid":
                        // Server-assigned values. The attempt is recorded as ReadOnlyField with
                        // the field name, and the message is left unchanged.
                        lastError.SetError("This field is a read-only field.", GMErrors.ReadOnlyField, field);
                        break;
                    case "id":
                        lastError.SetError("This field is a read-only field.", GMErrors.ReadOnlyField, field);
                        break;
                    case "internaldate":
                        lastError.SetError("This field is a read-only field.", GMErrors.ReadOnlyField, field);
                        break;
                    case "labelids":
                        // Adds the label once, so setting INBOX twice leaves one entry. Every
                        // entry in this list is sent as an addition when SaveRecord modifies an
                        // existing message.
                        if (msg.LabelIds is null)
                        {
                            msg.LabelIds = new List<string>();
                            msg.LabelIds.Add(value);
                        }
                        else if (!msg.LabelIds.Contains(value))
                        {
                            msg.LabelIds.Add(value);
                        }
                        break;
                    case "labelidstoremove":
                        // Removal is recorded only when msg already has a LabelIds list; otherwise
                        // the value is not recorded. The pending list belongs to this object, not
                        // to msg, and lasts until the next modify save or OpenRecord. For example,
                        // LabelIds [INBOX, UNREAD] with value UNREAD leaves LabelIds [INBOX] and
                        // pending UNREAD.
                        if (msg.LabelIds is object)
                        {
                            if (LabelIDsToRemove is null)
                            {
                                LabelIDsToRemove = new List<string>();
                            }

                            if (!LabelIDsToRemove.Contains(value))
                            {
                                LabelIDsToRemove.Add(value);

                                if (msg.LabelIds.Contains(value))
                                {
                                    msg.LabelIds.Remove(value);
                                }
                            }
                        }
                        break;
                    case "payloadbody":
                    case "body":
                        // The text is stored base64url-encoded on the top-level payload, and the
                        // payload is created if missing. GetFieldData reads it back as "body" only
                        // once payloadmimetype contains "plain". With no MIME type set, that read
                        // throws and returns "" with lastError set.
                        if (msg.Payload is null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.Body = SetBody(value);
                        break;
                    case "payloadetag":
                        if (msg.Payload is null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.ETag = value;
                        break;
                    case "payloadfilename":
                        if (msg.Payload is null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.Filename = value;
                        break;
                    case "payloadmimetype":
                        if (msg.Payload is null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.MimeType = value;
                        break;
                    case "payloadpartid":
                        if (msg.Payload is null)
                        {
                            msg.Payload = new MessagePart();
                        }
                        msg.Payload.PartId = value;
                        break;
                    case "payloadparts":
                        lastError.SetError("This field is a read-only field.", GMErrors.ReadOnlyField, field);
                        break;
                    case "raw":
                        lastError.SetError("This field is a read-only field.", GMErrors.ReadOnlyField, field);
                        break;
                    case "sizeestimate":
                        // Convert.ToInt32 throws FormatException for non-numeric text and
                        // OverflowException beyond the int range. The catch below turns either
                        // into false.
                        msg.SizeEstimate = Convert.ToInt32(value);
                        break;
                    case "snippet":
                        msg.Snippet = value;
                        break;
                    case "threadid":
                        msg.ThreadId = value;
                        break;
                    default:
                        // Unknown names are tried as headers. This branch also creates the payload
                        // and header list when they are missing, then appends. Headers are
                        // appended, never replaced, so setting Subject twice leaves two Subject
                        // headers, and GetPayloadField returns the first non-empty one. A name
                        // SetPayloadField does not know returns false with InvalidFieldName.
                        if ((msg.Payload is null) || (msg.Payload.Headers is null))
                        {
                            MessagePartHeader header = SetPayloadField(field, value);
                            if (header is object)
                            {
                                if (msg.Payload is null)
                                {
                                    msg.Payload = new MessagePart();
                                }
                                if (msg.Payload.Headers is null)
                                {
                                    msg.Payload.Headers = new List<MessagePartHeader>();
                                }
                                msg.Payload.Headers.Add(header);
                            }
                            else
                            {
                                lastError.SetError("Invalid field name specified.", GMErrors.InvalidFieldName, field);
                                bRetVal = false;
                            }
                        }
                        else
                        {
                            MessagePartHeader header = SetPayloadField(field, value);
                            if (header is object)
                            {
                                msg.Payload.Headers.Add(header);
                            }
                            else
                            {
                                lastError.SetError("Invalid field name specified.", GMErrors.InvalidFieldName, field);
                                bRetVal = false;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception setting field data", GMErrors.General, ex.Message);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Reads one named field from a Gmail Message as text, matching names case-insensitively.
        /// Any name not matched below is looked up as a header through GetPayloadField. Missing
        /// values come back as "" or null depending on the field. Any exception, such as a message
        /// without a payload or an unparsable date header, gives "" with lastError set.
        /// </summary>
        public string GetFieldData(Message msg, string field)
        {
            string fieldVal = "";

            try
            {
                switch (field.ToLower())
                {
                    case "etag":
                        fieldVal = msg.ETag;
                        break;
                    case "historyid":
                        fieldVal = msg.HistoryId is null ? "" : string.Format("{0}", msg.HistoryId);
                        break;
                    case "id":
                    case "resourcename":
                        fieldVal = msg.Id;
                        break;
                    case "internaldate":
                    case "creationdate":
                    case "created":
                        // InternalDate is milliseconds since the Unix epoch, so 1,500 becomes the
                        // epoch plus 1.5 seconds. The result stays in UTC and is formatted with
                        // the current culture's general date and time pattern. A null InternalDate
                        // returns "". The "creationdate" name comes here and never reaches the
                        // X-Mail-Created-Date header.
                        if (msg.InternalDate is object)
                        {
                            DateTime epochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            var dt = epochTime.AddMilliseconds((long)msg.InternalDate);
                            fieldVal = dt.ToString();
                        }
                        break;
                    case "labelids":
                        // Labels are joined with newline characters, so [INBOX, UNREAD] becomes
                        // "INBOX\nUNREAD". An empty list gives "", and a null list throws, which
                        // the catch turns into "" with lastError set.
                        if (msg.LabelIds.Count > 0)
                        {
                            fieldVal += msg.LabelIds[0];
                            for (int i = 1; i < msg.LabelIds.Count; i++)
                            {
                                fieldVal += "\n";
                                fieldVal += msg.LabelIds[i];
                            }
                        }
                        break;
                    case "payloadbody":
                    case "body":
                        // A single-part message keeps its body on the payload and is returned only
                        // when the MIME type contains "plain". A single-part HTML message
                        // therefore yields "" here and is read through "htmlbody". A multipart
                        // message is searched with GetNestedBody instead.
                        if ((msg.Payload.Parts is null) && (msg.Payload.Body is object))
                        {
                            if (msg.Payload.MimeType.ToLower().Contains("plain"))
                            {
                                fieldVal = GetBody(msg.Payload.Body);
                            }
                        }
                        else
                        {
                            fieldVal = GetNestedBody(msg.Payload.Parts, "");
                        }
                        break;
                    case "htmlbody":
                        if ((msg.Payload.Parts is null) && (msg.Payload.Body is object))
                        {
                            if (msg.Payload.MimeType.ToLower().Contains("html"))
                            {
                                // The single-part case mirrors "body" but requires "html" in the
                                // MIME type. Multipart messages are searched with
                                // GetNestedHTMLBody.
                                fieldVal = GetHTMLBody(msg.Payload.Body);
                            }
                        }
                        else
                        {
                            fieldVal = GetNestedHTMLBody(msg.Payload.Parts, "");
                        }
                        break;
                    case "isbodyhtml":
                        if ((msg.Payload.Parts is null) && (msg.Payload.Body is object))
                        {
                            // Returns the text "true" or "false" rather than a bool. For multipart
                            // messages, GetBodyHTML decides by looking for an HTML leaf part.
                            fieldVal = msg.Payload.MimeType.Contains("html") ? "true" : "false";
                        }
                        else
                        {
                            fieldVal = GetBodyHTML(msg.Payload.Parts);
                        }
                        break;
                    case "payloadetag":
                        fieldVal = msg.Payload.ETag;
                        break;
                    case "payloadfilename":
                        fieldVal = msg.Payload.Filename;
                        break;
                    case "payloadmimetype":
                        fieldVal = msg.Payload.MimeType;
                        break;
                    case "payloadpartid":
                        fieldVal = msg.Payload.PartId;
                        break;
                    case "sizeestimate":
                        fieldVal = msg.SizeEstimate is null ? "" : msg.SizeEstimate.ToString();
                        break;
                    case "snippet":
                        fieldVal = msg.Snippet;
                        break;
                    case "threadid":
                        fieldVal = msg.ThreadId;
                        break;
                    default:
                        // Header lookup knows only the names GetPayloadField handles. When headers
                        // exist, an unknown name returns "" without touching lastError.
                        // InvalidFieldName is recorded only when the payload has no header list at
                        // all.
                        if (msg.Payload.Headers is object)
                        {
                            fieldVal = GetPayloadField(msg.Payload.Headers, field);
                        }
                        else
                        {
                            lastError.SetError("Invalid field name specified.", GMErrors.InvalidFieldName, field);
                            fieldVal = "";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception setting field data", GMErrors.General, ex.Message);
                fieldVal = "";
            }

            return fieldVal;
        }

        /// <summary>
        /// Sets one named field on a System.Net.Mail message, matching names case-insensitively.
        /// Address fields take several addresses separated by ';' and append to those already
        /// present. Enumerated settings match their values case-insensitively and fall back to a
        /// default, except deliverynotificationoptions, which an unrecognised value leaves
        /// unchanged. Returns false with InvalidFieldName for an unknown name, or with the
        /// exception message when parsing throws.
        /// </summary>
        public bool SetFieldData(System.Net.Mail.MailMessage msg, string field, string value)
        {
            bool bRetVal = true;

            try
            {
                switch (field.ToLower())
                {
                    // Setting the body also sets IsBodyHtml, which overwrites an earlier
                    // bodyformat or isbodyhtml. Set those after the body, or use htmlbody for HTML
                    // content.
                    case "body":
                        msg.Body = value;
                        msg.IsBodyHtml = false;
                        break;
                    case "htmlbody":
                        msg.Body = value;
                        msg.IsBodyHtml = true;
                        break;
                    case "bcc":
                        if (value != "")
                        {
                            // Each ';'-separated piece is added as given. An empty piece, such as
                            // the one after a trailing ';', makes Add throw. That returns false,
                            // and the pieces before it stay added.
                            string[] recipients = value.Split(';');
                            foreach (string recipient in recipients)
                            {
                                msg.Bcc.Add(recipient);
                            }
                        }
                        break;
                    case "bodyencoding":
                        if (value.ToLower() == "utf8")
                        {
                            msg.BodyEncoding = System.Text.Encoding.UTF8;
                        }
                        else if (value.ToLower() == "unicode")
                        {
                            msg.BodyEncoding = System.Text.Encoding.Unicode;
                        }
                        else
                        {
                            // Any value other than utf8 or unicode lands here. Encoding.Default is
                            // the system code page on .NET Framework and UTF-8 on .NET Core and
                            // later.
                            msg.BodyEncoding = System.Text.Encoding.Default;
                        }
                        break;
                    case "bodytransferencoding":
                        if (value.ToLower() == "base64")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                        }
                        else if (value.ToLower() == "8bit")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.EightBit;
                        }
                        else if (value.ToLower() == "quotedprintable")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable;
                        }
                        else if (value.ToLower() == "7bit")
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
                        }
                        else
                        {
                            msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Unknown;
                        }
                        break;
                    case "cc":
                        if (value != "")
                        {
                            string[] recipients = value.Split(';');
                            foreach (string recipient in recipients)
                            {
                                msg.CC.Add(recipient);
                            }
                        }
                        break;
                    case "deliverynotificationoptions":
                        if (value.ToLower() == "delay")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.Delay;
                        }
                        else if (value.ToLower() == "never")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.Never;
                        }
                        else if (value.ToLower() == "none")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.None;
                        }
                        else if (value.ToLower() == "onfailure")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnFailure;
                        }
                        else if (value.ToLower() == "onsuccess")
                        {
                            msg.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnSuccess;
                        }
                        break;
                    case "from":
                        if (value != "")
                        {
                            // MailAddress parses the text and throws FormatException for a
                            // malformed address, which the catch turns into false. An empty value
                            // leaves the current From unchanged.
                            msg.From = new System.Net.Mail.MailAddress(value);
                        }
                        break;
                    case "bodyformat":
                        // Only "html", in any case, turns HTML on. Every other value, including an
                        // empty one, turns it off.
                        if (value.ToLower() == "html")
                        {
                            msg.IsBodyHtml = true;
                        }
                        else
                        {
                            msg.IsBodyHtml = false;
                        }
                        break;
                    case "isbodyhtml":
                        // Only "true", in any case, selects HTML. Any other text, such as "yes" or
                        // "1", selects plain text.
                        msg.IsBodyHtml = (value.ToLower() == "true") ? true : false;
                        break;
                    case "priority":
                        if (value.ToLower() == "high")
                        {
                            msg.Priority = System.Net.Mail.MailPriority.High;
                        }
                        else if (value.ToLower() == "low")
                        {
                            msg.Priority = System.Net.Mail.MailPriority.Low;
                        }
                        else
                        {
                            // Any value other than high or low, including an empty one, resets the
                            // priority to Normal.
                            msg.Priority = System.Net.Mail.MailPriority.Normal;
                        }
                        break;
                    case "replyto":
                    case "replytolist":
                        if (value != "")
                        {
                            // Both field names feed the same ReplyToList, and addresses are
                            // appended the same way as for to, cc and bcc.
                            string[] recipients = value.Split(';');
                            foreach (string recipient in recipients)
                            {
                                msg.ReplyToList.Add(recipient);
                            }
                        }
                        break;
                    case "sender":
                        if (value != "")
                        {
                            msg.Sender = new System.Net.Mail.MailAddress(value);
                        }
                        break;
                    case "subject":
                        msg.Subject = value;
                        break;
                    case "subjectencoding":
                        if (value.ToLower() == "utf8")
                        {
                            msg.SubjectEncoding = System.Text.Encoding.UTF8;
                        }
                        else if (value.ToLower() == "unicode")
                        {
                            msg.SubjectEncoding = System.Text.Encoding.Unicode;
                        }
                        else
                        {
                            msg.SubjectEncoding = System.Text.Encoding.Default;
                        }
                        break;
                    case "to":
                        if (value != "")
                        {
                            string[] recipients = value.Split(';');
                            foreach (string recipient in recipients)
                            {
                                msg.To.Add(recipient);
                            }
                        }
                        break;
                    default:
                        lastError.SetError("Invalid field name specified.", GMErrors.InvalidFieldName, field);
                        bRetVal = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception setting field data", GMErrors.General, ex.Message);
                bRetVal = false;
            }

            return bRetVal;
        }


        // Nested body parts
        private MessagePartBody SetBody(string value)
        {
            // Base64url-encodes the UTF-8 text for a MessagePartBody. Unlike Encode, it keeps the
            // '=' padding, so GetBody can decode the result directly. For example, "hi" becomes
            // "aGk=".
            MessagePartBody body = new MessagePartBody();
            byte[] encData = Encoding.UTF8.GetBytes(value);
            string encodedText = System.Convert.ToBase64String(encData);
            encodedText = encodedText.Replace("+", "-");
            encodedText = encodedText.Replace("/", "_");
            body.Data = encodedText;
            return body;
        }

        private string GetBodyEncoding(IList<MessagePart> part, string curr)
        {
            string bodyContent = curr;

            if (part is null)
            {
                return bodyContent;
            }

            foreach (MessagePart p in part)
            {
                if (p.Parts is null)
                {
                    if ((p.Body is object) && (p.Body.Data is object))
                    {
                        foreach (MessagePartHeader h in p.Headers)
                        {
                            if (h.Name.ToLower() == "content-type")
                            {
                                bodyContent += h.Value;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    return GetBodyEncoding(p.Parts, bodyContent);
                }
            }

            return bodyContent;
        }

        /// <summary>
        /// Reports "true" when a leaf part here has a body and a MIME type containing "html", and
        /// "false" otherwise. The first part that has children ends the loop, and that subtree's
        /// answer is returned. For example, for [alternative[text/plain, text/html]] the answer is
        /// "true". Leaf parts need a non-null MimeType, or this throws.
        /// </summary>
        private string GetBodyHTML(IList<MessagePart> part)
        {
            string bodyContent = "false";

            if (part is null)
            {
                return bodyContent;
            }

            foreach (MessagePart p in part)
            {
                if (p.Parts is null)
                {
                    if ((p.Body is object) && (p.MimeType.Contains("html")))
                    {
                        bodyContent = "true";
                        break;
                    }
                }
                else
                {
                    return GetBodyHTML(p.Parts);
                }
            }

            return bodyContent;
        }

        /// <summary>
        /// Concatenates, starting from curr, the decoded text of each leaf whose MIME type contains
        /// "plain" and whose body has data. The first part that has children ends the loop with
        /// that subtree's result, so later siblings at the same level are not read. For example,
        /// for [text/plain "A", alternative[text/plain "B", text/html]] the result is "AB".
        /// </summary>
        private string GetNestedBody(IList<MessagePart> part, string curr)
        {
            string bodyContent = curr;

            if (part is null)
            {
                return bodyContent;
            }

            foreach (MessagePart p in part)
            {
                if (p.Parts is null)
                {
                    if ((p.MimeType.ToLower().Contains("plain")) && (p.Body is object) && (p.Body.Data is object))
                    {
                        bodyContent += GetBody(p.Body);
                    }
                }
                else
                {
                    return GetNestedBody(p.Parts, bodyContent);
                }
            }

            return bodyContent;
        }

        /// <summary>
        /// Follows the same walk as GetNestedBody but collects parts whose MIME type contains
        /// "html". For example, for [alternative[text/plain, text/html "&lt;p&gt;x&lt;/p&gt;"]] it
        /// returns "&lt;p&gt;x&lt;/p&gt;". Plain parts before the HTML one are skipped, not
        /// appended.
        /// </summary>
        private string GetNestedHTMLBody(IList<MessagePart> part, string curr)
        {
            string bodyContent = curr;

            if (part is null)
            {
                return bodyContent;
            }

            foreach (MessagePart p in part)
            {
                if (p.Parts is null)
                {
                    if ((p.MimeType.ToLower().Contains("html")) && (p.Body is object) && (p.Body.Data is object))
                    {
                        bodyContent += GetHTMLBody(p.Body);
                    }
                }
                else
                {
                    return GetNestedHTMLBody(p.Parts, bodyContent);
                }
            }

            return bodyContent;
        }

        /// <summary>
        /// Decodes base64url body data to UTF-8 text by restoring '+' and '/'. No padding is added,
        /// so the data must already be a multiple of four characters long, or FromBase64String
        /// throws FormatException. body.Data must be non-null.
        /// </summary>
        private string GetBody(MessagePartBody body)
        {
            string retVal = "";
            string sTemp = body.Data.Replace("-", "+");
            sTemp = sTemp.Replace("_", "/");
            byte[] dataBytes = Convert.FromBase64String(sTemp);
            retVal = Encoding.UTF8.GetString(dataBytes);
            return retVal;
        }

        /// <summary>
        /// Decodes the same way as GetBody. The HTML markup is returned as plain text and is not
        /// interpreted or cleaned.
        /// </summary>
        private string GetHTMLBody(MessagePartBody body)
        {
            string retVal = "";
            string sTemp = body.Data.Replace("-", "+");
            sTemp = sTemp.Replace("_", "/");
            byte[] dataBytes = Convert.FromBase64String(sTemp);
            retVal = Encoding.UTF8.GetString(dataBytes);
            return retVal;
        }





        // Payload fields
        private MessagePartHeader SetPayloadField(string field, string value)
        {
            // Maps a case-insensitive field name to a header with its canonical name, for
            // SetFieldData to append. An unknown name returns null, which SetFieldData reports as
            // InvalidFieldName. "encoding" and "contentencoding" both produce Content-Encoding.
            // The value is stored exactly as given, without format checks, so a date header is
            // parsed only when it is read back.
            MessagePartHeader header = null;

            switch (field.ToLower())
            {
                case "to":
                    header = new MessagePartHeader() { Name = "To", Value = value };//RFC 822 - Supported
                    break;
                case "from":
                    header = new MessagePartHeader() { Name = "From", Value = value };//RFC 822 - Supported
                    break;
                case "cc":
                    header = new MessagePartHeader() { Name = "Cc", Value = value };//RFC 822 - Supported
                    break;
                case "bcc":
                    header = new MessagePartHeader() { Name = "Bcc", Value = value };//RFC 822 - Supported
                    break;
                case "subject":
                    header = new MessagePartHeader() { Name = "Subject", Value = value }; //RFC 822 - Supported
                    break;
                case "creationdate":
                    // A custom header. GetFieldData sends "creationdate" to InternalDate, so this
                    // value is read back only through GetPayloadField, which accepts it alongside
                    // Creation-Date.
                    header = new MessagePartHeader() { Name = "X-Mail-Created-Date", Value = value };
                    break;
                case "date":
                    header = new MessagePartHeader() { Name = "Date", Value = value };
                    break;
                case "uniqueid":
                    header = new MessagePartHeader() { Name = "X-Universally-Unique-Identifier", Value = value };//Not in Gmail
                    break;
                case "messageid":
                    header = new MessagePartHeader() { Name = "Message-ID", Value = value };//RFC 822 - Unsupported
                    break;
                case "mimeversion":
                    header = new MessagePartHeader() { Name = "MIME-Version", Value = value };//MIME/HTTP
                    break;
                case "encoding":
                    header = new MessagePartHeader() { Name = "Content-Encoding", Value = value };//Not in Gmail sample
                    break;
                case "contenttype":
                    header = new MessagePartHeader() { Name = "Content-Type", Value = value };//Not in Gmail sample
                    break;
                case "contentlanguage":
                    header = new MessagePartHeader() { Name = "Content-Language", Value = value };//Not in Gmail sample
                    break;
                case "typeidentifier":
                    header = new MessagePartHeader() { Name = "Type-ID", Value = value };//RFC 822 OUtlook
                    break;
                case "threadtopic":
                    header = new MessagePartHeader() { Name = "Thread-Topic", Value = value };//RFC 822 Outlook
                    break;
                case "threadindex":
                    header = new MessagePartHeader() { Name = "Thread-Index", Value = value };//RFC 822 Outlook
                    break;
                case "importance":
                    header = new MessagePartHeader() { Name = "Importance", Value = value };//RFC 822 Outlook
                    break;
                case "acceptlanguage":
                    header = new MessagePartHeader() { Name = "Accept-Language", Value = value };//RFC 2616
                    break;
                case "accept":
                    header = new MessagePartHeader() { Name = "Accept", Value = value };//RFC 2616
                    break;
                case "acceptcharset":
                    header = new MessagePartHeader() { Name = "Accept-Charset", Value = value };//RFC 2616
                    break;
                case "acceptencoding":
                    header = new MessagePartHeader() { Name = "Accept-Encoding", Value = value };//RFC 2616
                    break;
                case "acceptpost":
                    header = new MessagePartHeader() { Name = "Accept-Post", Value = value };//W3 C Working
                    break;
                case "acceptranges":
                    header = new MessagePartHeader() { Name = "Accept-Ranges", Value = value };//RFC 2616
                    break;
                case "age":
                    header = new MessagePartHeader() { Name = "Age", Value = value };//RFC 2616
                    break;
                case "authorization":
                    header = new MessagePartHeader() { Name = "Authorization", Value = value };//RFC 2616
                    break;
                case "contentdisposition":
                    header = new MessagePartHeader() { Name = "Content-Disposition", Value = value };//RFC 2616
                    break;
                case "contentencoding":
                    header = new MessagePartHeader() { Name = "Content-Encoding", Value = value };//RFC 2616
                    break;
                case "contentlength":
                    header = new MessagePartHeader() { Name = "Content-Length", Value = value };//RFC 2616
                    break;
                case "contentrange":
                    header = new MessagePartHeader() { Name = "Content-Range", Value = value };//RFC 2616
                    break;
                case "depth":
                    header = new MessagePartHeader() { Name = "Depth", Value = value };//RFC 2616
                    break;
                case "destination":
                    header = new MessagePartHeader() { Name = "Destination", Value = value };//RFC 2616
                    break;
                case "expect":
                    header = new MessagePartHeader() { Name = "Expect", Value = value };//RFC 2616
                    break;
                case "forwarded":
                    header = new MessagePartHeader() { Name = "Forwarded", Value = value };//RFC 2616
                    break;
                case "host":
                    header = new MessagePartHeader() { Name = "Host", Value = value };//RFC 2616
                    break;
                case "lastmodified":
                    header = new MessagePartHeader() { Name = "Last-Modified", Value = value };//RFC 2616
                    break;
                case "origin":
                    header = new MessagePartHeader() { Name = "Origin", Value = value };//W3 C
                    break;
                case "position":
                    header = new MessagePartHeader() { Name = "Position", Value = value };//RFC 2616
                    break;
                case "prefer":
                    header = new MessagePartHeader() { Name = "Prefer", Value = value };//RFC 2616
                    break;
                case "range":
                    header = new MessagePartHeader() { Name = "Range", Value = value };//RFC 2616
                    break;
                case "referer":
                    header = new MessagePartHeader() { Name = "Referer", Value = value };//RFC 2616
                    break;
                case "retryafter":
                    header = new MessagePartHeader() { Name = "Retry-After", Value = value };//RFC 2616
                    break;
                case "schedulereply":
                    header = new MessagePartHeader() { Name = "Schedule-Reply", Value = value };//W3 C
                    break;
                case "scheduletag":
                    header = new MessagePartHeader() { Name = "Schedule-Tag", Value = value };//RFC 2616
                    break;
                case "topic":
                    header = new MessagePartHeader() { Name = "Topic", Value = value };//Unsupported
                    break;
                case "transferencoding":
                    header = new MessagePartHeader() { Name = "Transfer-Encoding", Value = value };//RFC2616
                    break;
                case "ttl":
                    header = new MessagePartHeader() { Name = "TTL", Value = value };//ETRI
                    break;
                case "urgency":
                    header = new MessagePartHeader() { Name = "Urgency", Value = value };//ETRI
                    break;
                case "useragent":
                    header = new MessagePartHeader() { Name = "User-Agent", Value = value };//Unsupported
                    break;
                case "warning":
                    header = new MessagePartHeader() { Name = "Warning", Value = value };//RFC 2616
                    break;
                case "alternates":
                    header = new MessagePartHeader() { Name = "Alternates", Value = value };//Unsupported
                    break;
                case "contentid":
                    // Written as Content-ID. GetPayloadField accepts this spelling and Content-Id
                    // when reading.
                    header = new MessagePartHeader() { Name = "Content-ID", Value = value };//RFC 2111
                    break;
                case "digest":
                    header = new MessagePartHeader() { Name = "Digest", Value = value };//RFC 3230
                    break;
                case "ext":
                    header = new MessagePartHeader() { Name = "Ext", Value = value };//Unsupported
                    break;
                case "organization":
                    header = new MessagePartHeader() { Name = "Organization", Value = value };//Supported
                    break;
                case "archivedat":
                    header = new MessagePartHeader() { Name = "Archived-At", Value = value };//RFC 5064
                    break;
                case "authenticationresults":
                    header = new MessagePartHeader() { Name = "Authentication-Results", Value = value };//RFC 7001
                    break;
                case "autosubmitted":
                    header = new MessagePartHeader() { Name = "Auto-Submitted", Value = value };//RFC 3834
                    break;
                case "comments":
                    header = new MessagePartHeader() { Name = "Comments", Value = value };//RFC 822
                    break;
                case "inreplyto":
                    header = new MessagePartHeader() { Name = "In-Reply-To", Value = value };//RFC 8222
                    break;
                case "keywords":
                    header = new MessagePartHeader() { Name = "Keywords", Value = value };//RFC 822
                    break;
                case "mtpriority":
                    header = new MessagePartHeader() { Name = "MT-Priority", Value = value };//RFC 6710
                    break;
                case "originalfrom":
                    header = new MessagePartHeader() { Name = "Original-From", Value = value };//RFC 4021
                    break;
                case "originalrecipient":
                    header = new MessagePartHeader() { Name = "Original-Recipient", Value = value };//RFC 3798
                    break;
                case "originalsubject":
                    header = new MessagePartHeader() { Name = "Original-Subject", Value = value };//RFC 3834
                    break;
                case "received":
                    header = new MessagePartHeader() { Name = "Received", Value = value };//RFC 8222
                    break;
                case "replyto":
                    header = new MessagePartHeader() { Name = "Reply-To", Value = value };//RFC 8222
                    break;
                case "sender":
                    header = new MessagePartHeader() { Name = "Sender", Value = value };//RFC 8222
                    break;
                default:
                    header = null;
                    break;
            }

            return header;
        }

        /// <summary>
        /// Returns the value of the first matching header with a non-empty value, scanning headers
        /// in order. Field names are lowered, but header names are compared exactly, so a header
        /// stored as "SUBJECT" is not found under "subject". Some fields accept two header
        /// spellings, and date fields are parsed and reformatted. An unknown field, or no match,
        /// returns "". headers must be non-null, or the loop throws.
        /// </summary>
        private string GetPayloadField(IList<MessagePartHeader> headers, string field)
        {
            string retValue = "";

            foreach (MessagePartHeader header in headers)
            {
                switch (field.ToLower())
                {
                    case "to":
                        if (header.Name == "To")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "from":
                        if (header.Name == "From")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "cc":
                        if (header.Name == "Cc")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "bcc":
                        if (header.Name == "Bcc")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "subject":
                        if (header.Name == "Subject")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "creationdate":
                        // Either header name is accepted. Convert.ToDateTime parses with the
                        // current culture and throws FormatException on text it cannot read, and
                        // GetFieldData turns that into "" with lastError set.
                        if (header.Name == "Creation-Date" || header.Name == "X-Mail-Created-Date")
                        {
                            DateTime dt = Convert.ToDateTime(header.Value);
                            retValue = dt.ToString();
                        }
                        break;
                    case "date":
                    case "sentdate":
                        if (header.Name == "Date")
                        {
                            // The header is parsed and reformatted. A time zone offset in the
                            // header is converted to the machine's local time by the parse. For
                            // example, a header ending "+0200" read on a machine running at UTC
                            // shows a time two hours earlier than written.
                            DateTime dt = Convert.ToDateTime(header.Value);
                            retValue = dt.ToString();
                        }
                        break;
                    case "uniqueid":
                        if (header.Name == "X-Universally-Unique-Identifier")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "messageid":
                        if (header.Name == "Message-ID")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "mimeversion":
                        if (header.Name == "MIME-Version")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "encoding":
                        if (header.Name == "Content-Encoding")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contenttype":
                        if (header.Name == "Content-Type")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentlanguage":
                        if (header.Name == "Content-Language")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "hasattachment":
                        // This header has no entry in SetPayloadField, so it can be read here but
                        // not written through SetFieldData.
                        if (header.Name == "X-MS-Has-Attach")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "typeidentifier":
                        if (header.Name == "Type-ID")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "threadtopic":
                        if (header.Name == "Thread-Topic")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "threadindex":
                        if (header.Name == "Thread-Index")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "importance":
                        if (header.Name == "Importance")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "acceptlanguage":
                        if (header.Name == "Accept-Language")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "accept":
                        if (header.Name == "Accept")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "acceptcharset":
                        if (header.Name == "Accept-Charset")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "acceptencoding":
                        if (header.Name == "Accept-Encoding")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "acceptpost":
                        if (header.Name == "Accept-Post")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "acceptranges":
                        if (header.Name == "Accept-Ranges")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "age":
                        if (header.Name == "Age")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "authorization":
                        if (header.Name == "Authorization")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentdisposition":
                        if (header.Name == "Content-Disposition")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentencoding":
                        if (header.Name == "Content-Encoding")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentlength":
                        if (header.Name == "Content-Length")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentrange":
                        if (header.Name == "Content-Range")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "depth":
                        if (header.Name == "Depth")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "destination":
                        if (header.Name == "Destination")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "expect":
                        if (header.Name == "Expect")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "forwarded":
                        if (header.Name == "Forwarded")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "host":
                        if (header.Name == "Host")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "lastmodified":
                        if (header.Name == "Last-Modified")
                        {
                            // Reformatted like the date fields, so text that cannot be parsed
                            // throws instead of returning the raw value.
                            retValue = Convert.ToDateTime(header.Value).ToString();
                        }
                        break;
                    case "origin":
                        if (header.Name == "Origin")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "position":
                        if (header.Name == "Position")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "prefer":
                        if (header.Name == "Prefer")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "range":
                        if (header.Name == "Range")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "referer":
                        if (header.Name == "Referer")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "retryafter":
                        if (header.Name == "Retry-After")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "schedulereply":
                        if (header.Name == "Schedule-Reply")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "scheduletag":
                        if (header.Name == "Schedule-Tag")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "topic":
                        if (header.Name == "Topic")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "transferencoding":
                        // Also matches Content-Transfer-Encoding, the header MIME parts carry, so
                        // "transferencoding" returns a part's encoding, such as base64.
                        if (header.Name == "Transfer-Encoding" || header.Name == "Content-Transfer-Encoding")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "ttl":
                        if (header.Name == "TTL")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "urgency":
                        if (header.Name == "Urgency")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "useragent":
                        if (header.Name == "User-Agent")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "warning":
                        if (header.Name == "Warning")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "alternates":
                        if (header.Name == "Alternates")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "contentid":
                        // Both spellings match. GetAttachmentContentID relies on this when it asks
                        // for "ContentId" on an attachment part.
                        if (header.Name == "Content-Id" || header.Name == "Content-ID")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "digest":
                        if (header.Name == "Digest")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "ext":
                        if (header.Name == "Ext")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "organization":
                        if (header.Name == "Organization")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "archivedat":
                        if (header.Name == "Archived-At")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "authenticationresults":
                        if (header.Name == "Authentication-Results")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "autosubmitted":
                        if (header.Name == "Auto-Submitted")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "comments":
                        if (header.Name == "Comments")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "inreplyto":
                        if (header.Name == "In-Reply-To")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "keywords":
                        if (header.Name == "Keywords")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "mtpriority":
                        if (header.Name == "MT-Priority")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "priority":
                        // SetPayloadField has no "priority" entry, so SetFieldData on a Gmail
                        // Message rejects this name. The MailMessage overload maps it to
                        // MailPriority instead.
                        if (header.Name == "X-Priority")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "originalfrom":
                        if (header.Name == "Original-From")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "originalrecipient":
                        if (header.Name == "Original-Recipient")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "originalsubject":
                        if (header.Name == "Original-Subject")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "received":
                        if (header.Name == "Received")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "replyto":
                        if (header.Name == "Reply-To")
                        {
                            retValue = header.Value;
                        }
                        break;
                    case "sender":
                        if (header.Name == "Sender")
                        {
                            retValue = header.Value;
                        }
                        break;
                    default:
                        break;
                }

                // A match with an empty value does not stop the scan, so a later header of the
                // same name can still supply a value. The first non-empty match wins, for example
                // the topmost of several Received headers.
                if (retValue != "")
                {
                    break;
                }
            }

            return retValue;
        }
    }
}
