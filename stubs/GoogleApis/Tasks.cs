// Stand-in for the Google Tasks v1 client library (Google.Apis.Tasks.v1), which NuGet does not
// serve here, and for the Tasks service behind it: one account held in memory and shared by every
// TasksService of the process. Only the members that DaldaLio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Tasks.v1.Data;

namespace Google.Apis.Tasks.v1
{
    public class TasksService
    {
        public static class Scope
        {
            public const string Tasks = "https://www.googleapis.com/auth/tasks";
        }

        /// <summary>
        /// The initializer, with its credentials and application name, is ignored in this stub, and
        /// no request goes over the network or is authorized. Every TasksService of the process
        /// reads and writes the same in-memory TaskStore. Google's library instead sends authorized
        /// HTTP calls to the service.
        /// </summary>
        public TasksService(BaseClientService.Initializer initializer)
        {
        }

        public TasklistsResource Tasklists { get; } = new TasklistsResource();
        public TasksResource Tasks { get; } = new TasksResource();
    }

    /// <summary>The account's task lists, the first of them the default one, and their tasks.</summary>
    internal static class TaskStore
    {
        public static readonly object Lock = new object();
        public static readonly List<TaskList> Lists = new List<TaskList>();
        public static readonly Dictionary<string, List<Data.Task>> Tasks = new Dictionary<string, List<Data.Task>>();
        static int position = 0;

        static TaskStore()
        {
            Add("My Tasks");
        }

        public static TaskList Add(string title)
        {
            TaskList list = new TaskList() { Id = Server.NewId(22), Title = title, Kind = "tasks#taskList", ETag = Server.ETag() };
            list.SelfLink = "https://www.googleapis.com/tasks/v1/users/@me/lists/" + list.Id;
            list.Updated = DateTime.UtcNow;
            list.UpdatedRaw = Server.Rfc3339(list.Updated);
            Lists.Add(list);
            Tasks[list.Id] = new List<Data.Task>();
            return list;
        }

        public static string Resolve(string listId)
        {
            string id = listId == "@default" ? Lists[0].Id : listId;
            if (id == null || !Tasks.ContainsKey(id))
                throw Server.NotFound("task list " + listId);
            return id;
        }

        public static Data.Task Find(string listId, string taskId)
        {
            Data.Task task = Tasks[Resolve(listId)].FirstOrDefault(t => t.Id == taskId);
            if (task == null)
                throw Server.NotFound("task " + taskId);
            return task;
        }

        /// <summary>Fills what the server owns; a completed task gets its completion time.</summary>
        public static Data.Task Stamp(Data.Task sent, Data.Task stored, string listId)
        {
            Data.Task saved = Server.Copy(sent);
            saved.Id = stored == null ? Server.NewId(22) : stored.Id;
            saved.Kind = "tasks#task";
            saved.ETag = Server.ETag();
            saved.SelfLink = "https://www.googleapis.com/tasks/v1/lists/" + listId + "/tasks/" + saved.Id;
            saved.Position = stored == null ? (++position).ToString("D20") : stored.Position;
            saved.Status = saved.Status ?? "needsAction";
            if (saved.Status == "completed")
                saved.Completed = saved.Completed ?? DateTime.UtcNow;
            else
                saved.Completed = null;
            saved.Updated = DateTime.UtcNow;
            saved.UpdatedRaw = Server.Rfc3339(saved.Updated);
            saved.DueRaw = Server.Rfc3339(saved.Due);
            saved.CompletedRaw = Server.Rfc3339(saved.Completed);
            return saved;
        }
    }

    public class TasklistsResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        public GetRequest Get(string tasklist)
        {
            return new GetRequest() { TaskListId = tasklist };
        }

        public InsertRequest Insert(TaskList body)
        {
            return new InsertRequest() { Body = body };
        }

        public class ListRequest
        {
            /// <summary>
            /// Fields is accepted but never read, here and on the task requests, so every property
            /// comes back filled. The library's request asks the server for only the named fields.
            /// </summary>
            public string Fields { get; set; }
            public string PageToken { get; set; }

            public TaskLists Execute()
            {
                lock (TaskStore.Lock)
                {
                    string next;
                    // No page size is passed here, and the request has no MaxResults property as
                    // the library's does, so one page holds every list and no next page token is
                    // ever given.
                    List<TaskList> items = Server.Page(TaskStore.Lists, PageToken, null, out next);
                    return new TaskLists() { Items = items, NextPageToken = next };
                }
            }
        }

        public class GetRequest
        {
            internal string TaskListId;

            public TaskList Execute()
            {
                lock (TaskStore.Lock)
                {
                    string id = TaskStore.Resolve(TaskListId);
                    return Server.Copy(TaskStore.Lists.First(l => l.Id == id));
                }
            }
        }

        public class InsertRequest
        {
            internal TaskList Body;

