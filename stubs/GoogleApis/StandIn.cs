// Stand-in helpers shared by the stand-in Google client libraries of this folder: the errors,
// copies, ids and paging that Google's servers would give.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

namespace Google.Apis.StandIn
{
    internal static class Server
    {
        static readonly Random random = new Random();

        /// <summary>The served exception, with the status a server would answer.</summary>
        public static GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new GoogleApiException("StandIn", message) { HttpStatusCode = status };
        }

        public static GoogleApiException NotFound(string what)
        {
            return Error(HttpStatusCode.NotFound, "Not Found: " + what);
        }

        /// <summary>A deep copy, as a value sent over the wire would be.</summary>
        public static T Copy<T>(T value)
        {
            return value == null ? value : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }

        public static string NewId(int length = 16)
        {
            lock (random)
            {
                char[] id = new char[length];
                for (int i = 0; i < length; i++)
                    id[i] = "0123456789abcdefghijklmnopqrstuv"[random.Next(32)];
                return new string(id);
            }
        }

        public static string ETag()
        {
            return "\"" + NewId(12) + "\"";
        }

        public static string Rfc3339(DateTime? time)
        {
            return time == null ? null : time.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        public static DateTime? ParseTime(string text)
        {
            return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture).UtcDateTime;
        }

        /// <summary>
        /// One page of copies: pageToken is the index to start at, and a next token is given only
        /// when a page size is set and more items remain.
        /// </summary>
        public static List<T> Page<T>(IList<T> all, string pageToken, int? pageSize, out string nextPageToken)
        {
            int start = string.IsNullOrEmpty(pageToken) ? 0 : int.Parse(pageToken);
            int count = pageSize == null || pageSize <= 0 ? all.Count - start : Math.Min((int)pageSize, all.Count - start);
            List<T> page = new List<T>();
            for (int i = start; i < start + count; i++)
                page.Add(Copy(all[i]));
            nextPageToken = start + count < all.Count ? (start + count).ToString() : null;
            return page;
        }
    }
}
