/*
 * Tests the rules that the jobs depend on: sign-in checks, input checks, and how filter terms are
 * turned into queries and combined. Each test sets up its own records in a new folder or under a
 * unique subject, then reads the filtered list with Session.Records or GetFirstRecord. The third
 * argument of FilterByField is true to add a term to the current filter and false to replace it.
 */
using System;
using System.Collections.Generic;
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    /// <summary>The rules that the jobs rest on, grouped by part.</summary>
    public class RuleTests
    {
        /// <summary>
        /// After Disconnect, string calls return "!!ERROR!!" and boolean calls return false, each
        /// with code -16001, across session, account, and mail calls alike.
        /// </summary>
        [Fact]
        public void SignInIsCheckedBeforeEachCall()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.True(h.Disconnect());
            Assert.Equal("!!ERROR!!", h.SaveSession());
            Assert.Contains("Code: -16001", h.GetLastError());
            Assert.Equal("!!ERROR!!", h.GetFirstAccount());
            Assert.Contains("Code: -16001", h.GetLastError());
            Assert.False(h.OpenAccount("100000000000000000001"));
            Assert.Contains("Code: -16001", h.GetLastError());
            Assert.False(h.SendMail("bob@example.com", "", "", "s", "b", "", ""));
            Assert.Contains("Code: -16001", h.GetLastError());
        }

        /// <summary>
        /// An empty session text is refused on a handler that never signed in, with this exact
        /// message and code -16008.
        /// </summary>
        [Fact]
        public void EmptySessionTextIsRefused()
        {
            DaldaLioHandler h = new DaldaLioHandler();
            Assert.False(h.LoadSession(""));
            Assert.Equal("Message: Session Data parameter cannot be empty.\r\nCode: -16008\r\nExtended: LoadSession", h.GetLastError());
        }

        /// <summary>
        /// A cc address alone is not enough: an empty "to" fails with code -4.
        /// </summary>
        [Fact]
        public void SendMailNeedsARecipient()
        {
            DaldaLioHandler h = Session.SignedIn();
            Assert.False(h.SendMail("", "cc@example.com", "", "No one", "body", "", ""));
            Assert.Contains("Code: -4", h.GetLastError());
        }

        /// <summary>
        /// A bound five minutes in the past lets through only the mail just sent under that
        /// subject. "before" the same moment is added to the subject filter with true and matches
        /// nothing.
        /// </summary>
        [Fact]
        public void MailDatesGoToTheQueryAsUnixSeconds()
        {
            DaldaLioHandler h = Session.SignedIn();
            string subject = Session.Unique("Dated");
            string id = Session.Send(h, subject);
            string before = DateTime.Now.AddMinutes(-5).ToString();
            Assert.True(h.FilterByField("after", before, true));
            Assert.Equal(new List<string>() { id }, Session.Records(h));
            Assert.True(h.FilterByField("subject", subject, false));
            Assert.True(h.FilterByField("before", before, true));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// The label created here is the one the "Yellow-star" term finds, so the term is matched
        /// without regard to case. The "blue-star" term finds none of the mail's labels, so nothing
        /// is listed.
        /// </summary>
        [Fact]
        public void StarMarkersGoToTheQueryAsSuperstarLabels()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("mail");
            Assert.True(h.NewFolder("^ss_sy"), h.GetLastError());
            string star = h.GetFolderProperty("id");
            string subject = Session.Unique("Starred");
            string id = Session.Send(h, subject);
            Assert.True(h.OpenRecord(id, "mail"));
            Assert.True(h.SetFieldValue("labelids", star, ""));
            h.SaveRecord("dontsend");
            Assert.True(h.OpenFolder("SENT", "mail"));
            Assert.True(h.FilterByField("has", "Yellow-star", false));
            Assert.Equal(new List<string>() { id }, Session.Records(h));
            Assert.True(h.FilterByField("has", "blue-star", false));
            Assert.Equal("END", h.GetFirstRecord());
        }

        /// <summary>
        /// Each call replaces the last. A last-modified bound in the future hides the task.
        /// "showcompleted" drops that bound and the task shows again. A "duemin" far beyond the due
        /// date hides it again. A past last-modified bound brings it back.
        /// </summary>
        [Fact]
        public void StringAndLastModifiedFiltersReplaceEachOther()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("task");
            Assert.True(h.NewFolder(Session.Unique("Either")));
            string id = Session.Save(h, "task", "title", "Due soon", "due", "2026-12-20 00:00");
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
            Assert.True(h.FilterByField("showcompleted", "true", false));
            Assert.Equal(id, h.GetFirstRecord());
            Assert.True(h.FilterByField("duemin", "2030-01-01", false));
            Assert.Equal("END", h.GetFirstRecord());
            Assert.True(h.FilterByLastModified(DateTime.Now.AddHours(-1).ToString()));
            Assert.Equal(id, h.GetFirstRecord());
        }

        /// <summary>
        /// Terms added with true are combined with OR: "ALI" matches the first contact and "brella"
        /// matches the third. The second contact matches neither, so two are listed. A display-name
        /// filter with false replaces both terms and matches exactly one contact.
        /// </summary>
        [Fact]
        public void ContactFilterTermsAreOred()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("contact");
            Assert.True(h.NewFolder(Session.Unique("Ored")));
            string group = h.GetFolderProperty("resourcename");
            string alice = Session.Save(h, "contact", "givenname", "Alice", "familyname", "Anders", "organizationname", "Initech");
            Session.Save(h, "contact", "givenname", "Bob", "familyname", "Brown", "organizationname", "Globex");
            string carol = Session.Save(h, "contact", "givenname", "Carol", "familyname", "Clark", "organizationname", "Umbrella");
            Assert.True(h.OpenFolder(group, "contact"));
            Assert.True(h.FilterByField("givenname", "ALI", false));
            Assert.True(h.FilterByField("organizationname", "brella", true));
            Assert.Equal(new List<string>() { alice, carol }, Session.Records(h));
            Assert.True(h.FilterByField("displayname", "bob brown", false));
            Assert.Equal(1, Session.Records(h).Count);
        }

        /// <summary>
        /// "timemax" before the later event keeps only the early one. "updatedmin" replaces it, and
        /// since both events were just created, both are listed.
        /// </summary>
        [Fact]
        public void CalendarTimeBoundsKeepTheEventsWithin()
        {
            DaldaLioHandler h = Session.SignedIn();
            h.GetFirstFolder("calendar");
            Assert.True(h.NewFolder(Session.Unique("Bounds")));
            string early = Session.Save(h, "calendar", "summary", "Early", "start", "2026-12-20 09:00", "end", "2026-12-20 10:00");
            string late = Session.Save(h, "calendar", "summary", "Late", "start", "2026-12-22 09:00", "end", "2026-12-22 10:00");
            Assert.True(h.FilterByField("timemax", "2026-12-21 00:00", false));
            Assert.Equal(new List<string>() { early }, Session.Records(h));
            Assert.True(h.FilterByField("updatedmin", DateTime.Now.AddHours(-1).ToString(), false));
            Assert.Equal(new List<string>() { early, late }, Session.Records(h));
        }
    }
}
