// Stand-in for the Admin Directory v1 client library (Google.Apis.Admin.Directory.directory_v1),
// which NuGet does not serve here, and for the domain's directory behind it: the users are read
// from users.json, which ships beside this file; the first one is the signed-in account.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public DirectoryService(BaseClientService.Initializer initializer)
        {
        }

        public UsersResource Users { get; } = new UsersResource();
    }

    internal static class DirectoryStore
    {
        public static readonly List<User> Users;

        static DirectoryStore()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("users.json"))
                Users = JsonSerializer.Deserialize<List<User>>(stream, new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
        }

        public static string AccountEmail
        {
            get { return Users[0].PrimaryEmail; }
        }
    }

    public class UsersResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        /// <summary>userKey is the user's id or primary e-mail.</summary>
        public GetRequest Get(string userKey)
        {
            return new GetRequest() { UserKey = userKey };
        }

        public class ListRequest
        {
            public Data.Users Execute()
            {
                return new Data.Users() { UsersValue = DirectoryStore.Users.Select(Server.Copy).ToList() };
            }
        }

        public class GetRequest
        {
            internal string UserKey;

            public User Execute()
            {
                User user = DirectoryStore.Users.FirstOrDefault(u => u.Id == UserKey || u.PrimaryEmail == UserKey);
                if (user == null)
                    throw Server.NotFound("user " + UserKey);
                return Server.Copy(user);
            }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class Users
    {
        public IList<User> UsersValue { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
        public string PrimaryEmail { get; set; }
    }
}
