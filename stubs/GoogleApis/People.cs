// Stand-in for the People v1 client library (Google.Apis.PeopleService.v1), which NuGet does not
// serve here, and for the contacts service behind it: one account held in memory and shared by
// every PeopleServiceService of the process. Only the members that DaldaLio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService
    {
        public static class Scope
        {
            public const string Contacts = "https://www.googleapis.com/auth/contacts";
        }

        /// <summary>
        /// The initializer is ignored here, unlike the client library, which takes its credentials
        /// and application name from it for every request; here each instance reads and writes the
        /// one in-memory account in PeopleStore.
        /// </summary>
        public PeopleServiceService(BaseClientService.Initializer initializer)
        {
        }

        public PeopleResource People { get; } = new PeopleResource();
        public ContactGroupsResource ContactGroups { get; } = new ContactGroupsResource();
    }

    /// <summary>The account's contacts, and its groups with their members.</summary>
    internal static class PeopleStore
    {
        public static readonly object Lock = new object();
        public static readonly Dictionary<string, Person> People = new Dictionary<string, Person>();
        public static readonly List<ContactGroup> Groups = new List<ContactGroup>();
        public static readonly Dictionary<string, List<string>> Members = new Dictionary<string, List<string>>();
        public const string MyContacts = "contactGroups/myContacts";
        static readonly JsonSerializerOptions emptyAsAbsent = new JsonSerializerOptions() { Converters = { new EmptyAsAbsent() } };
        static int next = 0;

        static PeopleStore()
        {
            AddGroup("myContacts", "My Contacts", "SYSTEM_CONTACT_GROUP");
            AddGroup("starred", "Starred", "SYSTEM_CONTACT_GROUP");
        }

        public static ContactGroup AddGroup(string id, string name, string type)
        {
            if (Groups.Any(g => g.Name == name))
                throw Server.Error(HttpStatusCode.Conflict, "Contact group name already exists.");
            ContactGroup group = new ContactGroup() { ResourceName = "contactGroups/" + id, Name = name, FormattedName = name, GroupType = type };
            group.Metadata = new ContactGroupMetadata() { Deleted = false };
            Groups.Add(group);
            Members[group.ResourceName] = new List<string>();
            Touch(group);
            return group;
        }

        public static void Touch(ContactGroup group)
        {
            group.ETag = Server.ETag();
            group.Metadata.UpdateTime = Server.Rfc3339(DateTime.UtcNow);
        }

        public static ContactGroup Group(string resourceName, int maxMembers)
        {
            ContactGroup group = Groups.FirstOrDefault(g => g.ResourceName == resourceName);
            if (group == null)
                throw Server.NotFound("contact group " + resourceName);
            ContactGroup copy = Server.Copy(group);
            List<string> members = Members[resourceName];
            copy.MemberCount = members.Count;
            copy.MemberResourceNames = maxMembers > 0 ? members.Take(maxMembers).ToList() : null;
            return copy;
        }

        public static Person Find(string resourceName)
        {
            Person person;
            if (resourceName == null || !People.TryGetValue(resourceName, out person))
                throw Server.NotFound("person " + resourceName);
            return person;
        }

        /// <summary>A copy that shows the groups the person is in, as the server reports them.</summary>
        public static Person Read(string resourceName)
        {
            Person person = Server.Copy(Find(resourceName));
            person.Memberships = Members.Where(m => m.Value.Contains(resourceName)).Select(m => new Membership()
            {
                ContactGroupMembership = new ContactGroupMembership()
                {
                    ContactGroupId = m.Key.Replace("contactGroups/", ""),
                    ContactGroupResourceName = m.Key
                }
            }).ToList();
            return person;
        }

        /// <summary>
        /// Stores the person and fills the update time and display names that the server derives.
        /// An empty text is stored as absent, as the service leaves out fields at their default.
        /// </summary>
        public static void Store(string resourceName, Person sent)
        {
            Person person = JsonSerializer.Deserialize<Person>(JsonSerializer.Serialize(sent), emptyAsAbsent);
            person.ResourceName = resourceName;
            person.ETag = "%" + Server.NewId(20);
            person.Memberships = null;
            person.Metadata = new PersonMetadata() { Sources = new List<Source>() { new Source() { UpdateTime = Server.Rfc3339(DateTime.UtcNow) } } };
            foreach (Name name in person.Names ?? new List<Name>())
            {
                name.DisplayName = string.Join(" ", new[] { name.GivenName, name.FamilyName }.Where(n => !string.IsNullOrEmpty(n)));
                name.DisplayNameLastFirst = string.Join(", ", new[] { name.FamilyName, name.GivenName }.Where(n => !string.IsNullOrEmpty(n)));
            }
            People[resourceName] = person;
        }

        public static List<string> Modify(string group, IList<string> add, IList<string> remove)
        {
            Group(group, 0);
            List<string> notFound = new List<string>();
            foreach (string name in add ?? new List<string>())
            {
                if (!People.ContainsKey(name))
                    notFound.Add(name);
                else if (!Members[group].Contains(name))
                    Members[group].Add(name);
            }
            foreach (string name in remove ?? new List<string>())
            {
                if (!Members[group].Remove(name))
                    notFound.Add(name);
            }
            Touch(Groups.First(g => g.ResourceName == group));
            return notFound.Count == 0 ? null : notFound;
        }

        public static string NewName()
        {
            return "people/c" + (++next).ToString("D10");
        }

        /// <summary>Reads an empty string as null.</summary>
        class EmptyAsAbsent : JsonConverter<string>
        {
            public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                string text = reader.GetString();
                return text == "" ? null : text;
            }

            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value);
            }
        }
    }

    public class PeopleResource
    {
        public GetRequest Get(string resourceName)
        {
            return new GetRequest() { ResourceName = resourceName };
        }

        public GetBatchGetRequest GetBatchGet()
        {
            return new GetBatchGetRequest();
        }

        public CreateContactRequest CreateContact(Person body)
        {
            return new CreateContactRequest() { Body = body };
        }

        public UpdateContactRequest UpdateContact(Person body, string resourceName)
        {
            return new UpdateContactRequest() { Body = body, ResourceName = resourceName };
        }

        public DeleteContactRequest DeleteContact(string resourceName)
        {
            return new DeleteContactRequest() { ResourceName = resourceName };
        }

        public class GetRequest
        {
            internal string ResourceName;
            /// <summary>
            /// PersonFields is never read in this stub, so every stored field comes back. In the
            /// People API it is required, and only the fields it lists are returned.
            /// </summary>
            public string PersonFields { get; set; }

            public Person Execute()
            {
                lock (PeopleStore.Lock)
                    return PeopleStore.Read(ResourceName);
            }
        }

        /// <summary>A name that is not found gives a response without a person.</summary>
        public class GetBatchGetRequest
        {
            public Repeatable<string> ResourceNames { get; set; }
            /// <summary>
            /// PersonFields is ignored here as well, although the People API requires it for a
            /// batch get. A resource name that is not stored gives a PersonResponse whose Person is
            /// null. The real service reports a status for such a name instead.
            /// </summary>
            public string PersonFields { get; set; }

            public GetPeopleResponse Execute()
            {
                lock (PeopleStore.Lock)
                {
                    return new GetPeopleResponse()
                    {
                        Responses = ResourceNames.Select(n => new PersonResponse() { Person = PeopleStore.People.ContainsKey(n) ? PeopleStore.Read(n) : null }).ToList()
                    };
                }
            }
        }

        /// <summary>A new contact joins My Contacts.</summary>
        public class CreateContactRequest
        {
            internal Person Body;

            public Person Execute()
            {
                lock (PeopleStore.Lock)
                {
                    string name = PeopleStore.NewName();
                    PeopleStore.Store(name, Body);
                    PeopleStore.Modify(PeopleStore.MyContacts, new List<string>() { name }, null);
                    return PeopleStore.Read(name);
                }
            }
        }

        /// <summary>Replaces the fields named in UpdatePersonFields and keeps the others.</summary>
        public class UpdateContactRequest
        {
            internal Person Body;
            internal string ResourceName;
            public string UpdatePersonFields { get; set; }

            /// <summary>
            /// There is no etag check here: the body's ETag is never compared with the stored one.
            /// The People API refuses an update whose person etag differs from the contact's
            /// current etag.
            /// </summary>
            public Person Execute()
            {
                lock (PeopleStore.Lock)
                {
                    if (string.IsNullOrEmpty(UpdatePersonFields))
                        throw Server.Error(HttpStatusCode.BadRequest, "updatePersonFields mask is required.");
                    Person person = Server.Copy(PeopleStore.Find(ResourceName));
                    foreach (string field in UpdatePersonFields.Split(','))
                    {
                        // Each mask path gets its first letter upper-cased and is looked up as a
                        // Person property, so "emailAddresses" selects EmailAddresses. The People
                        // API accepts only its own list of updatable fields.
                        var property = typeof(Person).GetProperty(char.ToUpper(field[0]) + field.Substring(1));
                        if (property == null)
                            throw Server.Error(HttpStatusCode.BadRequest, "Invalid updatePersonFields mask path: " + field);
                        property.SetValue(person, property.GetValue(Body));
                    }
                    PeopleStore.Store(ResourceName, person);
                    return PeopleStore.Read(ResourceName);
                }
            }
        }

        /// <summary>The contact is removed, and leaves every group.</summary>
        public class DeleteContactRequest
        {
            internal string ResourceName;

            /// <summary>
            /// Returns an empty string, where the client library's delete request returns an Empty
            /// data object.
            /// </summary>
            public string Execute()
            {
                lock (PeopleStore.Lock)
                {
                    PeopleStore.Find(ResourceName);
                    PeopleStore.People.Remove(ResourceName);
                    foreach (List<string> members in PeopleStore.Members.Values)
                        members.Remove(ResourceName);
                    return "";
                }
            }
        }
    }

    public class ContactGroupsResource
    {
        public MembersResource Members { get; } = new MembersResource();

        public ListRequest List()
        {
            return new ListRequest();
        }

        public GetRequest Get(string resourceName)
        {
            return new GetRequest() { ResourceName = resourceName };
        }

        public CreateRequest Create(CreateContactGroupRequest body)
        {
            return new CreateRequest() { Body = body };
        }

        public class ListRequest
        {
            public string PageToken { get; set; }

            public ListContactGroupsResponse Execute()
            {
                lock (PeopleStore.Lock)
                {
                    string next;
                    List<ContactGroup> groups = Server.Page(PeopleStore.Groups, PageToken, null, out next);
                    return new ListContactGroupsResponse() { ContactGroups = groups.Select(g => PeopleStore.Group(g.ResourceName, 0)).ToList(), NextPageToken = next };
                }
            }
        }

        /// <summary>MemberResourceNames holds at most MaxMembers names, none when it is not set.</summary>
        public class GetRequest
        {
            internal string ResourceName;
            /// <summary>
            /// Fields is never read in this stub. In the client library it selects a partial
            /// response.
            /// </summary>
            public string Fields { get; set; }
            public int? MaxMembers { get; set; }

            public ContactGroup Execute()
            {
                lock (PeopleStore.Lock)
                    return PeopleStore.Group(ResourceName, MaxMembers ?? 0);
            }
        }

        public class CreateRequest
        {
            internal CreateContactGroupRequest Body;

            public ContactGroup Execute()
            {
                lock (PeopleStore.Lock)
                {
                    ContactGroup group = PeopleStore.AddGroup(Server.NewId(12), Body.ContactGroup.Name, "USER_CONTACT_GROUP");
                    return PeopleStore.Group(group.ResourceName, 0);
                }
            }
        }

        public class MembersResource
        {
            public ModifyRequest Modify(ModifyContactGroupMembersRequest body, string resourceName)
            {
                return new ModifyRequest() { Body = body, ResourceName = resourceName };
            }

            public class ModifyRequest
            {
                internal ModifyContactGroupMembersRequest Body;
                internal string ResourceName;

                public ModifyContactGroupMembersResponse Execute()
                {
                    lock (PeopleStore.Lock)
                        return new ModifyContactGroupMembersResponse() { NotFoundResourceNames = PeopleStore.Modify(ResourceName, Body.ResourceNamesToAdd, Body.ResourceNamesToRemove) };
                }
            }
        }
    }
}

