/*
 * Runs each public job of DaldaLioHandler the way a host program would, against a live signed-in
 * account, and checks both results and error texts. Most tests sign in through Session.SignedIn,
 * then pick a folder type with GetFirstFolder or OpenFolder, because the record, field and filter
 * calls work on whatever folder and record were last selected. Mail is created with Session.Send
 * and looked up again in SENT by a unique subject, so tests that run one after another on the same
 * account do not see each other's records. String calls report failure as "!!ERROR!!",
 * enumerations end with "END", and GetLastError gives the message and code of the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    /// <summary>One test for each job that DaldaLioHandler offers, as the host program calls it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The signed-in account: the first calendar's id equals it, and mail sent by the tests is
        /// filtered by it as the sender.
        /// </summary>
        const string Account = "ada.admin@daldalio.test";

        /// <summary>
        /// Authorize must fail when PATH points nowhere. PATH is put back before the error text is
        /// checked, so a failed assertion cannot leave later steps or tests with a broken PATH. The
        /// failure must also not be reported as a timeout, and the next Authorize with the real
        /// PATH must succeed.
        /// </summary>
        [Fact]
        public void SignIn()
        {
            DaldaLioHandler h = new DaldaLioHandler();
            // The stored token is removed first, so the first Authorize cannot succeed from an
            // earlier run's token.
            Session.ForgetToken();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            Assert.False(h.Authorize());
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.DoesNotContain("timed out", h.GetLastError());
            Assert.True(h.Authorize(), h.GetLastError());
            Assert.Equal(Account, h.GetFirstFolder("calendar"));
            Assert.NotEqual("!!ERROR!!", h.SaveSession());
        }

        /// <summary>
        /// After Disconnect, a call that needs the connection returns "!!ERROR!!" and reports code
        /// -16001.
        /// </summary>
        [Fact]
        public void SignOut()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.True(h.Disconnect(), h.GetLastError());
            Assert.Equal("!!ERROR!!", h.GetFirstFolder("task"));
            Assert.Contains("Code: -16001", h.GetLastError());
        }

        /// <summary>
        /// SaveSession returns Base64 text that decodes to "session_source=WIN&amp;" followed by
        /// JSON. LoadSession on a fresh handler must give back a working connection even after the
        /// first handler disconnected.
        /// </summary>
        [Fact]
        public void SaveAndLoadSession()
        {
            DaldaLioHandler h = Session.SignedIn();
            string session = h.SaveSession();
            Assert.StartsWith("session_source=WIN&{", Encoding.UTF8.GetString(Convert.FromBase64String(session)));
            Assert.True(h.Disconnect());
            DaldaLioHandler later = new DaldaLioHandler();
            Assert.True(later.LoadSession(session), later.GetLastError());
            Assert.Equal(Account, later.GetFirstFolder("calendar"));
            // The prefix alone is not enough: with JSON that does not parse, LoadSession returns
            // false.
            Assert.False(later.LoadSession(Convert.ToBase64String(Encoding.UTF8.GetBytes("session_source=WIN&{broken"))));
            // The save and load round trip must not write an auth.json file into the handler's
            // folder under local application data.
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio", "auth.json")));
        }

        /// <summary>
        /// Accounts are listed in a fixed order, and the fourth call past the first returns "END".
        /// OpenAccount fails for an id that is not in the listing, and the error text contains "Not
        /// Found".
        /// </summary>
        [Fact]
        public void DirectoryAccounts()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.Equal("100000000000000000001", h.GetFirstAccount());
            Assert.Equal("100000000000000000002", h.GetNextAccount());
            Assert.Equal("100000000000000000003", h.GetNextAccount());
            Assert.Equal("END", h.GetNextAccount());
            Assert.True(h.OpenAccount("100000000000000000002"), h.GetLastError());
            Assert.False(h.OpenAccount("100000000000000000009"));
            Assert.Contains("Not Found", h.GetLastError());
        }

        /// <summary>
        /// The mail is sent through one handler and read through a second, freshly signed-in one,
        /// so the check only passes if the sent mail is stored in the account and not in the first
        /// handler.
        /// </summary>
        [Fact]
        public void MailFolders()
        {
            string sent = Session.Send(Session.SignedIn(), Session.Unique("Counted"));
            DaldaLioHandler h = Session.SignedIn();
            Assert.Equal("INBOX", h.GetFirstFolder("mail"));
            Assert.Equal("SENT", h.GetNextFolder());
            // Folder properties describe the folder that the enumeration reached last, which here
            // is SENT, not INBOX.
            Assert.Equal("system", h.GetFolderProperty("type"));
            // GetFirstRecord works on that enumerated folder without an OpenFolder, and the mail
            // sent most recently comes first.
            Assert.Equal(sent, h.GetFirstRecord());
            Assert.True(h.OpenFolder("SENT", "mail"));
            // The folder's "messagestotal" property and GetRecordCount must agree, compared as
            // text.
            Assert.Equal(h.GetFolderProperty("messagestotal"), h.GetRecordCount().ToString());
            Assert.True(h.GetRecordCount() > 0);
        }

        /// <summary>
        /// The first calendar listed is the primary one, and its id is the account address.
        /// "primary" works as an alias in OpenFolder and resolves to that same id.
        /// </summary>
        [Fact]
        public void CalendarFolders()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.Equal(Account, h.GetFirstFolder("calendar"));
            Assert.Equal("true", h.GetFolderProperty("primary"));
            Assert.Equal("owner", h.GetFolderProperty("accessrole"));
            Assert.True(h.OpenFolder("primary", "calendar"));
            Assert.Equal(Account, h.GetFolderProperty("id"));
            Assert.True(h.GetRecordCount() >= 0, h.GetLastError());
        }

        /// <summary>
        /// Contact groups list "myContacts" before "starred", both as system groups. The starred
        /// group of the test account holds no contacts.
        /// </summary>
        [Fact]
        public void ContactFolders()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.Equal("contactGroups/myContacts", h.GetFirstFolder("contact"));
            Assert.Equal("contactGroups/starred", h.GetNextFolder());
            Assert.Equal("SYSTEM_CONTACT_GROUP", h.GetFolderProperty("grouptype"));
            Assert.True(h.OpenFolder("contactGroups/starred", "contact"));
            Assert.Equal("Starred", h.GetFolderProperty("name"));
            Assert.Equal(0, h.GetRecordCount());
        }

        /// <summary>
        /// The first task list is titled "My Tasks". Its id, taken from the enumeration, opens it
        /// again through OpenFolder.
        /// </summary>
        [Fact]
        public void TaskFolders()
        {
            DaldaLioHandler h = Session.SignedIn();
            string list = h.GetFirstFolder("task");
            Assert.Equal("My Tasks", h.GetFolderProperty("title"));
            Assert.True(h.OpenFolder(list, "task"));
            Assert.Equal(list, h.GetFolderProperty("id"));
            Assert.True(h.GetRecordCount() >= 0, h.GetLastError());
        }

        /// <summary>
        /// NewFolder makes a folder of the type last passed to GetFirstFolder, here calendar, and
        /// then makes it the current folder. That is why "summary" and GetRecordCount describe the
        /// new, empty calendar at once.
        /// </summary>
        [Fact]
        public void NewFolder()
        {
            DaldaLioHandler h = Session.SignedIn();
            string name = Session.Unique("Team");
            h.GetFirstFolder("calendar");
            Assert.True(h.NewFolder(name), h.GetLastError());
            Assert.Equal(name, h.GetFolderProperty("summary"));
            Assert.Equal(0, h.GetRecordCount());
            string id = h.GetFolderProperty("id");
            // The new id must turn up in a complete walk of the calendar list, read until "END".
            List<string> ids = new List<string>() { h.GetFirstFolder("calendar") };
            for (string next = h.GetNextFolder(); next != "END"; next = h.GetNextFolder())
                ids.Add(next);
            Assert.Contains(id, ids);
        }

        /// <summary>
        /// DeleteRecord with false only moves the mail to TRASH, so TRASH holds at least one
        /// record. ClearDeletedRecords empties TRASH, a second call on the empty folder must still
        /// return true, and after that the mail can no longer be opened by its id.
        /// </summary>
        [Fact]
        public void ClearDeletedRecords()
        {
            DaldaLioHandler h = Session.SignedIn();
            string id = Session.Send(h, Session.Unique("Trashed"));
            Assert.True(h.DeleteRecord(id, false));
            Assert.True(h.OpenFolder("TRASH", "mail"));
            Assert.True(h.GetRecordCount() > 0);
            Assert.True(h.ClearDeletedRecords(), h.GetLastError());
            Assert.Equal(0, h.GetRecordCount());
            Assert.True(h.ClearDeletedRecords(), h.GetLastError());
            Assert.False(h.OpenRecord(id, "mail"));
        }

        /// <summary>
        /// In mail, NewFolder creates a label, and its id is what OpenFolder and "labelids" take.
        /// SaveRecord("dontsend") stores the edited record under the same id without sending it
        /// again.
        /// </summary>
        [Fact]
        public void MailRecords()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("mail");
            Assert.True(h.NewFolder(Session.Unique("Projects")));
            string label = h.GetFolderProperty("id");
            string first = Session.Send(h, Session.Unique("First"));
            string second = Session.Send(h, Session.Unique("Second"));
            foreach (string id in new[] { first, second })
            {
                Assert.True(h.OpenRecord(id, "mail"));
                Assert.True(h.SetFieldValue("labelids", label, ""));
                Assert.Equal(id, h.SaveRecord("dontsend"));
            }
            Assert.True(h.OpenFolder(label, "mail"));
            // The label lists newest first: the second mail is listed before the first.
            Assert.Equal(new List<string>() { second, first }, Session.Records(h));
            Assert.True(h.OpenRecord(first, "mail"));
            Assert.StartsWith("First", h.GetFieldValue("subject", ""));
            // Session.Send gives the recipients separated by ";", and they come back joined by ",
            // ".
            Assert.Equal("bob@example.com, carol@example.com", h.GetFieldValue("to", ""));
            Assert.Equal("dave@example.com", h.GetFieldValue("cc", ""));
            // The record also keeps its other labels, so only containment is checked.
            Assert.Contains(label, h.GetFieldValue("labelids", ""));
        }

        /// <summary>
        /// Session.Save adds records to the calendar that NewFolder just made current. The events
        /// are listed by start time, which here is also the order they were created.
        /// </summary>
        [Fact]
        public void CalendarRecords()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("calendar");
            Assert.True(h.NewFolder(Session.Unique("Records")));
            string lunch = Session.Save(h, "calendar", "summary", "Lunch", "start", "2026-12-20 12:00", "end", "2026-12-20 13:00");
            string review = Session.Save(h, "calendar", "summary", "Review", "start", "2026-12-21 09:00", "end", "2026-12-21 10:00");
            Assert.Equal(new List<string>() { lunch, review }, Session.Records(h));
            // The folder is reopened by the id property before the record is read back.
            Assert.True(h.OpenFolder(h.GetFolderProperty("id"), "calendar"));
            Assert.True(h.OpenRecord(lunch, "calendar"));
            Assert.Equal("Lunch", h.GetFieldValue("summary", ""));
            // The end value, read back as text, parses to the same local date and time that was
            // stored.
            Assert.Equal(new DateTime(2026, 12, 20, 13, 0, 0), Convert.ToDateTime(h.GetFieldValue("end", "")));
        }

        /// <summary>
        /// A new contact group is addressed by its "resourcename" property, not by "id".
        /// Session.Save adds each field with the type "work", so e-mail and phone are read back
        /// under "work". The display name is given and family name joined by one space.
        /// </summary>
        [Fact]
        public void ContactRecords()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("contact");
            Assert.True(h.NewFolder(Session.Unique("Friends")));
            string group = h.GetFolderProperty("resourcename");
            string alice = Session.Save(h, "contact", "givenname", "Alice", "familyname", "Anders", "emailaddress", "alice@example.com", "phonenumber", "555-0101");
            string bob = Session.Save(h, "contact", "givenname", "Bob", "addresscity", "Springfield", "organizationname", "Globex");
            Assert.True(h.OpenFolder(group, "contact"));
            Assert.Equal(2, h.GetRecordCount());
            Assert.Equal(new List<string>() { alice, bob }, Session.Records(h));
            Assert.True(h.OpenRecord(alice, "contact"));
            Assert.Equal("Alice Anders", h.GetFieldValue("displayname", ""));
            Assert.Equal("alice@example.com", h.GetFieldValue("emailaddress", "work"));
            Assert.Equal("555-0101", h.GetFieldValue("phonenumber", "work"));
            // DeleteRecord with true removes the contact for good: it can no longer be opened, and
            // the group lists only the other one.
            Assert.True(h.DeleteRecord(bob, true));
            Assert.False(h.OpenRecord(bob, "contact"));
            Assert.Equal(new List<string>() { alice }, Session.Records(h));
        }

        /// <summary>
        /// A task saved without a status reads back as "needsAction".
        /// </summary>
        [Fact]
        public void TaskRecords()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("task");
            Assert.True(h.NewFolder(Session.Unique("Chores")));
            Assert.True(h.OpenFolder(h.GetFolderProperty("id"), "task"));
            Assert.Equal(0, h.GetRecordCount());
            string milk = Session.Save(h, "task", "title", "Buy milk", "notes", "2 litres", "due", "2026-12-20 00:00");
            string car = Session.Save(h, "task", "title", "Wash car");
            Assert.Equal(new List<string>() { milk, car }, Session.Records(h));
            Assert.True(h.OpenRecord(milk, "task"));
            Assert.Equal("2 litres", h.GetFieldValue("notes", ""));
            Assert.Equal("needsAction", h.GetFieldValue("status", ""));
        }

        /// <summary>
        /// The test assembly itself is attached, so the mail matches "has attachment". The third
        /// argument true adds a term to the current filter instead of replacing it, so the
        /// attachment test and the sender test must both hold.
        /// </summary>
        [Fact]
        public void MailFilters()
        {
            DaldaLioHandler h = Session.SignedIn();
            string subject = Session.Unique("Filtered");
            string id = Session.Send(h, subject, Path.Combine(AppContext.BaseDirectory, "DaldaLio.Tests.dll"));
            Assert.True(h.FilterByField("has", "attachment", true));
            Assert.True(h.FilterByField("from", Account, true));
            Assert.Equal(new List<string>() { id }, Session.Records(h));
            // Split(' ')[1] is the random suffix that Session.Unique adds. Excluding it with "-"
            // removes the only match, so the list is empty.
            Assert.True(h.FilterByField("-", subject.Split(' ')[1], true));
            Assert.Equal("END", h.GetFirstRecord());
            // Nothing was modified after an hour from now, so this filter lists no records.
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// The third argument false replaces the filter and true adds to it. "lunch" combined with
        /// the earlier time bound keeps only the lunch event.
        /// </summary>
        [Fact]
        public void CalendarFilters()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("calendar");
            Assert.True(h.NewFolder(Session.Unique("Filters")));
            string lunch = Session.Save(h, "calendar", "summary", "Team lunch", "start", "2026-12-20 12:00", "end", "2026-12-20 13:00");
            string review = Session.Save(h, "calendar", "summary", "Budget review", "start", "2026-12-21 09:00", "end", "2026-12-21 10:00");
            Assert.True(h.FilterByField("q", "lunch", false));
            Assert.True(h.FilterByField("timeMin", "2026-12-19 00:00", true));
            Assert.Equal(new List<string>() { lunch }, Session.Records(h));
            // Filter keys ignore case ("timeMin" and "timemin"). Because false drops the "lunch"
            // term, only the later time bound applies, and that keeps only the review.
            Assert.True(h.FilterByField("timemin", "2026-12-21 00:00", false));
            Assert.Equal(new List<string>() { review }, Session.Records(h));
            // A last-modified bound of an hour ago replaces the field filter and lets both new
            // events through.
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(-1).ToString()));
            Assert.Equal(new List<string>() { lunch, review }, Session.Records(h));
            Assert.True(h.FilterByField("q", "budget", false));
            Assert.Equal(new List<string>() { review }, Session.Records(h));
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// Contact matching is a case-insensitive substring test: "ali" matches the first given
        /// name, and "GLOBEX" matches the second organization.
        /// </summary>
        [Fact]
        public void ContactFilters()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("contact");
            Assert.True(h.NewFolder(Session.Unique("Filters")));
            string group = h.GetFolderProperty("resourcename");
            // Session.Save adds the contacts to the new group, which is current right after
            // NewFolder.
            string alice = Session.Save(h, "contact", "givenname", "Alice", "organizationname", "Initech");
            string bob = Session.Save(h, "contact", "givenname", "Bob", "organizationname", "Globex");
            Assert.True(h.OpenFolder(group, "contact"));
            Assert.True(h.FilterByField("givenname", "ali", false));
            Assert.Equal(new List<string>() { alice }, Session.Records(h));
            Assert.True(h.FilterByField("organizationname", "GLOBEX", false));
            Assert.Equal(new List<string>() { bob }, Session.Records(h));
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(-1).ToString()));
            Assert.Equal(new List<string>() { alice, bob }, Session.Records(h));
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
            Assert.True(h.FilterByField("givenname", "zoe", false));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// With "showcompleted" false, only the open task is listed.
        /// </summary>
        [Fact]
        public void TaskFilters()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("task");
            Assert.True(h.NewFolder(Session.Unique("Filters")));
            Assert.True(h.OpenFolder(h.GetFolderProperty("id"), "task"));
            string done = Session.Save(h, "task", "title", "Done", "status", "completed", "due", "2026-12-20 00:00");
            string open = Session.Save(h, "task", "title", "Open", "due", "2026-12-22 00:00");
            Assert.True(h.FilterByField("showcompleted", "false", false));
            Assert.Equal(new List<string>() { open }, Session.Records(h));
            // "duemax" replaces the "showcompleted" term, so completed tasks count again. Only the
            // completed task falls due before the bound, so it is the one listed.
            Assert.True(h.FilterByField("duemax", "2026-12-21 00:00", false));
            Assert.Equal(new List<string>() { done }, Session.Records(h));
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// Session.Save ends with SaveRecord(""), which sends the mail. SaveRecord("dontsend") on a
        /// new record leaves a draft in DRAFT instead.
        /// </summary>
        [Fact]
        public void MailCreateAndEdit()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("mail");
            string subject = Session.Unique("Composed");
            string sent = Session.Save(h, "mail", "to", "erin@example.com", "subject", subject, "body", "Hello Erin");
            Assert.True(h.NewRecord("mail"));
            Assert.True(h.SetFieldValue("subject", subject + " draft", ""));
            Assert.True(h.SetFieldValue("to", "frank@example.com", ""));
            Assert.True(h.SetFieldValue("body", "Not yet", ""));
            string draft = h.SaveRecord("dontsend");
            Assert.True(h.OpenFolder("SENT", "mail"));
            Assert.Equal(sent, h.GetFirstRecord());
            // After GetFirstRecord, GetFieldValue reads that record. The stored body may carry
            // trailing whitespace, which is why it is trimmed.
            Assert.Equal("Hello Erin", h.GetFieldValue("body", "").TrimEnd());
            Assert.True(h.OpenFolder("DRAFT", "mail"));
            Assert.Equal(draft, h.GetFirstRecord());
            Assert.Equal(subject + " draft", h.GetFieldValue("subject", ""));
            // SaveRecord("") on the open draft sends it, and its id is then the first in SENT.
            string resent = h.SaveRecord("");
            Assert.True(h.OpenFolder("SENT", "mail"));
            Assert.Equal(resent, h.GetFirstRecord());
            Assert.Equal(subject + " draft", h.GetFieldValue("subject", ""));
        }

        /// <summary>
        /// After Session.Save the new event stays the open record, so these SetFieldValue calls
        /// change it, and SaveRecord returns the same id. An attendee's type is given as the third
        /// argument and used again to read them back. After one edit following creation, "sequence"
        /// reads "1".
        /// </summary>
        [Fact]
        public void CalendarCreateAndEdit()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.True(h.OpenFolder("primary", "calendar"));
            string id = Session.Save(h, "calendar", "summary", "Planning", "start", "2026-12-22 09:00", "end", "2026-12-22 10:00");
            Assert.True(h.SetFieldValue("location", "Room 4", ""));
            Assert.True(h.SetFieldValue("attendees", "ann@example.com", "required"));
            Assert.True(h.SetFieldValue("attendees", "ben@example.com", "optional"));
            Assert.Equal(id, h.SaveRecord("dontsend"));
            Assert.True(h.OpenRecord(id, "calendar"));
            Assert.Equal("Room 4", h.GetFieldValue("location", ""));
            Assert.Equal("ben@example.com", h.GetFieldValue("attendees", "optional"));
            Assert.Equal("1", h.GetFieldValue("sequence", ""));
        }

        /// <summary>
        /// The organization is changed under the "work" type that Session.Save used. E-mail and
        /// phone can be set without a type. Values set under "home" must then be readable under
        /// "home" after a save and reopen.
        /// </summary>
        [Fact]
        public void ContactCreateAndEdit()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.True(h.OpenFolder("contactGroups/myContacts", "contact"));
            string id = Session.Save(h, "contact", "givenname", "Carol", "organizationname", "Initech");
            Assert.True(h.SetFieldValue("organizationname", "Umbrella", "work"));
            Assert.True(h.SetFieldValue("emailaddress", "carol@example.com", ""));
            Assert.True(h.SetFieldValue("phonenumber", "555-0102", ""));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenRecord(id, "contact"));
            Assert.Equal("Umbrella", h.GetFieldValue("organizationname", "work"));
            Assert.Equal("Carol", h.GetFieldValue("givenname", ""));
            Assert.True(h.SetFieldValue("emailaddress", "carol@home.example", "home"));
            Assert.True(h.SetFieldValue("phonenumber", "555-0103", "home"));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenRecord(id, "contact"));
            Assert.Equal("carol@home.example", h.GetFieldValue("emailaddress", "home"));
            Assert.Equal("555-0103", h.GetFieldValue("phonenumber", "home"));
        }

        /// <summary>
        /// Saving a task with status "completed" also fills its "completed" field, so that field is
        /// no longer empty.
        /// </summary>
        [Fact]
        public void TaskCreateAndEdit()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.True(h.OpenFolder(h.GetFirstFolder("task"), "task"));
            string id = Session.Save(h, "task", "title", "Call plumber");
            Assert.True(h.SetFieldValue("status", "completed", ""));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenRecord(id, "task"));
            Assert.Equal("completed", h.GetFieldValue("status", ""));
            Assert.NotEqual("", h.GetFieldValue("completed", ""));
        }

        /// <summary>
        /// The record moved with false still opens, and its labels now include TRASH. The record
        /// removed with true is gone, and deleting it again fails with code -16003.
        /// </summary>
        [Fact]
        public void DeleteRecord()
        {
            DaldaLioHandler h = Session.SignedIn();
            string trashed = Session.Send(h, Session.Unique("Trash me"));
            string gone = Session.Send(h, Session.Unique("Delete me"));
            Assert.True(h.DeleteRecord(trashed, false));
            Assert.True(h.DeleteRecord(gone, true));
            Assert.True(h.OpenRecord(trashed, "mail"));
            Assert.Contains("TRASH", h.GetFieldValue("labelids", ""));
            Assert.False(h.OpenRecord(gone, "mail"));
            Assert.False(h.DeleteRecord(gone, true));
            Assert.Contains("Code: -16003", h.GetLastError());
            // SENT from Session.Send is still the open folder when the task id is passed. Deleting
            // it there fails with the same -16003.
            string task = h.CreateTask("2026-12-31", "Year end", "Close books");
            Assert.False(h.DeleteRecord(task, true));
            Assert.Contains("Code: -16003", h.GetLastError());
        }

        /// <summary>
        /// The first attachment is gzip data, and true asks for it to be decompressed when it is
        /// added.
        /// </summary>
        [Fact]
        public void MailAttachments()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("mail");
            byte[] plain = Encoding.UTF8.GetBytes("plain bytes of the report");
            MemoryStream gzip = new MemoryStream();
            // The GZipStream must be disposed before gzip.ToArray, or the compressed data is
            // incomplete.
            using (GZipStream zip = new GZipStream(gzip, CompressionMode.Compress))
                zip.Write(plain, 0, plain.Length);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "from a file");
            Assert.True(h.NewRecord("mail"));
            Assert.True(h.SetFieldValue("to", "erin@example.com", ""));
            Assert.True(h.SetFieldValue("body", "Two files", ""));
            Assert.True(h.AddAttachment(gzip.ToArray(), "report.txt", true));
            Assert.True(h.AddAttachment(file, "notes.txt"));
            // Plain bytes with the decompress flag are refused, as is a path that does not exist.
            // Neither failed call adds anything, so the saved mail has exactly two attachments, in
            // the order they were added.
            Assert.False(h.AddAttachment(plain, "broken.txt", true));
            Assert.False(h.AddAttachment(file + ".missing", "missing.txt"));
            string id = h.SaveRecord("");
            Assert.True(h.OpenRecord(id, "mail"), h.GetLastError());
            Assert.Equal(2, h.GetAttachmentCount());
            Assert.Equal("report.txt", h.GetAttachmentName(0));
            Assert.Equal("notes.txt", h.GetAttachmentName(1));
            // Each attachment has a content id in angle brackets.
            Assert.StartsWith("<", h.GetAttachmentCID(0));
            string name = "";
            // SaveAttachmentToContainer returns the decompressed bytes and fills name through ref.
            Assert.Equal(plain, h.SaveAttachmentToContainer(0, ref name));
            Assert.Equal("report.txt", name);
            string saved = Path.GetTempFileName();
            Assert.True(h.SaveAttachmentToFile(saved, 1));
            Assert.Equal("from a file", File.ReadAllText(saved));
        }

        /// <summary>
        /// Session.Send leaves the sent mail as the current record, so its fields and attachments
        /// can be read directly. The attachment is named by the file name alone, without its
        /// folder.
        /// </summary>
        [Fact]
        public void SendMail()
        {
            DaldaLioHandler h = Session.SignedIn();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "attached");
            string id = Session.Send(h, Session.Unique("Report"), file);
            Assert.NotEqual("END", id);
            Assert.Equal("bob@example.com, carol@example.com", h.GetFieldValue("to", ""));
            Assert.StartsWith("Body of Report", h.GetFieldValue("body", ""));
            Assert.Equal(1, h.GetAttachmentCount());
            Assert.Equal(Path.GetFileName(file), h.GetAttachmentName(0));
            string html = Session.Unique("Html");
            // The last argument "HTML" sends the body as HTML, and the body comes back in the
            // "htmlbody" field.
            Assert.True(h.SendMail("bob@example.com", "", "", html, "<b>Bold</b>", "", "HTML"));
            // SENT is still open from Session.Send, so a subject filter is enough to find this
            // mail.
            Assert.True(h.FilterByField("subject", html, false));
            Assert.NotEqual("END", h.GetFirstRecord());
            Assert.StartsWith("<b>Bold</b>", h.GetFieldValue("htmlbody", ""));
        }

        /// <summary>
        /// The three quick-create calls each return the new id. The appointment goes into the
        /// primary calendar, the contact into the "myContacts" group with its organization under
        /// "work", and the task into the first task list.
        /// </summary>
        [Fact]
        public void QuickCreate()
        {
            DaldaLioHandler h = Session.SignedIn();
            string evnt = h.CreateAppointment("2026-12-24 10:00", "2026-12-24 11:00", "Party", "Bring cake", "Office", true);
            Assert.True(h.OpenFolder("primary", "calendar"));
            Assert.True(h.OpenRecord(evnt, "calendar"), h.GetLastError());
            Assert.Equal("Bring cake", h.GetFieldValue("description", ""));
            string person = h.CreateContact("Zed", "Zulu", "Acme", "zed@example.com", "555-0100", "https://zed.example", "1 Main St");
            Assert.True(h.OpenRecord(person, "contact"));
            Assert.Equal("myContacts", h.GetFieldValue("contactgroupmembership", ""));
            Assert.Equal("Acme", h.GetFieldValue("organizationname", "work"));
            string task = h.CreateTask("2026-12-31", "Year end", "Close books");
            Assert.True(h.OpenFolder(h.GetFirstFolder("task"), "task"));
            Assert.True(h.OpenRecord(task, "task"));
            Assert.Equal("Close books", h.GetFieldValue("notes", ""));
        }

        /// <summary>
        /// A newly signed-in handler reports success with code 0. An unknown folder type returns
        /// "!!ERROR!!" and code -16011. The lines are separated by "\r\n", and an "Extended" line
        /// names the method that failed.
        /// </summary>
        [Fact]
        public void GetLastError()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.Equal("Message: Success\r\nCode: 0", h.GetLastError());
            Assert.Equal("!!ERROR!!", h.GetFirstFolder("drive"));
            Assert.Equal("Message: Invalid folder type specified.\r\nCode: -16011\r\nExtended: GetFirstFolder", h.GetLastError());
        }
    }
}