            public TaskList Execute()
            {
                lock (TaskStore.Lock)
                    return Server.Copy(TaskStore.Add(Body.Title));
            }
        }
    }

    public class TasksResource
    {
        public ListRequest List(string tasklist)
        {
            return new ListRequest() { TaskListId = tasklist };
        }

        public GetRequest Get(string tasklist, string task)
        {
            return new GetRequest() { TaskListId = tasklist, TaskId = task };
        }

        public InsertRequest Insert(Data.Task body, string tasklist)
        {
            return new InsertRequest() { Body = body, TaskListId = tasklist };
        }

        public UpdateRequest Update(Data.Task body, string tasklist, string task)
        {
            return new UpdateRequest() { Body = body, TaskListId = tasklist, TaskId = task };
        }

        public DeleteRequest Delete(string tasklist, string task)
        {
            return new DeleteRequest() { TaskListId = tasklist, TaskId = task };
        }

        /// <summary>The time bounds are RFC 3339 text.</summary>
        public class ListRequest
        {
            internal string TaskListId;
            public string CompletedMax { get; set; }
            public string CompletedMin { get; set; }
            public string DueMax { get; set; }
            public string DueMin { get; set; }
            public string UpdatedMin { get; set; }
            public int? MaxResults { get; set; }
            public bool? ShowCompleted { get; set; }
            public bool? ShowDeleted { get; set; }
            public bool? ShowHidden { get; set; }
            public string Fields { get; set; }
            public string PageToken { get; set; }

            public Data.Tasks Execute()
            {
                lock (TaskStore.Lock)
                {
                    List<Data.Task> matches = TaskStore.Tasks[TaskStore.Resolve(TaskListId)].Where(t =>
                        (ShowCompleted != false || t.Status != "completed") &&
                        (ShowDeleted == true || t.Deleted != true) &&
                        (ShowHidden == true || t.Hidden != true) &&
                        Within(t.Completed, CompletedMin, CompletedMax) &&
                        Within(t.Due, DueMin, DueMax) &&
                        Within(t.Updated, UpdatedMin, null)).ToList();
                    string next;
                    List<Data.Task> items = Server.Page(matches, PageToken, MaxResults, out next);
                    // As the service does, a page without tasks has no items.
                    return new Data.Tasks() { Items = items.Count == 0 ? null : items, NextPageToken = next };
                }
            }

            /// <summary>A bound that is set leaves out a task without that time.</summary>
            static bool Within(DateTime? time, string min, string max)
            {
                DateTime? from = Server.ParseTime(min), to = Server.ParseTime(max);
                if (from == null && to == null)
                    return true;
                if (time == null)
                    return false;
                DateTime t = time.Value.ToUniversalTime();
                return (from == null || t >= from) && (to == null || t <= to);
            }
        }

        public class GetRequest
        {
            internal string TaskListId;
            internal string TaskId;
            public string Fields { get; set; }

            public Data.Task Execute()
            {
                lock (TaskStore.Lock)
                    return Server.Copy(TaskStore.Find(TaskListId, TaskId));
            }
        }

        public class InsertRequest
        {
            internal Data.Task Body;
            internal string TaskListId;

            public Data.Task Execute()
            {
                lock (TaskStore.Lock)
                {
                    string id = TaskStore.Resolve(TaskListId);
                    Data.Task saved = TaskStore.Stamp(Body, null, id);
                    TaskStore.Tasks[id].Add(saved);
                    return Server.Copy(saved);
                }
            }
        }

        public class UpdateRequest
        {
            internal Data.Task Body;
            internal string TaskListId;
            internal string TaskId;

            public Data.Task Execute()
            {
                lock (TaskStore.Lock)
                {
                    string id = TaskStore.Resolve(TaskListId);
                    Data.Task stored = TaskStore.Find(id, TaskId);
                    Data.Task saved = TaskStore.Stamp(Body, stored, id);
                    List<Data.Task> tasks = TaskStore.Tasks[id];
                    tasks[tasks.IndexOf(stored)] = saved;
                    return Server.Copy(saved);
                }
            }
        }

        public class DeleteRequest
        {
            internal string TaskListId;
            internal string TaskId;

            /// <summary>The task stays, marked deleted, and is listed only with ShowDeleted.</summary>
            public string Execute()
            {
                lock (TaskStore.Lock)
                {
                    Data.Task stored = TaskStore.Find(TaskListId, TaskId);
                    stored.Deleted = true;
                    stored.Updated = DateTime.UtcNow;
                    stored.UpdatedRaw = Server.Rfc3339(stored.Updated);
                    return "";
                }
            }
        }
    }
}

namespace Google.Apis.Tasks.v1.Data
{
    public class TaskLists
    {
        public IList<TaskList> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class TaskList
    {
        public string ETag { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string SelfLink { get; set; }
        public string Title { get; set; }
        public DateTime? Updated { get; set; }
        public string UpdatedRaw { get; set; }
    }

    public class Tasks
    {
        public IList<Task> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Task
    {
        public DateTime? Completed { get; set; }
        public string CompletedRaw { get; set; }
        public bool? Deleted { get; set; }
        public DateTime? Due { get; set; }
        public string DueRaw { get; set; }
        public string ETag { get; set; }
        public bool? Hidden { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public IList<LinksData> Links { get; set; }
        public string Notes { get; set; }
        public string Parent { get; set; }
        public string Position { get; set; }
        public string SelfLink { get; set; }
        public string Status { get; set; }
        public string Title { get; set; }
        public DateTime? Updated { get; set; }
        public string UpdatedRaw { get; set; }

        public class LinksData
        {
            public string Link { get; set; }
        }
    }
}
