using System;
using System.Collections.Generic;
using System.IO;
using DaldaLio;
using Xunit;

// One token folder and one in-memory account: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldaLio.Tests
{
    /// <summary>Handlers as the host program makes them, signed in through the sign-in stand-in.</summary>
    static class Session
    {
        /// <summary>Removes the stored token, so the next Authorize signs in anew: a token that
        /// another test, or an earlier run, revoked would stay in the store otherwise.</summary>
        public static void ForgetToken()
        {
            string tokens = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio", ".credentials");
            if (Directory.Exists(tokens))
                Directory.Delete(tokens, true);
        }

        public static DaldaLioHandler SignedIn()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            ForgetToken();
            Assert.True(handler.Authorize(), handler.GetLastError());
            return handler;
        }

        public static string Unique(string text)
        {
            return text + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Sends a mail and returns its id, found in SENT by its subject.</summary>
        public static string Send(DaldaLioHandler handler, string subject, string attachments = "")
        {
            Assert.True(handler.SendMail("bob@example.com;carol@example.com", "dave@example.com", "", subject, "Body of " + subject, attachments, ""), handler.GetLastError());
            Assert.True(handler.OpenFolder("SENT", "mail"));
            Assert.True(handler.FilterByField("subject", subject, false));
            return handler.GetFirstRecord();
        }

        /// <summary>The ids that GetFirstRecord and GetNextRecord go over.</summary>
        public static List<string> Records(DaldaLioHandler handler)
        {
            List<string> ids = new List<string>();
            for (string id = handler.GetFirstRecord(); id != "END"; id = handler.GetNextRecord())
            {
                Assert.NotEqual("!!ERROR!!", id);
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>Fills and saves a new record of the open folder, one field a pair of texts.</summary>
        public static string Save(DaldaLioHandler handler, string kind, params string[] fields)
        {
            Assert.True(handler.NewRecord(kind), handler.GetLastError());
            for (int i = 0; i < fields.Length; i += 2)
                Assert.True(handler.SetFieldValue(fields[i], fields[i + 1], "work"), handler.GetLastError());
            string id = handler.SaveRecord("");
            Assert.NotEqual("!!ERROR!!", id);
            return id;
        }
    }
}