namespace Google.Apis.PeopleService.v1.Data
{
    public class ListContactGroupsResponse
    {
        public IList<ContactGroup> ContactGroups { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ContactGroup
    {
        public string ETag { get; set; }
        public string FormattedName { get; set; }
        public string GroupType { get; set; }
        public int? MemberCount { get; set; }
        public IList<string> MemberResourceNames { get; set; }
        public ContactGroupMetadata Metadata { get; set; }
        public string Name { get; set; }
        public string ResourceName { get; set; }
    }

    public class ContactGroupMetadata
    {
        public bool? Deleted { get; set; }
        public string UpdateTime { get; set; }
    }

    public class CreateContactGroupRequest
    {
        public ContactGroup ContactGroup { get; set; }
    }

    public class ModifyContactGroupMembersRequest
    {
        public IList<string> ResourceNamesToAdd { get; set; }
        public IList<string> ResourceNamesToRemove { get; set; }
    }

    public class ModifyContactGroupMembersResponse
    {
        public IList<string> NotFoundResourceNames { get; set; }
    }

    public class GetPeopleResponse
    {
        public IList<PersonResponse> Responses { get; set; }
    }

    public class PersonResponse
    {
        public Person Person { get; set; }
    }

    public class Person
    {
        public IList<Address> Addresses { get; set; }
        public IList<AgeRangeType> AgeRanges { get; set; }
        public IList<Biography> Biographies { get; set; }
        public IList<Birthday> Birthdays { get; set; }
        public IList<BraggingRights> BraggingRights { get; set; }
        public IList<EmailAddress> EmailAddresses { get; set; }
        public string ETag { get; set; }
        public IList<Event> Events { get; set; }
        public IList<Gender> Genders { get; set; }
        public IList<ImClient> ImClients { get; set; }
        public IList<Interest> Interests { get; set; }
        public IList<Locale> Locales { get; set; }
        public IList<Membership> Memberships { get; set; }
        public PersonMetadata Metadata { get; set; }
        public IList<Name> Names { get; set; }
        public IList<Nickname> Nicknames { get; set; }
        public IList<Occupation> Occupations { get; set; }
        public IList<Organization> Organizations { get; set; }
        public IList<PhoneNumber> PhoneNumbers { get; set; }
        public IList<Photo> Photos { get; set; }
        public IList<Relation> Relations { get; set; }
        public IList<RelationshipInterest> RelationshipInterests { get; set; }
        public IList<RelationshipStatus> RelationshipStatuses { get; set; }
        public IList<Residence> Residences { get; set; }
        public string ResourceName { get; set; }
        public IList<Skill> Skills { get; set; }
        public IList<Tagline> Taglines { get; set; }
        public IList<Url> Urls { get; set; }
        public IList<UserDefined> UserDefined { get; set; }
    }

    public class Address
    {
        public string City { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string ExtendedAddress { get; set; }
        public string FormattedValue { get; set; }
        public string PoBox { get; set; }
        public string PostalCode { get; set; }
        public string Region { get; set; }
        public string StreetAddress { get; set; }
        public string Type { get; set; }
    }

    public class AgeRangeType
    {
        public string AgeRange { get; set; }
    }

    public class Biography
    {
        public string ContentType { get; set; }
        public string Value { get; set; }
    }

    public class Birthday
    {
        public Date Date { get; set; }
        public string Text { get; set; }
    }

    public class Date
    {
        public int? Day { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
    }

    public class BraggingRights
    {
        public string Value { get; set; }
    }

    public class EmailAddress
    {
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class Event
    {
        public Date Date { get; set; }
        public string Type { get; set; }
    }

    public class Gender
    {
        public string Value { get; set; }
    }

    public class PersonMetadata
    {
        public IList<Source> Sources { get; set; }
    }

    public class Source
    {
        public string UpdateTime { get; set; }
    }

    public class FieldMetadata
    {
        public bool? Primary { get; set; }
    }

    public class ImClient
    {
        public string FormattedProtocol { get; set; }
        public FieldMetadata Metadata { get; set; }
        public string Protocol { get; set; }
        public string Type { get; set; }
        public string Username { get; set; }
    }

    public class Interest
    {
        public string Value { get; set; }
    }

    public class Locale
    {
        public string Value { get; set; }
    }

    public class Membership
    {
        public ContactGroupMembership ContactGroupMembership { get; set; }
        public DomainMembership DomainMembership { get; set; }
    }

    public class ContactGroupMembership
    {
        public string ContactGroupId { get; set; }
        public string ContactGroupResourceName { get; set; }
    }

    public class DomainMembership
    {
        public bool? InViewerDomain { get; set; }
    }

    public class Name
    {
        public string DisplayName { get; set; }
        public string DisplayNameLastFirst { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string HonorificPrefix { get; set; }
        public string HonorificSuffix { get; set; }
        public string MiddleName { get; set; }
    }

    public class Nickname
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class Occupation
    {
        public string Value { get; set; }
    }

    public class Organization
    {
        public bool? Current { get; set; }
        public string Department { get; set; }
        public string Domain { get; set; }
        public Date EndDate { get; set; }
        public string JobDescription { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public Date StartDate { get; set; }
        public string Symbol { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
    }

    public class PhoneNumber
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class Photo
    {
        public string Url { get; set; }
    }

    public class Relation
    {
        public string Person { get; set; }
        public string Type { get; set; }
    }

    public class RelationshipInterest
    {
        public string Value { get; set; }
    }

    public class RelationshipStatus
    {
        public string Value { get; set; }
    }

    public class Residence
    {
        public bool? Current { get; set; }
        public string Value { get; set; }
    }

    public class Skill
    {
        public string Value { get; set; }
    }

    public class Tagline
    {
        public string Value { get; set; }
    }

    public class Url
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class UserDefined
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
