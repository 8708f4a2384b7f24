/*
 * Wraps the Google Tasks v1 client so that callers can list, open, create, save and delete task
 * lists and tasks using plain string field names and values. SetService must run first with a
 * credential, because every server call goes through the TasksService it builds. OpenFolder and
 * NewFolder set the current folder, and OpenRecord, DeleteRecord and SaveRecord then act on that
 * list; OpenRecord and SaveRecord also keep the last task they got back in m_currentTask. Some
 * failures are recorded in lastError rather than thrown, and a 404 from the API is mostly turned
 * into a null, -1, empty or true result. SetFieldData and GetFieldData map case-insensitive field
 * names onto task properties, converting dates and booleans to and from strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using GTask = Google.Apis.Tasks.v1.Data.Task;
using Google.Apis.Tasks.v1;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Download;
using Google.Apis.Requests;
using Google.Apis.Util.Store;
using Google.Apis.Tasks.v1.Data;


namespace DaldaLio
{
    /// <summary>
    /// A class to Save/Retrieve, ContactDetails type Tasks, in Google Tasks.
    /// </summary>

    class GMTask
    {
        /// <summary>
        /// Holds the error from the most recent method that reports failure through SetError. None
        /// of these methods reset it on success, so read it only after a call has returned its
        /// failure value.
        /// </summary>
        public GMError              lastError;
        //A service to handle task operations for the current user.
        private TasksService        service;
        //The current task list folder that has been opened.
        private Google.Apis.Tasks.v1.Data.TaskList    m_currentFolderParent;
        /// <summary>
        /// Set by OpenFolder when it succeeds and by NewFolder. OpenRecord checks it for null, but
        /// DeleteRecord and SaveRecord read its Id directly, so one of the two opening calls has to
        /// come before them.
        /// </summary>
        private Google.Apis.Tasks.v1.Data.TaskList    m_currentFolder;
        //The current task
        public Google.Apis.Tasks.v1.Data.Task m_currentTask;

        /// <summary>
        /// The service stays null until SetService is called, so no server method works before
        /// that. lastError is created here so every method can call SetError without a null check.
        /// </summary>
        public GMTask()
        {
            service = null;
            lastError = new GMError();
        }

        //Create and set the HTTP authorized service objects (needed for executing/retrieving Tasks).
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                // A null credential clears the service and still reports true. Server calls then
                // stop working until SetService is called again with a real credential.
                if (credentials == null)
                {
                    service = null;
                    return true;
                }
                // The credential is installed as the HTTP client initializer, so each request the
                // service sends is authorized with it, and AppName is sent as the application
                // name.
                service = new TasksService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName
                });
                if (service == null)
                {
                    return false;
                }
                return true;
            }
            catch (Google.GoogleApiException ex)
            {
                // Only a 404 becomes a false result. Every other API error propagates to the
                // caller.
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    return false;
                throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        //Get the list of folders in the current User.
        public IList<TaskList> GetFolderList()
        {
            // Starting from null means a 404 returns null, which callers can tell apart from a
            // list that is merely empty.
            IList<TaskList> ret = null;

            try
            {
                TasklistsResource.ListRequest tasklistRequest = service.Tasklists.List();
                TaskLists taskLists = tasklistRequest.Execute();
                // The first page's Items list becomes the result, and later pages are appended to
                // that same list in place.
                ret = taskLists.Items;
                if (taskLists.NextPageToken != null)
                {
                    // Keep paging task lists until we have them all.
                    while (taskLists.NextPageToken != null)
                    {
                        // The same request object is reused with the next page token, so each
                        // following Execute fetches the next page. For example, three pages take
                        // three Execute calls, and the loop ends when the server stops sending a
                        // token.
                        tasklistRequest.PageToken = taskLists.NextPageToken;
                        taskLists = tasklistRequest.Execute();
                        foreach (TaskList taskList in taskLists.Items)
                        {
                            ret.Add(taskList);
                        }
                    }
                }
            }
            catch (Google.GoogleApiException ex)
            {
                // A 404 gives null instead of a partial list, even if some pages were already
                // read.
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = null;
                else
                    throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //Execute a GetTask Action
        public IList<GTask> GetRecordList(TaskList group, string filter = "")
        {
            IList<GTask> ret = null;
            try
            {
                TasksResource.ListRequest tasksRequest = service.Tasks.List(group.Id);
                // The filter has the form kind|payload. With "lastmod|<timestamp>", UpdatedMin is
                // set so that only tasks changed since then come back. With
                // "filterstring|showCompleted=false\nmaxResults=50", ShowCompleted becomes false
                // and MaxResults becomes 50. An unknown kind or key is ignored without any error,
                // and the default empty filter lists the tasks without restriction.
                if (filter != "")
                {
                    string[] reqs = filter.Split('|');
                    if (reqs[0] == "lastmod")           //Update since filter
                    {
                        tasksRequest.UpdatedMin = reqs[1];
                    }
                    else if (reqs[0] == "filterstring") //Tasks filter string (with LF separated field=value pairs)
                    {
                        string[] flist = reqs[1].Split('\n');
                        string[] onefield;
                        foreach (string ff in flist)
                        {
                            // Each line is split on '=', and only the text between the first and
                            // second '=' is used as the value. Convert.ToBoolean accepts only
                            // "true" or "false" in any case, and text that does not parse throws a
                            // FormatException, which the outer catch rethrows to the caller.
                            onefield = ff.Split('=');
                            if (onefield[0] == "completedMax")
                                tasksRequest.CompletedMax = onefield[1];
                            else if (onefield[0] == "completedMin")
                                tasksRequest.CompletedMin = onefield[1];
                            else if (onefield[0] == "dueMax")
                                tasksRequest.DueMax = onefield[1];
                            else if (onefield[0] == "dueMin")
                                tasksRequest.DueMin = onefield[1];
                            else if (onefield[0] == "maxResults")
                                tasksRequest.MaxResults = Convert.ToInt32(onefield[1]);
                            else if (onefield[0] == "showCompleted")
                                tasksRequest.ShowCompleted = Convert.ToBoolean(onefield[1]);
                            else if (onefield[0] == "showDeleted")
                                tasksRequest.ShowDeleted = Convert.ToBoolean(onefield[1]);
                            else if (onefield[0] == "showHidden")
                                tasksRequest.ShowHidden = Convert.ToBoolean(onefield[1]);
                            else if (onefield[0] == "updatedMin")
                                tasksRequest.UpdatedMin = onefield[1];
                        }
                    }
                }

                // The request runs only after every filter setting is applied, so the same
                // settings are sent for each page fetched below.
                Google.Apis.Tasks.v1.Data.Tasks tasks = tasksRequest.Execute();
                ret = tasks.Items;
                if (tasks.NextPageToken != null)
                {
                    //Keep paging tasks until we have them all.
                    while (tasks.NextPageToken != null)
                    {
                        tasksRequest.PageToken = tasks.NextPageToken;
                        tasks = tasksRequest.Execute();
                        foreach (GTask t in tasks.Items)
                        {
                            ret.Add(t);
                        }
                    }
                }
            }
            catch (Google.GoogleApiException ex)
            {
                // A 404, for example for a list id the server does not know, gives null rather
                // than an empty list.
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = null;
                else
                    throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //Get a count of tasks in the given task list.
        public int GetCount(TaskList group)
        {
            // -1 is what a 404 leaves behind, which keeps it distinct from 0 for a list that
            // exists but has no tasks.
            int ret = -1;
            try
            {
                TasksResource.ListRequest tasksRequest = service.Tasks.List(group.Id);
                // The field mask asks only for task ids and the page token, so each page carries
                // little data while still allowing both counting and paging.
                tasksRequest.Fields = "items(id),nextPageToken";
                Google.Apis.Tasks.v1.Data.Tasks tasks = tasksRequest.Execute();
                // A list without tasks comes back with no Items at all.
                ret = tasks.Items == null ? 0 : tasks.Items.Count();
                if (tasks.NextPageToken != null)
                {
                    //Keep paging tasks until we have them all.
                    while (tasks.NextPageToken != null)
                    {
                        tasksRequest.PageToken = tasks.NextPageToken;
                        tasks = tasksRequest.Execute();
                        // Page sizes add up across the loop. For example, pages of 100, 100 and 37
                        // tasks give 237.
                        ret += tasks.Items.Count;
                    }
                }

            }
            catch (Google.GoogleApiException ex)
            {
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                        ret = -1;
                    else
                        throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //Get a property of the specified task list folder
        //Since some of the returned values can be null, we force all props to be returned as strings.
        //Any errors are captured and left in the lastError parameter
        public string GetFolderProperty(TaskList folder, string propName)
        {
            // Reads only from the TaskList object already in memory, so no server call is made
            // here.
            string ret = "";
            try
            {
                // Names match without regard to case, and "id" and "resourcename" both return the
                // list's Id.
                switch (propName.ToLower())
                {
                    case "etag":
                        ret = folder.ETag;
                        break;
                    case "id":
                    case "resourcename":
                        ret = folder.Id;
                        break;
                    case "kind":
                        ret = folder.Kind;
                        break;
                    case "selflink":
                        ret = folder.SelfLink;
                        break;
                    case "title":
                        ret = folder.Title;
                        break;
                    case "updated":
                        // ToString formats the date using the current culture, so the text depends
                        // on the machine's settings. A missing date gives "".
                        ret = folder.Updated == null ? "" : folder.Updated.ToString();
                        break;
                    case "updatedraw":
                        ret = folder.UpdatedRaw;
                        break;
                    default:
                        // An unknown name records ERR_FIELDNAMEUNKNOWN together with that name and
                        // returns the "!!ERROR!!" marker, the same marker that SaveRecord and
                        // GetFieldData use for failure.
                        lastError.SetError("Invalid folder property name specified", GMError.Fail.ERR_FIELDNAMEUNKNOWN, propName);
                        ret = "!!ERROR!!";
                        break;
                }
            }
            catch (Google.GoogleApiException ex)
            {
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = "";
                else
                    throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //open the specified task list folder
        public TaskList OpenFolder(string folderID)
        {
            TaskList ret = null;

            try
            {
                TasklistsResource.GetRequest request = service.Tasklists.Get(folderID);
                ret = request.Execute();
                // The current folder changes only if Execute succeeds. A 404 returns null and
                // leaves the previously opened folder current.
                m_currentFolder = ret;
            }
            catch (Google.GoogleApiException ex)
            {
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = null;
                else
                    throw ex;
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //Clearing deleted items is not needed for task lists; always reports success
        public bool ClearDeletedRecords()
        {
            bool ret = false;

            try
            {
                return true;
            }
            catch (Google.GoogleApiException ex)
            {
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    lastError.SetError("Could not locate the TRASH label for clearing.", GMError.Fail.ERR_RECORDNOTFOUND, "");
                }
                else
                    lastError.SetError("Unknown error from Google API:", GMError.Fail.NET_EWS_APPERROR, ex.Message);
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        //Create a new folder on the Google Tasks server, under the given folder. Returns TRUE on success
        public bool NewFolder(TaskList folder, string folderName)
        {
            bool ret = false;
            try
            {
                m_currentFolderParent = folder;
                // Create task list object
                TaskList newFolder = new TaskList();
                // Only the title is set before sending; the server fills in the Id and the other
                // properties.
                newFolder.Title = folderName;
                // Create the task list request.
                TasklistsResource.InsertRequest request = service.Tasklists.Insert(newFolder);
                // The list as returned by the server, with its new Id, becomes the current folder,
                // so SaveRecord calls that follow insert tasks into it.
                m_currentFolder = request.Execute();
                ret = true;
            }
            catch (System.Exception ex)
            {
                // Unlike OpenFolder, every failure here, including API errors, is recorded in
                // lastError and gives false instead of being thrown.
                lastError.SetError("Exception creating a new folder", GMError.Fail.NET_EWS_APPERROR, ex.Message);
            }
            return ret;
        }

        //Return the Current Folder, if defined
        public TaskList GetCurrentFolder()
        {
            // A null result comes with an error recorded in lastError, so callers can report why
            // no folder is available.
            if (m_currentFolder == null)
            {
                lastError.SetError("No current task list folder in memory.", GMError.Fail.NET_EWS_APPERROR, "");
                return null;
            }
            return m_currentFolder;
        }

        //Open the specified task from the current task list folder
        public GTask OpenRecord(string taskID)
        {
            GTask ret = null;
            try
            {
                // Without a current folder the method returns null at once, makes no server call
                // and records an error.
                if (m_currentFolder == null)
                {
                    lastError.SetError("No current contact group opened", GMError.Fail.NET_EWS_APPERROR, "");
                    return null;
                }

                // The task is looked up in the current list only. A task that belongs to a
                // different list is not found here.
                TasksResource.GetRequest request = service.Tasks.Get(m_currentFolder.Id, taskID);
                ret = request.Execute();
                if (ret == null)
                {
                    lastError.SetError("No event found with that record ID", GMError.Fail.NET_EWS_APPERROR, "");
                }
                else
                    m_currentTask = ret;
            }
            catch (Google.GoogleApiException ex)
            {
                // A 404 returns null without touching lastError, whereas any other non-API
                // exception below is recorded there.
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = null;
                else
                    throw ex;
            }
            catch (System.Exception ex)
            {
                lastError.SetError("Exception opening the record", GMError.Fail.NET_EWS_APPERROR, ex.Message);
            }
            return ret;
        }

        //Create a new task - don't do anything with it until SaveRecord is called
        public GTask NewRecord()
        {
            GTask ret = null;
            try
            {
                // The new task has no Id and exists only in memory. Passing it to SaveRecord with
                // newRecord set to true inserts it into the current folder.
                ret = new GTask();
            }
            catch (Google.GoogleApiException ex)
            {
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = null;
                else
                    throw ex;
            }
            catch (System.Exception ex)
            {
                lastError.SetError("Exception creating a new record", GMError.Fail.NET_EWS_APPERROR, ex.Message);
                return null;
            }
            return ret;
        }

        //Test for the existence of a given task ID
        public bool RecordExists(string recordID)
        {
            bool ret = false;
            try
            {
                //To avoid a 404 if the specified task ID does not exist, we first get the task lists and for each list
                //we do a GET for the task. The 404 exceptions will be called for each bad attempt, but quietly ignored.
                TasklistsResource.ListRequest folderRequest = service.Tasklists.List();
                // The field mask limits the list response to the lists' ids, which is all the
                // probing below needs.
                folderRequest.Fields = "items(id)";
                TaskLists taskLists = folderRequest.Execute();

                // Lists are probed in the order the server returns them, and a match stops the
                // search. For example, if the task is in the second of three lists, the first
                // probe gets a 404 that is skipped, the second finds the task, and the third list
                // is never asked.
                foreach (TaskList taskList in taskLists.Items)
                {
                    TasksResource.GetRequest request = service.Tasks.Get(taskList.Id, recordID);
                    request.Fields = "id";
                    GTask task = null;
                    // A 404 is expected for each list that lacks the task, so that probe is
                    // ignored; any other failure is recorded. Either way the search moves on to
                    // the next list.
                    try
                    {
                        task = request.Execute();
                        // The returned id is compared with the requested one as well, so a null or
                        // different task does not count as a match.
                        if (task != null && task.Id == recordID)
                        {
                            ret = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is Google.GoogleApiException gex && gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound))
                            lastError.SetError("Exception while testing for record existence", GMError.Fail.NET_EWS_APPERROR, ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure while listing the task lists returns false and records the error, so
                // false can mean either that the task was not found or that the check failed.
                lastError.SetError("Exception while testing for record existence", GMError.Fail.NET_EWS_APPERROR, ex.Message);
                return false;
            }
            return ret;
        }

        //Delete the specified record from the current task list folder
        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            bool ret = false;
            try
            {
                // The task is deleted from the current folder, so recordID has to belong to that
                // list.
                TasksResource.DeleteRequest request = service.Tasks.Delete(m_currentFolder.Id, recordID);
                request.Execute();
                ret = true;
            }
            //It is acceptable if the record does not exist
            catch (Google.GoogleApiException ex)
            {
                // Deleting the same id twice returns true both times, because the second call's
                // 404 is treated as success.
                if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                    ret = true;
                else
                    throw ex;
            }
            catch (System.Exception ex)
            {
                lastError.SetError("Exception deleting a record", GMError.Fail.NET_EWS_APPERROR, ex.Message);
            }
            return ret;
        }

        //Save the given task to the current task list folder
        //Func returns the TaskID if it was successful, or !!ERROR!! if not.
        public string SaveRecord(GTask task, string optParams, bool newRecord)
        {
            string ret = "!!ERROR!!";

            try
            {
                GTask newTask = null;
                // newRecord chooses between Insert, where the server assigns the Id, and Update,
                // which needs task.Id to be set already, for example on a task from OpenRecord.
                if (newRecord)
                {
                    TasksResource.InsertRequest request = service.Tasks.Insert(task, m_currentFolder.Id);
                    newTask = request.Execute();
                }
                else
                {
                    TasksResource.UpdateRequest request = service.Tasks.Update(task, m_currentFolder.Id, task.Id);
                    newTask = request.Execute();
                }
                if (newTask != null)
                {
                    // For an insert, the returned Id is the server's new one. The returned task
                    // also replaces m_currentTask.
                    ret = newTask.Id;
                    m_currentTask = newTask;
                }
                else
                {
                    lastError.SetError("Failed to create or update task", GMError.Fail.ERR_RECORDNOTFOUND, "");
                    ret = "!!ERROR!!";
                }
            }
            catch (System.Exception ex)
            {
                // Every exception is recorded in lastError, and ret keeps its "!!ERROR!!" value.
                lastError.SetError("Exception saving the record", GMError.Fail.NET_EWS_APPERROR, ex.Message);
            }
            return ret;
        }

        // go through the list of possible input fields and 
        // make sure we are moving the data correctly into the
        // field. Also enforce read-only or move-only 
        public bool SetFieldData(GTask task, string field, string value)
        {
            bool ret = true;

            try
            {
                // Read-only fields record ERR_FIELDREADERROR but still return true. Only an
                // unknown name or a failed conversion returns false.
                switch (field.ToLower())
                {
                    case "etag":
                        task.ETag = value;
                        break;

                    case "id":
                    case "resourcename":
                        lastError.SetError("This field is read-only.", GMError.Fail.ERR_FIELDREADERROR, field);
                        break;

                    case "completed":
                    case "datecompleted":
                        // For most fields an empty value leaves the property unchanged, so those
                        // fields cannot be cleared through this method. Notes and title, on the
                        // other hand, do take "".
                        if (value == "")
                            break;
                        task.Completed = Convert.ToDateTime(value);
                        break;

                    case "completedraw":
                        if (value == "")
                            break;
                        task.CompletedRaw = value;
                        break;

                    case "deleted":
                        if (value == "")
                            break;
                        task.Deleted = Convert.ToBoolean(value);
                        break;

                    case "due":
                    case "datedue":
                        if (value == "")
                            break;
                        // Only Due is converted to UTC after parsing; Completed and Updated are
                        // stored as parsed. Convert.ToDateTime uses the current culture, and text
                        // it cannot parse throws, which the catch below turns into false.
                        task.Due = Convert.ToDateTime(value).ToUniversalTime();
                        break;
                    case "dueraw":
                        if (value == "")
                            break;
                        task.DueRaw = value;
                        break;
                    case "hidden":
                        if (value == "")
                            break;
                        task.Hidden = Convert.ToBoolean(value);
                        break;
                    case "kind":
                        lastError.SetError("This field is read-only.", GMError.Fail.ERR_FIELDREADERROR, field);
                        break;
                    case "links":
                        lastError.SetError("This field is read-only.", GMError.Fail.ERR_FIELDREADERROR, field);
                        break;
                    case "notes":
                    case "body":
                        task.Notes = value;
                        break;
                    case "position":
                        lastError.SetError("This field is read-only.", GMError.Fail.ERR_FIELDREADERROR, field);
                        break;
                    case "selflink":
                        if (value == "")
                            break;
                        task.SelfLink = value;
                        break;
                    case "status":
                        // Any value other than "completed", in any case and including "", sets the
                        // status to needsAction.
                        if (value.ToLower() == "completed")
                            task.Status = "completed";
                        else
                            task.Status = "needsAction";
                        break;
                    case "title":
                        task.Title = value;
                        break;
                    case "updated":
                        if (value == "")
                            break;
                        task.Updated = Convert.ToDateTime(value);
                        break;
                    case "updatedraw":
                        if (value == "")
                            break;
                        task.UpdatedRaw = value;
                        break;
                    default:
                        lastError.SetError("Invalid field name specified.", GMError.Fail.ERR_FIELDNAMEUNKNOWN, field);
                        ret = false;
                        break;
                }
            }
            catch (System.Exception ex)
            {
                lastError.SetError("Exception setting field data", GMError.Fail.NET_EWS_APPERROR, ex.Message);
                ret = false;
            }
            return ret;
        }
        // read the fields in the task, and DateTimes and 
        // get the values. The values should be formatted correctly b/c only
        // SetFieldData can set them and SetFieldData enforces formatted data.
        public string GetFieldData(GTask task, string field)
        {
            // Returns "" for an empty property as well as for an unknown name, so only lastError
            // tells the two apart.
            string ret = "";
            try
            {
                switch (field.ToLower())
                {
                    case "etag":
                        ret = task.ETag;
                        break;
                    case "id":
                    case "resourcename":
                        ret = task.Id;
                        break;
                    case "completed":
                    case "datecompleted":
                        if (task.Completed == null)
                            break;
                        // Dates are converted to UTC and then formatted with Convert.ToString
                        // using the current culture. A missing date gives "".
                        DateTime when = task.Completed.Value.ToUniversalTime();
                        ret = Convert.ToString(when);
                        break;
                    case "completedraw":
                        ret = task.CompletedRaw;
                        break;
                    case "deleted":
                        // A null flag reads as "false", so a missing value and an explicit false
                        // look the same.
                        ret = task.Deleted == true ? "true" : "false";
                        break;
                    case "due":
                    case "datedue":
                        if (task.Due == null)
                            break;
                         // The variable declared in the completed case is reused here, because all
                         // sections of a C# switch share one scope.
                         when = task.Due.Value.ToUniversalTime();
                        ret = Convert.ToString(when);
                        break;
                    case "dueraw":
                        ret = task.DueRaw;
                        break;
                    case "hidden":
                        ret = task.Hidden == true ? "true" : "false" ;
                        break;
                    case "kind":
                        ret = task.Kind;
                        break;
                    case "links":
                        // Links are joined with line feeds. For example, two links give
                        // "first\nsecond", and no links give "".
                        if ((task.Links == null) || (task.Links.Count == 0))
                            break;
                        ret = task.Links[0].Link;
                        for (int ctr = 1; ctr < task.Links.Count; ctr++)
                        {
                            ret += "\n";
                            ret += task.Links[ctr].Link;
                        }
                        break;
                    case "notes":
                    case "body":
                        ret = task.Notes;
                        break;
                    // The parent can be read here, but SetFieldData has no case for it and reports
                    // it as an unknown field.
                    case "parent":
                        ret = task.Parent;
                        break;
                    case "position":
                        ret = task.Position;
                        break;
                    case "selflink":
                        ret = task.SelfLink;
                        break;
                    case "status":
                        ret = task.Status;
                        break;
                    case "title":
                        ret = task.Title;
                        break;
                    // The aliases "dateupdated" and "modified" work only when reading;
                    // SetFieldData accepts only "updated".
                    case "updated":
                    case "dateupdated":
                    case "modified":
                        if (task.Updated == null)
                            break;
                        DateTime lastmod = task.Updated.Value.ToUniversalTime();
                        ret = Convert.ToString(lastmod);
                        break;
                    case "updatedraw":
                        ret = task.UpdatedRaw;
                        break;
                    default:
                        // An unknown name gives "", while an exception gives "!!ERROR!!", so the
                        // two failures return different values.
                        lastError.SetError("Invalid field name specified.", GMError.Fail.ERR_FIELDNAMEUNKNOWN,
                            field);
                        ret = "";
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception thrown while reading, for example when task is null, is recorded
                // here, and the method returns the error marker instead of throwing.
                lastError.SetError("Exception setting field data", GMError.Fail.NET_EWS_APPERROR, ex.Message);
                ret = "!!ERROR!!";
            }
            return ret;
        }
    }
}
