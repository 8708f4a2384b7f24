// Stand-in for the Google Calendar v3 client library (Google.Apis.Calendar.v3), which NuGet does
// not serve here, and for the Calendar service behind it: one account held in memory and shared
// by every CalendarService of the process. Only the members that DaldaLio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        /// <summary>
        /// The initializer is ignored, so credentials and application name have no effect. The
        /// library sends each request over HTTP to the Calendar API, but every CalendarService here
        /// reads and writes the same in-memory store.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer)
        {
        }

        public CalendarListResource CalendarList { get; } = new CalendarListResource();
        public CalendarsResource Calendars { get; } = new CalendarsResource();
        public EventsResource Events { get; } = new EventsResource();
    }

    /// <summary>The account's calendars and their events.</summary>
    internal static class CalendarStore
    {
        public static readonly object Lock = new object();
        public static readonly List<CalendarListEntry> Calendars = new List<CalendarListEntry>();
        public static readonly Dictionary<string, List<Event>> Events = new Dictionary<string, List<Event>>();

        static CalendarStore()
        {
            string owner = Admin.Directory.directory_v1.DirectoryStore.AccountEmail;
            Add(new CalendarListEntry()
            {
                Id = owner, Summary = owner, Primary = true, TimeZone = "UTC",
                DefaultReminders = new List<EventReminder>() { new EventReminder() { Method = "popup", Minutes = 10 } },
                NotificationSettings = new CalendarListEntry.NotificationSettingsData()
                {
                    Notifications = new List<CalendarNotification>() { new CalendarNotification() { Method = "email", Type = "eventCreation" } }
                }
            });
        }

        public static CalendarListEntry Add(CalendarListEntry entry)
        {
            entry.AccessRole = "owner";
            entry.Kind = "calendar#calendarListEntry";
            entry.ETag = Server.ETag();
            entry.Selected = true;
            entry.DefaultReminders = entry.DefaultReminders ?? new List<EventReminder>();
            Calendars.Add(entry);
            Events[entry.Id] = new List<Event>();
            return entry;
        }

        public static List<Event> EventsOf(string calendarId)
        {
            string id = calendarId == "primary" ? Calendars[0].Id : calendarId;
            if (id == null || !Events.ContainsKey(id))
                throw Server.NotFound("calendar " + calendarId);
            return Events[id];
        }

        /// <summary>The event with that id, unless it is deleted (cancelled): 404 otherwise.</summary>
        public static Event Find(string calendarId, string eventId)
        {
            Event found = EventsOf(calendarId).FirstOrDefault(e => e.Id == eventId && e.Status != "cancelled");
            if (found == null)
                throw Server.NotFound("event " + eventId);
            return found;
        }

        /// <summary>Fills what the server owns and keeps what an update may not change.</summary>
        public static Event Stamp(Event sent, Event stored)
        {
            Event saved = Server.Copy(sent);
            DateTime now = DateTime.UtcNow;
            string owner = Calendars[0].Id;
            saved.Id = stored == null ? Server.NewId(26) : stored.Id;
            saved.ICalUID = saved.Id + "@google.com";
            saved.Kind = "calendar#event";
            saved.ETag = Server.ETag();
            saved.Created = stored == null ? now : stored.Created;
            saved.CreatedRaw = Server.Rfc3339(saved.Created);
            saved.Updated = now;
            saved.UpdatedRaw = Server.Rfc3339(now);
            saved.Status = saved.Status ?? "confirmed";
            saved.Sequence = stored == null ? 0 : (stored.Sequence ?? 0) + 1;
            saved.Creator = stored == null ? new Event.CreatorData() { Email = owner } : stored.Creator;
            saved.Organizer = saved.Organizer ?? new Event.OrganizerData() { Email = owner };
            saved.HtmlLink = "https://www.google.com/calendar/event?eid=" + saved.Id;
            return saved;
        }
    }

    public class CalendarListResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        public class ListRequest
        {
            public string PageToken { get; set; }

            public Data.CalendarList Execute()
            {
                lock (CalendarStore.Lock)
                {
                    string next;
                    List<CalendarListEntry> items = Server.Page(CalendarStore.Calendars, PageToken, null, out next);
                    return new Data.CalendarList() { Items = items, NextPageToken = next };
                }
            }
        }
    }

    public class CalendarsResource
    {
        public GetRequest Get(string calendarId)
        {
            return new GetRequest() { CalendarId = calendarId };
        }

        public InsertRequest Insert(Data.Calendar body)
        {
            return new InsertRequest() { Body = body };
        }

        public class GetRequest
        {
            internal string CalendarId;

            public Data.Calendar Execute()
            {
                lock (CalendarStore.Lock)
                {
                    CalendarStore.EventsOf(CalendarId);
                    CalendarListEntry entry = CalendarId == "primary" ? CalendarStore.Calendars[0] : CalendarStore.Calendars.First(c => c.Id == CalendarId);
                    return new Data.Calendar() { Id = entry.Id, Summary = entry.Summary };
                }
            }
        }

        public class InsertRequest
        {
            internal Data.Calendar Body;

            public Data.Calendar Execute()
            {
                lock (CalendarStore.Lock)
                {
                    string id = Server.NewId(26) + "@group.calendar.google.com";
                    // Only Summary is taken from the body, and the time zone is always UTC. A real
                    // insert keeps the description, location and time zone that were sent.
                    CalendarStore.Add(new CalendarListEntry() { Id = id, Summary = Body.Summary, TimeZone = "UTC" });
                    return new Data.Calendar() { Id = id, Summary = Body.Summary };
                }
            }
        }
    }

    public class EventsResource
    {
        public ListRequest List(string calendarId)
        {
            return new ListRequest() { CalendarId = calendarId };
        }

        public GetRequest Get(string calendarId, string eventId)
        {
            return new GetRequest() { CalendarId = calendarId, EventId = eventId };
        }

        public InsertRequest Insert(Event body, string calendarId)
        {
            return new InsertRequest() { Body = body, CalendarId = calendarId };
        }

        public UpdateRequest Update(Event body, string calendarId, string eventId)
        {
            return new UpdateRequest() { Body = body, CalendarId = calendarId, EventId = eventId };
        }

        public DeleteRequest Delete(string calendarId, string eventId)
        {
            return new DeleteRequest() { CalendarId = calendarId, EventId = eventId };
        }

        public class ListRequest
        {
            internal string CalendarId;
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public string Q { get; set; }
            public DateTime? UpdatedMin { get; set; }
            public bool? ShowDeleted { get; set; }
            /// <summary>
            /// Fields is ignored here, so every property of each event comes back. The library
            /// sends it as the fields parameter, and the server then returns only the fields named.
            /// </summary>
            public string Fields { get; set; }
            public string PageToken { get; set; }

            public Data.Events Execute()
            {
                lock (CalendarStore.Lock)
                {
                    // Every word of Q must occur in the summary, description or location. The
                    // Calendar service also searches other fields, such as attendees' names and
                    // e-mails.
                    string[] words = (Q ?? "").ToLower().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<Event> matches = CalendarStore.EventsOf(CalendarId).Where(e =>
                        (ShowDeleted == true || e.Status != "cancelled") &&
                        (TimeMin == null || End(e) == null || End(e) > TimeMin.Value.ToUniversalTime()) &&
                        (TimeMax == null || Start(e) == null || Start(e) < TimeMax.Value.ToUniversalTime()) &&
                        (UpdatedMin == null || e.Updated >= UpdatedMin.Value.ToUniversalTime()) &&
                        words.All(w => (e.Summary + " " + e.Description + " " + e.Location).ToLower().Contains(w))).ToList();
                    string next;
                    List<Event> items = Server.Page(matches, PageToken, null, out next);
                    return new Data.Events() { Items = items, NextPageToken = next };
                }
            }

            static DateTime? Start(Event e)
            {
                return e.Start == null ? null : Time(e.Start);
            }

            static DateTime? End(Event e)
            {
                return e.End == null ? null : Time(e.End);
            }

            static DateTime? Time(EventDateTime t)
            {
                if (t.DateTime != null)
                    return t.DateTime.Value.ToUniversalTime();
                return t.Date == null ? (DateTime?)null : DateTime.Parse(t.Date, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public class GetRequest
        {
            internal string CalendarId;
            internal string EventId;

            public Event Execute()
            {
                lock (CalendarStore.Lock)
                    return Server.Copy(CalendarStore.Find(CalendarId, EventId));
            }
        }

        public class InsertRequest
        {
            internal Event Body;
            internal string CalendarId;
            /// <summary>
            /// SendNotifications is ignored, so no e-mail goes to attendees. The service notifies
            /// them when it is true.
            /// </summary>
            public bool? SendNotifications { get; set; }

            public Event Execute()
            {
                lock (CalendarStore.Lock)
                {
                    List<Event> events = CalendarStore.EventsOf(CalendarId);
                    Event saved = CalendarStore.Stamp(Body, null);
                    events.Add(saved);
                    return Server.Copy(saved);
                }
            }
        }

        public class UpdateRequest
        {
            internal Event Body;
            internal string CalendarId;
            internal string EventId;
            /// <summary>
            /// Ignored here as well; when it is true, the service notifies attendees of the change.
            /// </summary>
            public bool? SendNotifications { get; set; }

            public Event Execute()
            {
                lock (CalendarStore.Lock)
                {
                    List<Event> events = CalendarStore.EventsOf(CalendarId);
                    Event stored = CalendarStore.Find(CalendarId, EventId);
                    Event saved = CalendarStore.Stamp(Body, stored);
                    events[events.IndexOf(stored)] = saved;
                    return Server.Copy(saved);
                }
            }
        }

        public class DeleteRequest
        {
            internal string CalendarId;
            internal string EventId;

            /// <summary>The event stays, cancelled, and is listed only with ShowDeleted.</summary>
            public string Execute()
            {
                lock (CalendarStore.Lock)
                {
                    Event stored = CalendarStore.Find(CalendarId, EventId);
                    stored.Status = "cancelled";
                    stored.Updated = DateTime.UtcNow;
                    stored.UpdatedRaw = Server.Rfc3339(stored.Updated);
                    return "";
                }
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        public string AccessRole { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
        public IList<EventReminder> DefaultReminders { get; set; }
        public bool? Deleted { get; set; }
        public string Description { get; set; }
        public string ETag { get; set; }
        public string ForegroundColor { get; set; }
        public bool? Hidden { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Location { get; set; }
        public NotificationSettingsData NotificationSettings { get; set; }
        public bool? Primary { get; set; }
        public bool? Selected { get; set; }
        public string Summary { get; set; }
        public string SummaryOverride { get; set; }
        public string TimeZone { get; set; }

        public class NotificationSettingsData
        {
            public IList<CalendarNotification> Notifications { get; set; }
        }
    }

    public class CalendarNotification
    {
        public string Method { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Only Id and Summary exist in this stub. The library's Calendar also carries Description,
    /// Location, TimeZone and more.
    /// </summary>
    public class Calendar
    {
        public string Id { get; set; }
        public string Summary { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public bool? AnyoneCanAddSelf { get; set; }
        public IList<EventAttachment> Attachments { get; set; }
        public IList<EventAttendee> Attendees { get; set; }
        public bool? AttendeesOmitted { get; set; }
        public string ColorId { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedRaw { get; set; }
        public CreatorData Creator { get; set; }
        public string Description { get; set; }
        public EventDateTime End { get; set; }
        public bool? EndTimeUnspecified { get; set; }
        public string ETag { get; set; }
        public ExtendedPropertiesData ExtendedProperties { get; set; }
        public GadgetData Gadget { get; set; }
        public bool? GuestsCanInviteOthers { get; set; }
        public bool? GuestsCanModify { get; set; }
        public bool? GuestsCanSeeOtherGuests { get; set; }
        public string HangoutLink { get; set; }
        public string HtmlLink { get; set; }
        public string ICalUID { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Location { get; set; }
        public bool? Locked { get; set; }
        public OrganizerData Organizer { get; set; }
        public EventDateTime OriginalStartTime { get; set; }
        public bool? PrivateCopy { get; set; }
        public RemindersData Reminders { get; set; }
        public int? Sequence { get; set; }
        public SourceData Source { get; set; }
        public EventDateTime Start { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public string Transparency { get; set; }
        public DateTime? Updated { get; set; }
        public string UpdatedRaw { get; set; }
        public string Visibility { get; set; }

        public class CreatorData
        {
            public string Email { get; set; }
        }

        public class OrganizerData
        {
            public string DisplayName { get; set; }
            public string Email { get; set; }
        }

        public class ExtendedPropertiesData
        {
            public IDictionary<string, string> Private__ { get; set; }
            public IDictionary<string, string> Shared { get; set; }
        }

        public class GadgetData
        {
            public string Display { get; set; }
            public string Link { get; set; }
            public string Title { get; set; }
            public string Type { get; set; }
        }

        public class RemindersData
        {
            public IList<EventReminder> Overrides { get; set; }
            public bool? UseDefault { get; set; }
        }

        public class SourceData
        {
            public string Url { get; set; }
        }
    }

    public class EventDateTime
    {
        public string Date { get; set; }
        public DateTime? DateTime { get; set; }
    }

    public class EventReminder
    {
        public string Method { get; set; }
        public int? Minutes { get; set; }
    }

    public class EventAttachment
    {
        public string FileUrl { get; set; }
    }

    public class EventAttendee
    {
        public string Email { get; set; }
        public bool? Optional { get; set; }
        public bool? Organizer { get; set; }
        public bool? Resource { get; set; }
    }
}
