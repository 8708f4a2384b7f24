/*
 * Wraps the Google Calendar v3 client so that the rest of the program can work with calendars as
 * "folders" and events as "records", passing every field as a string. SetService must run first,
 * because every other method calls the shared CalendarService it builds. OpenFolder and NewFolder
 * set the current calendar, which GetCurrentFolder returns and OpenRecord uses as the calendar for
 * event lookups. Events are created locally with NewRecord, filled through SetFieldData, sent with
 * SaveRecord and read back through GetFieldData. The list, count and folder-property methods let
 * exceptions reach the caller, while the record and field methods catch them, record them in
 * lastError and return false, null or "!!ERROR!!".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace DaldaLio
{
    class GMCal
    {
        /// <summary>
        /// Holds the most recent failure. Methods here only ever overwrite it through SetError, so
        /// a caller must read it right after the call that failed, before the next call replaces
        /// it.
        /// </summary>
        public GMError lastError;

        /// <summary>
        /// Null until SetService receives credentials. Every method that builds a request
        /// dereferences it, so those methods cannot be called before SetService.
        /// </summary>
        CalendarService service;

        Google.Apis.Calendar.v3.Data.CalendarListEntry m_currentFolderParent;

        /// <summary>
        /// Set by OpenFolder on success and by both NewFolder overloads. It is read by
        /// GetCurrentFolder and OpenRecord, so a failed open or create leaves the previous calendar
        /// in place.
        /// </summary>
        Google.Apis.Calendar.v3.Data.Calendar m_currentFolder;
        /// <summary>
        /// Set by SaveRecord to the event the server returns after an insert or update, so it
        /// carries server-assigned values such as the id rather than the object that was passed in.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event m_currentEvent;

        IList<Google.Apis.Calendar.v3.Data.Event> m_currentEvents;

        string m_strSyncToken;

        /// <summary>
        /// Creates lastError here so that every method can call SetError without a null check. The
        /// service stays null until SetService is called.
        /// </summary>
        public GMCal()
        {
            lastError = new GMError();

            service = null;
        }

        /// <summary>
        /// Builds the CalendarService that all later requests go through. The credentials become
        /// the HttpClientInitializer, so each request is authorized with them, and AppName is sent
        /// as the application name. Passing null credentials detaches the service and still returns
        /// true.
        /// </summary>
        public bool SetService(Google.Apis.Auth.OAuth2.UserCredential credentials, String AppName)
        {
            try
            {
                // A null credential is treated as a request to log out rather than as an error, so
                // any method called afterwards meets a null service.
                if(credentials == null)
                {
                    service = null;
                    return true;
                }

                service = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credentials,
                        ApplicationName = AppName
                    });

                if(service == null)
                {
                    return false;
                }

                return true;
            }
            catch(Exception ex)
            {
                // The bare throw passes the original exception and its stack trace on unchanged,
                // so this catch has no effect on behaviour.
                throw;
            }
        }

        /// <summary>
        /// Returns every calendar list entry the credentials can see, following NextPageToken until
        /// the server stops sending one. Later pages are appended to the Items list of the first
        /// page, so with pages of 100, 100 and 20 entries the caller gets one list of 220. Any API
        /// failure propagates.
        /// </summary>
        public IList<Google.Apis.Calendar.v3.Data.CalendarListEntry> GetFolderList()
        {
            IList<Google.Apis.Calendar.v3.Data.CalendarListEntry> folders = null;

            try
            {
                Google.Apis.Calendar.v3.CalendarListResource.ListRequest request = service.CalendarList.List();

                Google.Apis.Calendar.v3.Data.CalendarList queryResult;

                queryResult = request.Execute();

                folders = queryResult.Items;
                if(queryResult.NextPageToken != null)
                {
                    while(queryResult.NextPageToken != null)
                    {
                        // The same request object is reused with only PageToken changed, so each
                        // Execute fetches the page after the previous one, and the loop ends on
                        // the first response without a token.
                        request.PageToken = queryResult.NextPageToken;
                        queryResult = request.Execute();

                        foreach(Google.Apis.Calendar.v3.Data.CalendarListEntry cle in queryResult.Items)
                        {
                            folders.Add(cle);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                throw;
            }

            return folders;
        }

        /// <summary>
        /// Lists the events of one calendar, optionally narrowed by a free-text query, and pages
        /// through all results. Any request failure propagates, and a null first response returns
        /// null with lastError set.
        /// </summary>
        public IList<Google.Apis.Calendar.v3.Data.Event> GetRecordList(String calendarId, String filter = "")
        {
            IList<Google.Apis.Calendar.v3.Data.Event> resultList = null;

            try
            {
                Google.Apis.Calendar.v3.EventsResource.ListRequest request = service.Events.List(calendarId);

				// Sets a lower time bound two years before the current local time on every call,
				// so the listing is restricted in time even when no filter is given.
				request.TimeMin = System.DateTime.Now.AddYears(-2);
                // The filter must look like "filterstring|q=term1\nq=term2". The part before '|'
                // must be exactly "filterstring" or the filter is ignored. Traced, that example
                // sets Q to "term1 term2".
                if(filter != "")
                {
                    String[] filterparts = filter.Split('|');
                    if(filterparts[0] == "filterstring")
                    {
                        String param = "";

                        // Each line is split on '=' and only lines whose key is exactly "q" are
                        // used. The text between the first and second '=' becomes the value, so
                        // "q=a=b" contributes only "a". Lines with any other key are skipped.
                        String[] filters = filterparts[1].Split('\n');
                        foreach(String setfilter in filters)
                        {
                            String[] setfilterparts = setfilter.Split('=');
                            if(setfilterparts[0] == "q")
                            {
                                if(param != "")
                                {
                                    param += " ";
                                }

                                param += setfilterparts[1];
                            }
                        }

                        // Q is set only when at least one q term was found, so a filter with no q
                        // lines behaves like no filter.
                        if(param != "")
                        {
                            request.Q = param;
                        }
                    }
                }

                Google.Apis.Calendar.v3.Data.Events result;

                result = request.Execute();

                // A null response is reported as a 404 in lastError with the method name as
                // detail, and null is returned instead of an empty list.
                if(result == null)
                {
                    lastError.SetError("Getting record list attempt failed; no data returned.", 404, "GetRecordList");
                    return null;
                }

                resultList = result.Items;

                // The request keeps its TimeMin and Q, so every later page has the same filter.
                // Its items are appended to the first page's list.
                while(result.NextPageToken != null)
                {
                    request.PageToken = result.NextPageToken;
                    result = request.Execute();

                    foreach(Google.Apis.Calendar.v3.Data.Event e in result.Items)
                    {
                        resultList.Add(e);
                    }
                }
            }
            catch(Exception ex)
            {
                throw;
            }

            return resultList;
        }

        /// <summary>
        /// Counts the events in a calendar by paging through them while asking only for item ids
        /// and the page token, which keeps each response small. It returns 0 when the first page
        /// has no Items or the calendar is not found, and any other error propagates. Unlike
        /// GetRecordList it sets no time bound, so its count can differ from that method's list
        /// length. For example, pages of 250, 250 and 3 give 503.
        /// </summary>
        public int GetCount(String calendarId)
        {
            int count = -1;

            try
            {
                Google.Apis.Calendar.v3.EventsResource.ListRequest request = service.Events.List(calendarId);
                request.Fields = "items(id),nextPageToken";
                try
                {
                    Google.Apis.Calendar.v3.Data.Events result = request.Execute();

                    if(result.Items != null)
                    {
                        count = result.Items.Count;

                        while(result.NextPageToken != null)
                        {
                            request.PageToken = result.NextPageToken;

                            result = request.Execute();

                            // A later page with no Items adds nothing and paging continues if it
                            // still carries a token.
                            if(result.Items != null)
                            {
                                count += result.Items.Count;
                            }
                        }
                    }
                    else
                    {
                        count = 0;
                    }
                }
                catch(Google.GoogleApiException gae)
                {
                    // A not-found response means the calendar id does not exist. It is reported as
                    // an empty calendar rather than as an error, and lastError is left untouched.
                    if(gae.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        count = 0;
                    }
                    else
                    {
                        throw gae;
                    }
                }
                catch(Exception ex)
                {
                    throw;
                }
            }
            catch(Exception ex)
            {
                throw;
            }

            return count;
        }

        /// <summary>
        /// Returns one property of a calendar list entry as a string, matched case-insensitively by
        /// name. Nullable flags give "false" when unset, and multi-valued properties are joined
        /// with "\n". An unknown name sets lastError to InvalidFieldName with the name as detail
        /// and returns "!!ERROR!!". Any exception, such as iterating a missing reminder or
        /// notification list, propagates.
        /// </summary>
        public string GetFolderProperty(Google.Apis.Calendar.v3.Data.CalendarListEntry calendar, String propName)
        {
            String result = "";

            try
            {
                switch(propName.ToLower())
                {
                case "accessrole":
                    {
                        result = calendar.AccessRole;
                        break;
                    }
                case "backgroundcolor":
                    {
                        result = calendar.BackgroundColor;
                        break;
                    }
                case "colorid":
                    {
                        result = calendar.ColorId;
                        break;
                    }
                case "defaultreminders":
                    {
                        // Joins the reminder minutes one per line, so reminders of 10 and 30
                        // minutes give "10\n30". An entry with no DefaultReminders list throws
                        // here, and the exception reaches the caller.
                        foreach(Google.Apis.Calendar.v3.Data.EventReminder reminder in calendar.DefaultReminders)
                        {

                            if(result != "")
                            {
                                result = String.Format("{0}\n{1}", result, reminder.Minutes);
                            }
                            else
                            {
                                result = String.Format("{0}", reminder.Minutes);
                            }
                        }

                        break;
                    }
                case "deleted":
                    {
                        // Comparing the nullable flag with true maps both null and false to
                        // "false".
                        result = (calendar.Deleted == true) ? "true" : "false";
                        break;
                    }
                case "description":
                    {
                        result = calendar.Description;
                        break;
                    }
                case "etag":
                    {
                        result = calendar.ETag;
                        break;
                    }
                case "foregroundcolor":
                    {
                        result = calendar.ForegroundColor;
                        break;
                    }
                case "hidden":
                    {
                        result = (calendar.Hidden == true) ? "true" : "false";
                        break;
                    }
                // "resourcename" is an alias for the calendar id, the same name GetFieldData uses
                // for an event id.
                case "id":
                case "resourcename":
                        {
                    result = calendar.Id;
                    break;
                }
                case "kind":
                {
                    result = calendar.Kind;
                    break;
                }
                case "location":
                {
                    result = calendar.Location;
                    break;
                }
                case "notificationsettings":
                {
                    // Produces one "Method: x, Type: y" line per notification, joined with "\n".
                    // An entry without NotificationSettings throws at this point.
                    foreach( Google.Apis.Calendar.v3.Data.CalendarNotification cn in calendar.NotificationSettings.Notifications)
                    {
                        if(result == "")
                        {
                            result = String.Format("Method: {0}, Type: {1}", cn.Method, cn.Type);
                        }
                        else
                        {
                            result = String.Format("{0}\nMethod: {1}, Type: {2}", result, cn.Method, cn.Type);
                        }
                    }
                    break;
                }
                case "primary":
                {
                    result = (calendar.Primary == true) ? "true" : "false";
                    break;
                }
                case "selected":
                        {
                    result = (calendar.Selected == true) ? "true" : "false";
                    break;
                }
                case "summary":
                        {
                    result = calendar.Summary;
                    break;
                }
                case "summaryoverride":
                        {
                    result = calendar.SummaryOverride;
                    break;
                }
                case "timezone":
                        {
                    result = calendar.TimeZone;
                    break;
                }
                default:
                    {
                    lastError.SetError("Invalid property name specified.", GMErrors.InvalidFieldName, propName);
                    result = "!!ERROR!!";
                    break;
                }
                }
            }
            catch(Exception ex)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Has the same switch as the list-entry overload, but first finds the user's calendar list
        /// entry whose Id equals the given calendar's Id and reads the values from that entry, not
        /// from the Calendar object. Multi-line results are joined with "\r\n" rather than "\n". If
        /// no entry matches, it returns "" and sets a General error.
        /// </summary>
        public string GetFolderProperty(Google.Apis.Calendar.v3.Data.Calendar origCalendar, String propName)
        {
            String result = "";

            try
            {
                Google.Apis.Calendar.v3.Data.CalendarListEntry calendar = null;
                // Getting all the calendars in the user's calendar list.
                CalendarListResource.ListRequest req = service.CalendarList.List();
                CalendarList calendarList = req.Execute();
                // Scans one page at a time and stops as soon as a match is found or the last page
                // has been read. A later page whose Items is null also ends the loop.
                if(calendarList.Items != null)
                {
                    do
                    {
                        foreach(Google.Apis.Calendar.v3.Data.CalendarListEntry cle in calendarList.Items)
                        {
                            if(cle.Id == origCalendar.Id)
                            {
                                calendar = cle;
                                break;
                            }
                        }

                        // This break leaves the do-while. The break inside the foreach only ends
                        // the scan of the current page.
                        if(calendar != null || calendarList.NextPageToken == null)
                            break;

                        req.PageToken = calendarList.NextPageToken;
                        calendarList = req.Execute();
                    } while(calendarList.Items != null);
                }

                // The empty string returned here cannot be told apart from a property that is
                // truly empty, so callers must check lastError to see the difference.
                if(calendar == null)
                {
                    lastError.SetError("Calendar does not exist.", GMErrors.General, "");
                    return "";
                }

                switch(propName.ToLower())
                {
                case "accessrole":
                    {
                        result = calendar.AccessRole;
                        break;
                    }
                case "backgroundcolor":
                    {
                        result = calendar.BackgroundColor;
                        break;
                    }
                case "colorid":
                    {
                        result = calendar.ColorId;
                        break;
                    }
                case "defaultreminders":
                    {
                        foreach(Google.Apis.Calendar.v3.Data.EventReminder reminder in calendar.DefaultReminders)
                        {
                            if(result != "")
                            {
                                result = String.Format("{0}\r\n{1}", result, reminder.Minutes);
                            }
                            else
                            {
                                result = String.Format("{0}", reminder.Minutes);
                            }
                        }

                        break;
                    }
                case "deleted":
                    {
                        result = (calendar.Deleted == true) ? "true" : "false";
                        break;
                    }
                case "description":
                    {
                        result = calendar.Description;
                        break;
                    }
                case "etag":
                    {
                        result = calendar.ETag;
                        break;
                    }
                case "foregroundcolor":
                    {
                        result = calendar.ForegroundColor;
                        break;
                    }
                case "hidden":
                    {
                        result = (calendar.Hidden == true) ? "true" : "false";
                        break;
                    }
                case "id":
                case "resourcename":
                        {
                    result = calendar.Id;
                    break;
                }
                case "kind":
                {
                    result = calendar.Kind;
                    break;
                }
                case "location":
                {
                    result = calendar.Location;
                    break;
                }
                case "notificationsettings":
                {
                    foreach( Google.Apis.Calendar.v3.Data.CalendarNotification cn in calendar.NotificationSettings.Notifications)
                    {
                        if(result == "")
                        {
                            result = String.Format("Method: {0}, Type: {1}", cn.Method, cn.Type);
                        }
                        else
                        {
                            result = String.Format("{0}\r\nMethod: {1}, Type: {2}", result, cn.Method, cn.Type);
                        }
                    }
                    break;
                }
                case "primary":
                {
                    result = (calendar.Primary == true) ? "true" : "false";
                    break;
                }
                case "selected":
                        {
                    result = (calendar.Selected == true) ? "true" : "false";
                    break;
                }
                case "summary":
                        {
                    result = calendar.Summary;
                    break;
                }
                case "summaryoverride":
                        {
                    result = calendar.SummaryOverride;
                    break;
                }
                case "timezone":
                        {
                    result = calendar.TimeZone;
                    break;
                }
                default:
                    {
                    lastError.SetError("Invalid property name specified.", GMErrors.InvalidFieldName, propName);
                    result = "!!ERROR!!";
                    break;
                }
                }
            }
            catch(Exception ex)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Fetches a calendar by id and makes it the current folder for later record operations. A
        /// not-found error returns null with lastError set to -404 and the API message. Other API
        /// errors and general exceptions propagate. On any failure m_currentFolder keeps its
        /// previous value.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Calendar OpenFolder(String folderID)
        {
            Google.Apis.Calendar.v3.Data.Calendar result = null;

            try
            {
                Google.Apis.Calendar.v3.CalendarsResource.GetRequest request = service.Calendars.Get(folderID);

                result = request.Execute();
                // Stored only after Execute succeeds, so OpenRecord then looks up events in this
                // calendar.
                m_currentFolder = result;
            }
            catch(Google.GoogleApiException gae)
            {
                // Only a not-found error is recorded and turned into a null result. Any other API
                // error is passed on to the caller.
                if(gae.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    lastError.SetError("Folder not found", -404, gae.Message);
                    result = null;
                }
                else
                    throw;
            }
            catch(Exception ex)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Always returns false after recording code -16006. No request is sent to the API.
        /// </summary>
        public bool ClearDeletedRecords()
        {
            bool result = false;

            try
            {
                lastError.SetError("Clearing deleted records is not supported for Calendar folders.", -16006, "");
                // this is not supported for Calendar
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception clearing deleted records.", GMErrors.General, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Creates a new folder
        /// </summary>
        /// <param name="folder">Unused; the new calendar is always created at the root level</param>
        /// <returns>True if call is successful</returns>
        public bool NewFolder(Google.Apis.Calendar.v3.Data.CalendarListEntry folder, String folderName)
        {
            // The folder argument is never read, so the calendar is created from folderName alone.
            // Any failure is caught, recorded as General with the exception message, and returns
            // false.
            bool result = false;
            try
            {
                Google.Apis.Calendar.v3.Data.Calendar newCalendar = new Google.Apis.Calendar.v3.Data.Calendar();
                newCalendar.Summary = folderName;
                Google.Apis.Calendar.v3.CalendarsResource.InsertRequest request = service.Calendars.Insert(newCalendar);

                // The created calendar, with its server-assigned Id, becomes the current folder,
                // so an OpenRecord call right after creation targets it.
                m_currentFolder = request.Execute();
                result = true;
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception creating a new folder", GMErrors.General, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Behaves exactly like the list-entry overload: the folder argument is not read and only
        /// Summary is set on the new calendar.
        /// </summary>
        public bool NewFolder(Google.Apis.Calendar.v3.Data.Calendar folder, String folderName)
        {
            bool result = false;
            try
            {
                Google.Apis.Calendar.v3.Data.Calendar newCalendar = new Google.Apis.Calendar.v3.Data.Calendar();
                newCalendar.Summary = folderName;
                Google.Apis.Calendar.v3.CalendarsResource.InsertRequest request = service.Calendars.Insert(newCalendar);

                m_currentFolder = request.Execute();
                result = true;
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception creating a new folder", GMErrors.General, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the calendar last set by OpenFolder or NewFolder. When none has been set it
        /// returns null and records a General error.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Calendar GetCurrentFolder()
        {
            if(m_currentFolder == null)
            {
                lastError.SetError("No current calendar in memory.", GMErrors.General, "");
                return null;
            }

            return m_currentFolder;
        }

        /// <summary>
        /// Fetches one event from the current calendar by id. Without a current calendar it fails
        /// at once. Any exception, including a not-found response from the API, is caught, recorded
        /// with its message, and returns null. It does not change m_currentEvent.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event OpenRecord(String eventID)
        {
            Google.Apis.Calendar.v3.Data.Event result = null;
            try
            {
                if(m_currentFolder == null)
                {
                    lastError.SetError("No current calendar opened", GMErrors.General, "");
                    return null;
                }

                // The calendar id comes from m_currentFolder, so an event in another calendar is
                // not found even if the id is valid.
                Google.Apis.Calendar.v3.EventsResource.GetRequest request = service.Events.Get(m_currentFolder.Id, eventID);

                Google.Apis.Calendar.v3.Data.Event openEvent = request.Execute();

                if(openEvent == null)
                {
                    lastError.SetError("No event found with that record ID", GMErrors.General, "");
                }
                else
                {
                    result = openEvent;
                }
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception opening the record", GMErrors.General, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Creates an empty local Event that has no id and nothing on the server. It only reaches
        /// the calendar through SaveRecord with newRecord set to true.
        /// </summary>
        public Google.Apis.Calendar.v3.Data.Event NewRecord()
        {
            Google.Apis.Calendar.v3.Data.Event result = null;
            try
            {
                result = new Google.Apis.Calendar.v3.Data.Event();
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception creating a new record", GMErrors.General, ex.Message);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Searches every calendar on the first page of the calendar list, so calendars on later
        /// pages are never checked. Each failed lookup is skipped, a not-found silently and any
        /// other failure recorded in lastError, and the id must match exactly.
        /// </summary>
        public bool RecordExists(String recordID)
        {
            bool result = false;

            try
            {
                CalendarListResource.ListRequest req = service.CalendarList.List();
                CalendarList calendarList = req.Execute();
                if(calendarList != null)
                {
                    foreach(Google.Apis.Calendar.v3.Data.CalendarListEntry cle in calendarList.Items)
                    {
                        // A separate Get is made for each calendar on the page, so one call costs
                        // one request per calendar until a match is found.
                        EventsResource.GetRequest request = service.Events.Get(cle.Id, recordID);
                        Event getEvent = null;
                        try
                        {
                            getEvent = request.Execute();
                            // The returned id must equal recordID exactly, so a case-different id
                            // counts as absent.
                            if(getEvent != null && getEvent.Id == recordID)
                            {
                                result = true;
                                break;
                            }
                        }
                        catch(Exception ex)
                        {
                            if(!(ex is Google.GoogleApiException gae && gae.HttpStatusCode == System.Net.HttpStatusCode.NotFound))
                                lastError.SetError("Exception while testing for record existence", GMErrors.General, ex.Message);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Failure of the calendar-list request itself returns false, which cannot be told
                // apart from "not found" except through lastError.
                lastError.SetError("Exception while testing for record existence", GMErrors.General, ex.Message);
                return false;
            }

            return result;
        }

        /// <summary>
        /// Finds the event by trying a Get in each calendar on the first page of the calendar list,
        /// then deletes it from the first calendar where it was found. Lookup failures of any kind
        /// are ignored silently. When no calendar holds the id it returns false without setting
        /// lastError. bPermanent is not read.
        /// </summary>
        public bool DeleteRecord(String recordID, bool bPermanent)
        {
            bool result = false;

            try
            {
                Google.Apis.Calendar.v3.Data.CalendarListEntry parent = null;
                CalendarListResource.ListRequest req = service.CalendarList.List();
                CalendarList calendarList = req.Execute();
                if(calendarList != null)
                {
                    foreach(Google.Apis.Calendar.v3.Data.CalendarListEntry cle in calendarList.Items)
                    {
                        EventsResource.GetRequest request = service.Events.Get(cle.Id, recordID);
                        try
                        {
                            // Any exception from this lookup, including a not-found response,
                            // moves on to the next calendar without recording anything.
                            Event getEvent = request.Execute();
                            if(getEvent != null && getEvent.Id == recordID)
                            {
                                parent = cle;
                                break;
                            }
                        }
                        catch(Exception ex)
                        {
                        }
                    }
                }

                if(parent != null)
                {
                    // The delete is sent to the calendar where the lookup succeeded. A failure
                    // here is caught by the outer handler and returns false.
                    EventsResource.DeleteRequest delReq = service.Events.Delete(parent.Id, recordID);

                    delReq.Execute();
                    result = true;
                }
            }
            catch(Exception ex)
            {
                lastError.SetError("Excepiton deleting a record", GMErrors.General, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Save the record to Google
        /// Either update an existing record or create a new one
        /// </summary>
        /// <returns>ID of the event or !!ERROR!! in case of error</returns>
        public String SaveRecord(Google.Apis.Calendar.v3.Data.Event theEvent,
                                 String parentID,
                                 String optParams,
                                 bool newRecord)
        {
            String result = "!!ERROR!!";

            try
            {
                // Notification rule: a non-empty optParams equal to "dontsend" in any case
                // disables notifications, and any other non-empty value enables them. An empty or
                // null optParams enables them only when the event has at least one attendee. For
                // example, "" with two attendees gives true, while "DontSend" with two attendees
                // gives false.
                bool sendNotification = false;
                if(optParams != null && optParams != "")
                {
                    if(optParams.ToLower() == "dontsend")
                    {
                        sendNotification = false;
                    }
                    else
                    {
                        sendNotification = true;
                    }
                }
                else
                {
                    if(theEvent.Attendees != null &&
                      theEvent.Attendees.Count > 0)
                    {
                        sendNotification = true;
                    }
                }

                Google.Apis.Calendar.v3.Data.Event resultEvent = null;

                // An insert creates the event in parentID. An update addresses it by theEvent.Id,
                // so an updated event must already carry its id, for example from OpenRecord or an
                // earlier save.
                if(newRecord == true)
                {
                    EventsResource.InsertRequest request = service.Events.Insert(theEvent, parentID);
                    if(sendNotification)
                    {
                        // SendNotifications is only ever set to true. Otherwise it is left unset
                        // on the request.
                        request.SendNotifications = true;
                    }

                    resultEvent = request.Execute();
                }
                else
                {
                    EventsResource.UpdateRequest request = service.Events.Update(theEvent, parentID, theEvent.Id);
                    if(sendNotification)
                    {
                        request.SendNotifications = true;
                    }

                    resultEvent = request.Execute();
                }

                // On success the server's copy becomes m_currentEvent and its id is returned,
                // which gives a new record the id it needs for later updates.
                if(resultEvent != null)
                {
                    result = resultEvent.Id;
                    m_currentEvent = resultEvent;
                }
                else
                {
                    lastError.SetError("Failed to create or update event", GMErrors.EventWriteFail, "");
                    result = "!!ERROR!!";
                }
            }
            catch(Exception ex)
            {
                // Because result starts as "!!ERROR!!", every exception path returns that marker,
                // and the message is kept in lastError.
                lastError.SetError("Exception saving the record", GMErrors.General, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Writes one field of a local event from a string, matched case-insensitively by name, and
        /// only changes the object until SaveRecord sends it. It returns false, with lastError set,
        /// for read-only, unsupported or unknown fields, for an invalid status, and for any
        /// exception such as an unparsable date or number. Many cases ignore an empty value and
        /// leave the field as it was. type is only read for attendees.
        /// </summary>
        public bool SetFieldData(Google.Apis.Calendar.v3.Data.Event theEvent,
                                 String field,
                                 String value,
                                 String type)
        {
            bool result = true;

            try
            {
                switch(field.ToLower())
                {
                    case "anyonecanaddself":
                        {
                            // Only "true" in any case gives true. Any other text, including "yes"
                            // or "", gives false.
                            theEvent.AnyoneCanAddSelf = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "attachments":
                        {
                            // Each call appends one attachment holding only a file URL. Repeated
                            // calls add duplicates and never replace earlier entries.
                            if(value == "")
                                break;
                            Google.Apis.Calendar.v3.Data.EventAttachment att = new Google.Apis.Calendar.v3.Data.EventAttachment();
                            att.FileUrl = value;

                            if(theEvent.Attachments == null)
                            {
                                theEvent.Attachments = new List<Google.Apis.Calendar.v3.Data.EventAttachment>();
                            }
                            theEvent.Attachments.Add(att);
                            break;
                        }
                    case "attendees":
                        {
                            if(value == "")
                                break;

                            String[] emailArray = value.Split(';');
                            foreach(String email in emailArray)
                            {
                                Google.Apis.Calendar.v3.Data.EventAttendee eventAttendee = new Google.Apis.Calendar.v3.Data.EventAttendee();
                                eventAttendee.Email = email;
                                switch(type.ToLower())
                                {
                                    case "organizer":
                                    eventAttendee.Organizer = true;
                                    // The event organizer is built from the whole value string,
                                    // not from the single address, and the same text is used as
                                    // both display name and email.
                                    Google.Apis.Calendar.v3.Data.Event.OrganizerData theOrganizer = new Google.Apis.Calendar.v3.Data.Event.OrganizerData();
                                    theOrganizer.DisplayName = value;
                                    theOrganizer.Email = value;
                                    theEvent.Organizer = theOrganizer;
                                        break;
                                    case "resource":
                                        eventAttendee.Resource = true;
                                        break;
                                    case "optional":
                                        eventAttendee.Optional = true;
                                        break;
                                    // Any other type, such as "required", leaves the attendee
                                    // required.
                                    default:
                                        eventAttendee.Optional = false;
                                        break;
                                }

                                // Attendees are appended to any already on the event, so setting
                                // the field twice gives a longer list rather than replacing it.
                                if(theEvent.Attendees == null)
                                {
                                    theEvent.Attendees = new List<Google.Apis.Calendar.v3.Data.EventAttendee>();
                                }

                                theEvent.Attendees.Add(eventAttendee);

                        }
                            break;
                        }
                    case "attendeesomitted":
                        {
                            theEvent.AttendeesOmitted = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "colorid":
                        {
                            theEvent.ColorId = value;
                            break;
                        }
                    case "created":
                        {
                            if(value == "")
                                break;

                            // Convert.ToDateTime parses with the current culture, and text it
                            // cannot parse throws FormatException. The catch below then returns
                            // false.
                            theEvent.Created = System.Convert.ToDateTime(value);
                            break;
                        }
                    case "createdraw":
                        {
                            // Fields the server fills in are refused with ReadOnlyField and the
                            // field name, and the event is left unchanged.
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "creator":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "description":
                    case "body":
                        {
                            theEvent.Description = value;
                            break;
                        }
                    case "end":
                        {
                            if(value == "")
                                break;

                            Google.Apis.Calendar.v3.Data.EventDateTime endDateTime = new Google.Apis.Calendar.v3.Data.EventDateTime();
                            // Only the timed DateTime part is set, never the all-day Date part.
                            // Each call replaces the previous End object.
                            endDateTime.DateTime = System.Convert.ToDateTime(value);
                            theEvent.End = endDateTime;
                            break;
                        }
                    case "endtimeunspecified":
                        {
                            theEvent.EndTimeUnspecified = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "etag":
                        {
                            theEvent.ETag = value;
                            break;
                        }
                    case "privateextendedproperties":
                        {
                            if(value == "")
                                break;

                            // The value must be "key1=val1;key2=val2". Dictionary.Add throws on a
                            // key that is already present, including one added by an earlier call.
                            // A pair without '=' throws on the missing index. Pairs processed
                            // before the failing one stay on the event.
                            String[] pairs = value.Split(';');
                            if(pairs == null)
                                break;

                            if(theEvent.ExtendedProperties == null)
                                theEvent.ExtendedProperties = new Google.Apis.Calendar.v3.Data.Event.ExtendedPropertiesData();

                            if(theEvent.ExtendedProperties.Private__ == null)
                                theEvent.ExtendedProperties.Private__ = new Dictionary<string, string>();

                            foreach(String pair in pairs)
                            {
                                String[] pairparts = pair.Split('=');
                                // In the stored value, everything after a second '=' in a pair is
                                // dropped.
                                theEvent.ExtendedProperties.Private__.Add(pairparts[0], pairparts[1]);
                            }
                            break;
                        }
                    case "sharedextendedproperties":
                        {
                            if(value == "")
                                break;

                            String[] pairs = value.Split(';');
                            if(pairs == null)
                                break;

                            if(theEvent.ExtendedProperties == null)
                                theEvent.ExtendedProperties = new Google.Apis.Calendar.v3.Data.Event.ExtendedPropertiesData();

                            if(theEvent.ExtendedProperties.Shared == null)
                                theEvent.ExtendedProperties.Shared = new Dictionary<string, string>();

                            foreach(String pair in pairs)
                            {
                                String[] pairparts = pair.Split('=');
                                theEvent.ExtendedProperties.Shared.Add(pairparts[0], pairparts[1]);
                            }
                            break;
                        }
                    case "gadgetlink":
                        {
                            if(value == "")
                                break;

                            // The gadget object is created on first use, so the gadget fields can
                            // be set in any order and each only fills its own part.
                            if(theEvent.Gadget == null)
                                theEvent.Gadget = new Google.Apis.Calendar.v3.Data.Event.GadgetData();

                            theEvent.Gadget.Link = value;
                            break;
                        }
                    case "gadgettype":
                        {
                            if(value == "")
                                break;

                            if(theEvent.Gadget == null)
                                theEvent.Gadget = new Google.Apis.Calendar.v3.Data.Event.GadgetData();

                            theEvent.Gadget.Type = value;
                            break;
                        }
                    case "gadgettitle":
                        {
                            if(value == "")
                                break;

                            if(theEvent.Gadget == null)
                                theEvent.Gadget = new Google.Apis.Calendar.v3.Data.Event.GadgetData();

                            theEvent.Gadget.Title = value;
                            break;
                        }
                    case "gadgetdisplay":
                        {
                            if(value == "")
                                break;

                            if(theEvent.Gadget == null)
                                theEvent.Gadget = new Google.Apis.Calendar.v3.Data.Event.GadgetData();

                            // Only "icon" in any case keeps "icon". Any other non-empty value
                            // becomes "chip".
                            theEvent.Gadget.Display = (value.ToLower() == "icon") ? "icon" : "chip";
                            break;
                        }
                    case "guestscaninviteothers":
                        {
                            theEvent.GuestsCanInviteOthers = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "guestscanmodify":
                        {
                            theEvent.GuestsCanModify = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "guestscanseeotherguests":
                        {
                            theEvent.GuestsCanSeeOtherGuests = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "hangoutlink":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "htmllink":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "icaluid":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "id":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "kind":
                    {
                        lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                        result = false;
                        break;
                    }
                    case "location":
                        {
                            theEvent.Location =  value;
                            break;
                        }
                    case "locked":
                        {
                            lastError.SetError("This field is read-only.", GMErrors.ReadOnlyField, field);
                            result = false;
                            break;
                        }
                    case "organizer":
                        {
                            if(value == "")
                                break;

                            Google.Apis.Calendar.v3.Data.Event.OrganizerData eventOrganizer = new Google.Apis.Calendar.v3.Data.Event.OrganizerData();
                            eventOrganizer.DisplayName = value;
                            eventOrganizer.Email = value;

                            theEvent.Organizer = eventOrganizer;
                            break;
                        }
                    case "originalstarttime":
                        {
                            if(value == "")
                                break;

                            Google.Apis.Calendar.v3.Data.EventDateTime origStart = new Google.Apis.Calendar.v3.Data.EventDateTime();
                            origStart.DateTime = System.Convert.ToDateTime(value);

                            theEvent.OriginalStartTime = origStart;
                            break;
                        }
                    case "privatecopy":
                        {
                            theEvent.PrivateCopy = (value.ToLower() == "true") ? true : false;
                            break;
                        }
                    case "recurrence":
                        {
                            // Recurrence, recurring-event id and reminders are rejected with code
                            // -16016, while GetFieldData reports the same fields with -16006.
                            lastError.SetError("This field is not supported.", -16016, field);
                            result = false;
                            break;
                        }
                    case "recurringeventid":
                        {
                            lastError.SetError("This field is not supported.", -16016, field);
                            result = false;
                            break;
                        }
                    case "reminders":
                        {
                            lastError.SetError("This field is not supported.", -16016, field);
                            result = false;
                            break;
                        }
                    case "sequence":
                        {
                            if(value == "")
                                break;

                            // Text that is not an integer, or does not fit in an int, throws and
                            // makes the call return false.
                            theEvent.Sequence = System.Convert.ToInt32(value);
                            break;
                        }
                    case "source":
                        {
                            if(value == "")
                                break;

                            if(theEvent.Source == null)
                                theEvent.Source = new Google.Apis.Calendar.v3.Data.Event.SourceData();

                            theEvent.Source.Url = value;
                            break;
                        }
                    case "start":
                        {
                            if(value == "")
                                break;

                            Google.Apis.Calendar.v3.Data.EventDateTime startDateTime = new Google.Apis.Calendar.v3.Data.EventDateTime();
                            startDateTime.DateTime = System.Convert.ToDateTime(value);
                            theEvent.Start = startDateTime;
                            break;
                        }
                    case "status":
                    {
                        // Only the three listed states are accepted, in any case, and each is
                        // stored in lower case. Any other value leaves Status unchanged and
                        // returns false.
                        switch(value.ToLower())
                        {
                        case "confirmed":
                            {
                                theEvent.Status = "confirmed";
                                break;
                            }
                        case "tentative":
                            {
                                theEvent.Status = "tentative";
                                break;
                            }
                        case "cancelled":
                            {
                                theEvent.Status = "cancelled";
                                break;
                            }
                        default:
                            {
                                lastError.SetError("Invalid value specified for field", -16015, field);
                                result = false;
                                break;
                            }
                        }
                        break;
                    }
                    case "summary":
                    case "title":
                    {
                        theEvent.Summary = value;
                        break;
                    }
                    case "transparency":
                    {
                        // Any value other than "transparent" gives "opaque", so a misspelling
                        // silently marks the event as busy.
                        theEvent.Transparency = (value.ToLower() == "transparent") ? "transparent" : "opaque";
                        break;
                    }
                    case "updated":
                    {
                        if(value == "")
                            break;

                        theEvent.Updated = System.Convert.ToDateTime(value);
                        break;
                    }
                    case "updatedraw":
                    {
                        if(value == "")
                            break;

                        theEvent.UpdatedRaw = value;
                        break;
                    }
                    case "visibility":
                    {
                        // Unlike status, an unknown visibility is not an error: it falls back to
                        // "default" and the call still returns true.
                        switch(value.ToLower())
                        {
                        case "public":
                            {
                                theEvent.Visibility = "public";
                                break;
                            }
                        case "private":
                            {
                                theEvent.Visibility = "private";
                                break;
                            }
                        case "confidential":
                            {
                                theEvent.Visibility = "confidential";
                                break;
                            }
                        case "default":
                            {
                                theEvent.Visibility = "default";
                                break;
                            }
                        default:
                            {
                                theEvent.Visibility = "default";
                                break;
                            }
                        }
                        break;
                    }
                    // Names not handled above, such as "resourcename", which GetFieldData accepts,
                    // are rejected here with InvalidFieldName.
                    default:
                    {
                        lastError.SetError("Invalid field name specified", GMErrors.InvalidFieldName, field);
                        result = false;
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                lastError.SetError("Exception setting field data", GMErrors.General, ex.Message);
                result = false;
            }
            return result;
        }

        /*****
         * Method:      GetFieldData
         * Description: Gets the value of the requested fields and event
         * Parameters:  field - Name of field to get
         * Outputs:     (value of the proper in a string)
         * Return:      String
         */
        public String GetFieldData(Google.Apis.Calendar.v3.Data.Event theEvent,
                                   String field,
                                   String type)
        {
            String result = "";
            try
            {
                // An unknown field name returns "" without setting lastError, while SetFieldData
                // rejects it. Most missing values also give "". Multi-valued fields are joined
                // with "\n", except attendees, which are joined with ';'.
                switch(field.ToLower())
                {
                    case "anyonecanaddself":
                        {
                            // Formatting a nullable bool gives "True" or "False" with a capital
                            // letter, or "" when unset. The endtimeunspecified and locked cases
                            // return lower-case "true" or "false" instead.
                            result = String.Format("{0}", theEvent.AnyoneCanAddSelf);
                            break;
                        }
                    case "attachments":
                        {
                            if(theEvent.Attachments == null)
                                break;

                            foreach(EventAttachment att in theEvent.Attachments)
                            {
                                String thisURL = att.FileUrl;
                                if(result == "")
                                {
                                    result = thisURL;
                                }
                                else
                                {
                                    result = String.Format("{0}\n{1}", result, thisURL);
                                }
                            }

                            break;
                        }
                    case "attendees":
                        {
                            if(theEvent.Attendees == null)
                                break;

                            // With type "organizer", "resource" or "optional", only attendees
                            // whose flag is true are listed. Any other type lists every attendee.
                            // For example, attendees a (optional) and b give "a" for "optional"
                            // and "a;b" for "required".
                            foreach(EventAttendee attendee in theEvent.Attendees)
                            {
                                if(type.ToLower() == "organizer")
                                {
                                    if(attendee.Organizer != null &&
                                       attendee.Organizer == true)
                                    {
                                        if(result == "")
                                        {
                                            result = String.Format("{0}", attendee.Email);
                                        }
                                        else
                                        {
                                            result = String.Format("{0};{1}", result, attendee.Email);
                                        }
                                    }
                                }
                                else if(type.ToLower() == "resource")
                                {
                                    if(attendee.Resource != null &&
                                       attendee.Resource == true)
                                    {
                                        if(result == "")
                                        {
                                            result = String.Format("{0}", attendee.Email);
                                        }
                                        else
                                        {
                                            result = String.Format("{0};{1}", result, attendee.Email);
                                        }
                                    }
                                }
                                else if(type.ToLower() == "optional")
                                {
                                    if(attendee.Optional != null &&
                                       attendee.Optional == true)
                                    {
                                        if(result == "")
                                        {
                                            result = String.Format("{0}", attendee.Email);
                                        }
                                        else
                                        {
                                            result = String.Format("{0};{1}", result, attendee.Email);
                                        }
                                    }
                                }
                                else
                                {
                                    if(result == "")
                                    {
                                        result = String.Format("{0}", attendee.Email);
                                    }
                                    else
                                    {
                                        result = String.Format("{0};{1}", result, attendee.Email);
                                    }
                                }
                            }
                            break;
                        }
                    case "attendeesomitted":
                        {
                            result = String.Format("{0}", theEvent.AttendeesOmitted);
                            break;
                        }
                    case "colorid":
                        {
                            if(theEvent.ColorId == null)
                                break;

                            result = theEvent.ColorId;
                            break;
                        }
                    case "created":
                        {
                            // An unset Created is a null nullable value, which Convert.ToString
                            // turns into "". A set value is formatted in the current culture.
                            result = System.Convert.ToString(theEvent.Created);
                            break;
                        }
                    case "createdraw":
                        {
                            if(theEvent.CreatedRaw == null)
                                break;

                            result = theEvent.CreatedRaw;
                            break;
                        }
                    case "creator":
                        {
                            if(theEvent.Creator == null ||
                               theEvent.Creator.Email == null) 
                                break;

                            result = theEvent.Creator.Email;
                            break;
                        }
                    case "description":
                    case "body":
                        {
                            if(theEvent.Description == null)
                                break;

                            result = theEvent.Description;
                            break;
                        }
                    case "end":
                        {
                            if(theEvent.End == null)
                                break;
                            // Timed events carry End.DateTime, while all-day events carry only the
                            // Date string. That string is parsed and printed with a midnight time,
                            // so both forms come back as a culture-formatted date-time.
                            if(theEvent.End.DateTime != null)
                            {
                                result = System.Convert.ToString(theEvent.End.DateTime);
                            }
                            else
                            {
                                if(theEvent.End.Date != null)
                                {
                                    DateTime dt = System.Convert.ToDateTime(theEvent.End.Date);
                                    result = dt.ToString();
                                }
                                else
                                {
                                    result = "";
                                }
                            }

                            break;
                        }
                    case "endtimeunspecified":
                        {
                            if(theEvent.EndTimeUnspecified == null)
                                break;

                            if((bool)theEvent.EndTimeUnspecified)
                            {
                                result = "true";
                            }
                            else
                            {
                                result = "false";
                            }

                            break;
                        }
                    case "etag":
                        {
                            result = theEvent.ETag;
                            break;
                        }
                    case "privateextendedproperties":
                        {
                            if(theEvent.ExtendedProperties == null ||
                               theEvent.ExtendedProperties.Private__ == null)
                                break;

                            // Pairs come out as "key=value" lines in dictionary enumeration order,
                            // so {a:1, b:2} gives "a=1\nb=2". SetFieldData splits its input on
                            // ';', so this output cannot be passed back to it unchanged.
                            for(int index = 0; index < theEvent.ExtendedProperties.Private__.Count; index++)
                            {
                                if(index == 0)
                                {
                                    result = result + theEvent.ExtendedProperties.Private__.ElementAt(index).Key + "=" + theEvent.ExtendedProperties.Private__.ElementAt(index).Value;
                                }
                                else
                                {
                                    result = result + "\n" + theEvent.ExtendedProperties.Private__.ElementAt(index).Key + "=" + theEvent.ExtendedProperties.Private__.ElementAt(index).Value;
                                }
                            }

                            break;
                        }
                    case "sharedextendedproperties":
                        {
                            if(theEvent.ExtendedProperties == null ||
                               theEvent.ExtendedProperties.Shared == null)
                                break;

                            for(int index = 0; index < theEvent.ExtendedProperties.Shared.Count; index++)
                            {
                                if(index == 0)
                                {
                                    result = result + theEvent.ExtendedProperties.Shared.ElementAt(index).Key + "=" + theEvent.ExtendedProperties.Shared.ElementAt(index).Value;
                                }
                                else
                                {
                                    result = result + "\n" + theEvent.ExtendedProperties.Shared.ElementAt(index).Key + "=" + theEvent.ExtendedProperties.Shared.ElementAt(index).Value;
                                }
                            }

                            break;
                        }
                    case "gadgetlink":
                        {
                            if(theEvent.Gadget == null ||
                               theEvent.Gadget.Link == null)
                                break;

                            result = theEvent.Gadget.Link;
                            break;
                        }
                    case "gadgettype":
                        {
                            if(theEvent.Gadget == null ||
                               theEvent.Gadget.Type == null)
                                break;

                            result = theEvent.Gadget.Type;
                            break;
                        }
                    case "gadgettitle":
                        {
                            if(theEvent.Gadget == null ||
                               theEvent.Gadget.Title == null)
                                break;

                            result = theEvent.Gadget.Title;
                            break;
                        }
                    case "gadgetdisplay":
                        {
                            if(theEvent.Gadget == null ||
                               theEvent.Gadget.Display == null)
                                break;

                            result = theEvent.Gadget.Display;
                            break;
                        }
                    case "guestscaninviteothers":
                        {
                            result = String.Format("{0}", theEvent.GuestsCanInviteOthers);
                            break;
                        }
                    case "guestscanmodify":
                        {
                            result = String.Format("{0}", theEvent.GuestsCanModify);
                            break;
                        }
                    case "guestscanseeotherguests":
                        {
                            result = String.Format("{0}", theEvent.GuestsCanSeeOtherGuests);
                            break;
                        }
                    case "hangoutlink":
                        {
                            if(theEvent.HangoutLink == null)
                                break;

                            result = theEvent.HangoutLink;
                            break;
                        }
                    case "htmllink":
                        {
                            if(theEvent.HtmlLink == null)
                                break;

                            result = theEvent.HtmlLink;
                            break;
                        }
                    case "icaluid":
                        {
                            if(theEvent.ICalUID == null)
                                break;

                            result = theEvent.ICalUID;
                            break;
                        }
                    case "id":
                    case "resourcename":
                        {
                            // Returns the id as it stands, which is null on a record from
                            // NewRecord that has not been saved yet.
                            result = theEvent.Id;
                            break;
                        }
                    case "kind":
                    {
                        result = theEvent.Kind;
                        break;
                    }
                    case "location":
                    {
                        if(theEvent.Location == null)
                            break;

                        result = theEvent.Location;
                        break;
                    }
                    case "locked":
                    {
                        if(theEvent.Locked == null)
                            break;

                        // The nullable flag is read only after the null check, so the cast cannot
                        // fail here.
                        result = ((bool)theEvent.Locked) ? "true" : "false";
                        break;
                    }
                    case "organizer":
                    {
                        if(theEvent.Organizer == null ||
                           theEvent.Organizer.Email == null)
                            break;

                        result = theEvent.Organizer.Email;
                        break;
                    }
                		case "originalstarttime":
                    {
                        if(theEvent.OriginalStartTime == null)
                            break;

                        // ToString on an empty nullable DateTime gives "", so an original start
                        // that holds only a date comes back empty.
                        result = theEvent.OriginalStartTime.DateTime.ToString();
                        break;
                    }
                    case "privatecopy":
                    {
                        result = String.Format("{0}", theEvent.PrivateCopy);
                        break;
                    }
                		case "recurrence":
                    {
                        // Recurrence, recurring-event id and reminders record code -16006 and
                        // return "".
                        lastError.SetError("This field is not supported.", -16006, field);
                        break;
                    }
                		case "recurringeventid":
                    {
                        lastError.SetError("This field is not supported.", -16006, field);
                        break;
                    }
                    case "reminders":
                    {
                        lastError.SetError("This field is not supported.", -16006, field);
                        break;
                    }
                    case "sequence":
                    {
                        if(theEvent.Sequence == null)
                            break;

                        result = System.Convert.ToString(theEvent.Sequence);
                        break;
                    }
                    case "source":
                    {
                        if(theEvent.Source == null ||
                           theEvent.Source.Url == null)
                            break;

                        result = theEvent.Source.Url;
                        break;
                    }
                    case "start":
                    {
                        if(theEvent.Start == null)
                            break;

                        if(theEvent.Start.DateTime != null)
                        {
                            result = System.Convert.ToString(theEvent.Start.DateTime);
                        }
                        else
                        {
                            if(theEvent.Start.Date != null)
                            {
                                DateTime dt = System.Convert.ToDateTime(theEvent.Start.Date);
                                result = dt.ToString();
                            }
                            else
                            {
                                result = "";
                            }
                        }
                        break;
                    }
                    case "status":
                    {
                        if(theEvent.Status == null)
                            break;

                        result = theEvent.Status;
                        break;
                    }
                    case "summary":
                    case "title":
                    {
                        if(theEvent.Summary == null)
                            break;

                        result = theEvent.Summary;
                        break;
                    }
                    case "transparency":
                    {
                        // An unset transparency is reported as "opaque", and below an unset
                        // visibility is reported as "default", rather than "".
                        if(theEvent.Transparency == null)
                        {
                            result = "opaque";
                            break;
                        }

                        result = theEvent.Transparency;
                        break;
                    }
                    case "updated":
                    {
                        if(theEvent.Updated == null)
                            break;

                        result = System.Convert.ToString(theEvent.Updated);
                        break;
                    }
                    case "updatedraw":
                    {
                        if(theEvent.UpdatedRaw == null)
                            break;

                        result = theEvent.UpdatedRaw;
                        break;
                    }
                    case "visibility":
                    {
                        if(theEvent.Visibility == null)
                        {
                            result = "default";
                            break;
                        }

                        result = theEvent.Visibility;
                        break;
                    }
                    default:
                    {
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                // Any exception, such as an all-day date string that Convert.ToDateTime cannot
                // parse, makes the method return "!!ERROR!!" with the message kept in lastError.
                lastError.SetError("Exception getting field data", GMErrors.General, ex.Message);
                result = "!!ERROR!!";
            }
            return result;
        }
    }
}
