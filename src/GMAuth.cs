/*
 * Obtains, shares and revokes a Google OAuth user credential for the Gmail, Calendar, Contacts and
 * Tasks scopes, and keeps its token file under the local application-data folder. Authenticate and
 * LoadSession both copy an embedded client secret to auth.json, pass it to
 * GoogleWebAuthorizationBroker with a FileDataStore, and delete auth.json in a finally block.
 * SaveSession exports the token file that the store writes as a prefixed Base64 string, and
 * LoadSession writes such a string back before it authorizes. The credential, the scopes and the
 * save path are static, so every instance shares them, while each instance has its own lastError.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Google.Apis.Calendar.v3;
using Google.Apis.Drive.v3;
using Google.Apis.PeopleService.v1;
using Google.Apis.Gmail.v1;
using Google.Apis.Tasks.v1;

namespace DaldaLio
{
    class GMAuth
    {
        /// <summary>
        /// Static scope list shared by all instances; each constructor call overwrites it with the
        /// same four scopes.
        /// </summary>
        static string[] theScopes = null;
        static string credSavePath = null;

        public static string[] Scopes
        {
            get { return theScopes; }
            set { theScopes = value; }
        }

        public static string CredentialsSavePath
        {
            get { return credSavePath; }
            set { credSavePath = value; }
        }

        /// <summary>
        /// Reads the static credential, so it returns whatever the last successful Authenticate or
        /// LoadSession on any instance stored, or null after Disconnect.
        /// </summary>
        public UserCredential Credentials
        {
            get { return credential; }
        }

        /// <summary>
        /// Holds details of the most recent failure; success paths do not reset it, so check it
        /// only after a call returns false or "!!ERROR!!".
        /// </summary>
        public GMError lastError;

        public GMAuth()
        {
            lastError = new GMError();
            Scopes = new string[]
            {
                GmailService.Scope.MailGoogleCom,
                CalendarService.Scope.Calendar,
                PeopleServiceService.Scope.Contacts,
                TasksService.Scope.Tasks,
            };
        }

        /// <summary>
        /// Returns true only when the broker yields a credential within the wait window; on false,
        /// lastError explains why.
        /// </summary>
        public bool Authenticate()
        {
            bool returnValue = false;
            ExtractClientSecret();

            try
            {
                // Reads the file that ExtractClientSecret just wrote; CleanupSecret deletes it
                // again in the finally block.
                string secretPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio", "auth.json");

                using (var stream = new FileStream(secretPath, FileMode.Open, FileAccess.Read))
                {
                    // FileDataStore with fullPath true treats this path as a folder, despite the
                    // .json name, and writes the token file inside it.
                    string credPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    credPath = Path.Combine(credPath, "PCINC", "GMANIPULATOR", "DaldaLio", ".credentials", "quickstart.json");

                    UserCredential tmpCred = null;
                    bool threadDone = false;
                    bool cancelOrTimeout = false;
                    Exception failure = null;
                    DateTime timer = DateTime.Now;

                    // The broker runs on its own thread with a one-minute cancellation, and it
                    // reports through the captured locals (tmpCred, failure, cancelOrTimeout,
                    // threadDone).
                    Thread runThread = new Thread(() =>
                    {
                        using(var ts = new CancellationTokenSource())
                        {
                            ts.CancelAfter(TimeSpan.FromMinutes(1));
                            try
                            {
                                tmpCred = GoogleWebAuthorizationBroker.AuthorizeAsync(
                                   GoogleClientSecrets.Load(stream).Secrets,
                                   Scopes,
                                   "user",
                                   ts.Token,
                                   new FileDataStore(credPath, true)).Result;
                            }
                            catch(Exception e)
                            {
                                // A cancellation is reported as a timeout; any other failure keeps
                                // its own message.
                                cancelOrTimeout = true;
                                if (!(e.GetBaseException() is OperationCanceledException))
                                    failure = e.GetBaseException();
                            }
                            threadDone = true;
                        }                    
                    });

                    runThread.Name = "GManip_Auth";
                    runThread.Start();

                    // Waits until the worker sets threadDone or 65 seconds pass, which is five
                    // seconds past the token's cancel so the worker normally finishes first.
                    while(!threadDone)
                    {
                        if ((DateTime.Now - timer).TotalSeconds > 65)
                        {                        
                            break;
                        }
                    }

                    // Outcomes are checked in priority order: a credential, then a real failure,
                    // then a cancellation; the last branch covers a worker still running at 65
                    // seconds.
                    if(tmpCred != null)
                    {
                        returnValue = true;
                        credential = tmpCred;
                        CredentialsSavePath = credPath;
                    }
                    else if(failure != null)
                    {
                        lastError.SetError("Authentication Error", -16009, failure.Message);
                    }
                    else if(cancelOrTimeout)
                    {
                        lastError.SetError("Authentication Error", -16009, "Authorization attempt timed out. Please try authenticating again.");
                    }
                    else
                    {
                        lastError.SetError("Authentication Error", -16009, "Credentials failed to save. Try authenticating again.");
                    }
                }
            }
            finally
            {
                CleanupSecret();
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the token file as Base64 of "session_source=WIN&amp;" plus its JSON, for example
        /// "session_source=WIN&amp;{...}", or "!!ERROR!!" with lastError set when no saved token
        /// exists.
        /// </summary>
        public string SaveSession()
        {
            string returnString = "";

            string saveFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // FileDataStore names its entries as the stored type's full name, a dash and the key,
            // so "user" gives this file name.
            saveFilePath = Path.Combine(saveFilePath, "PCINC", "GMANIPULATOR", "DaldaLio", ".credentials", "quickstart.json",
                                        "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");

            if (!File.Exists(saveFilePath) && !Directory.Exists(saveFilePath))
            {
                lastError.SetError("System not authorized or credentials not properly saved.", -16001, "");
                return "!!ERROR!!";
            }

            string inputString = "session_source=WIN&" + File.ReadAllText(saveFilePath);

            byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
            returnString = Convert.ToBase64String(stringBytes);

            return returnString;
        }

        /// <summary>
        /// Accepts a SaveSession string or a MAC-prefixed token string, rewrites the local token
        /// file from it, then authorizes against that file so no browser sign-in is needed while
        /// the token is usable.
        /// </summary>
        public bool LoadSession(string encodedSession)
        {
            bool returnValue = false;

            byte[] encodedData = Convert.FromBase64String(encodedSession);
            byte[] data = null;

            string tmpString = System.Text.Encoding.UTF8.GetString(encodedData);

            // The prefix test ignores case, but Replace below only strips the exact uppercase
            // "session_source=WIN&".
            if(tmpString.StartsWith("session_source=WIN", StringComparison.CurrentCultureIgnoreCase))
            {
                tmpString = tmpString.Replace("session_source=WIN&", "");
                data = System.Text.Encoding.UTF8.GetBytes(tmpString);
            }
            else //session source is Mac, need to convert to the JSON that Win uses.
            {
                tmpString = tmpString.Replace("session_source=MAC&","");
                // Expects access_token first and refresh_token second:
                // "session_source=MAC&access_token=a%2Fb&refresh_token=r1" gives at "a/b" and rt
                // "r1"; a string with fewer than two parts throws.
                string[] components = tmpString.Split('&');
                DateTime dtNow = DateTime.Now;
                // Issued carries the local time with its offset and IssuedUtc carries the UTC
                // time, so the token counts as fresh from now with a 3600-second lifetime.
                string issueDate = dtNow.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
                string issueDateUtc = (dtNow.ToUniversalTime()).ToString("yyyy-MM-dd'T'HH:mm:ssZ");

                string at = components[0].Replace("access_token=", "");
                string rt = components[1].Replace("refresh_token=", "");
                
                at = System.Net.WebUtility.UrlDecode(at);
                rt = System.Net.WebUtility.UrlDecode(rt);

                string jsonString = string.Format("{{\"access_token\":\"{0}\",\"token_type\":\"Bearer\",\"expires_in\":\"3600\",\"refresh_token\":\"{1}\",\"Issued\":\"{2}\",\"IssuedUtc\":\"{3}\"}}",
                                                at, rt, issueDate, issueDateUtc);

                data = System.Text.Encoding.UTF8.GetBytes(jsonString);
            }

            string credPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            credPath = Path.Combine(credPath, "PCINC", "GMANIPULATOR", "DaldaLio", ".credentials", "quickstart.json");

            // Creates the folder FileDataStore would use, so the token file can be written before
            // the store is built.
            if (!Directory.Exists(credPath))
            {
                Directory.CreateDirectory(credPath);
            }

            string saveFile = Path.Combine(credPath, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
            // FileMode.Create truncates any earlier token, so the imported session replaces the
            // current one.
            FileStream saveStream = File.Open(saveFile, FileMode.Create);

            saveStream.Write(data, 0, data.Length);
            saveStream.Flush();
            saveStream.Dispose();

            ExtractClientSecret();

            try
            {
                string secretPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio", "auth.json");

                using (var stream = new FileStream(secretPath, FileMode.Open, FileAccess.Read))
                using (var ts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                {
                    // If the stored token cannot be used the broker waits for a browser sign-in, for
                    // a minute at most as in Authenticate.
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                                    GoogleClientSecrets.Load(stream).Secrets,
                                    Scopes,
                                    "user",                                
                                    ts.Token,
                                    new FileDataStore(credPath, true)).Result;

                    if(credential != null)
                    {
                        returnValue = true;
                        CredentialsSavePath = credPath;
                    }
                    else
                    {
                        lastError.SetError("Authentication Error", -16009, "Credentials failed to save. Try authenticating again.");
                    }
                }
            }
            finally
            {
                CleanupSecret();
            }
            return returnValue;
        }

        /// <summary>
        /// Writes the embedded client_secret.json resource to auth.json, creating the folder when
        /// needed; File.Create overwrites a leftover copy.
        /// </summary>
        private void ExtractClientSecret()
        {
            string auth_directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio");
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream istream = null;
            Stream ostream = null;

            if (!Directory.Exists(auth_directory))
            {
                Directory.CreateDirectory(auth_directory);
            }

            // The resource name must match the project's default namespace and folder; if it does
            // not match, istream is null and CopyTo throws.
            istream = assembly.GetManifestResourceStream("DaldaLio.Resources.client_secret.json");

            string jsonFullPath = Path.Combine(auth_directory, "auth.json");

            ostream = File.Create(jsonFullPath);

            using (istream)
            using (ostream)
            {
                istream.CopyTo(ostream);
            }
        }

        /// <summary>
        /// Deletes auth.json if it is present; a missing folder or file is not an error.
        /// </summary>
        private void CleanupSecret()
        {
            string auth_directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCINC", "GMANIPULATOR", "DaldaLio");
            string jsonFullPath = Path.Combine(auth_directory, "auth.json");

            if (Directory.Exists(auth_directory))
            {
                if (File.Exists(jsonFullPath))
                {
                    File.Delete(jsonFullPath);
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Returns true when there is no credential; otherwise it revokes the token and clears the
        /// shared credential only if Google confirms the revoke.
        /// </summary>
        public bool Disconnect()
        {
            if(credential == null)
            {
                return true;
            }

            try
            {
                // The refresh is waited for, so the revoke is sent with the fresh token.
                credential.RefreshTokenAsync(CancellationToken.None).Wait();
                // Result blocks until the revoke completes; a false result is reported with the
                // task's status text.
                var t = credential.RevokeTokenAsync(CancellationToken.None);
                if (t.Result == true)
                {
                    credential = null;
                    return true;
                }

                lastError.SetError("Error disconnecting the session", GMErrors.General, t.Status.ToString());
                return false;
            }
            catch(Exception e)
            {
                // Wait and Result wrap failures in an AggregateException, so the inner exception
                // carries the real message.
                lastError.SetError("Error disconnecting the session", GMErrors.General, e.InnerException.Message);
                return false;
            }
        }
        

        /// <summary>
        /// Shared by all instances and set only by Authenticate and LoadSession; Disconnect sets it
        /// back to null.
        /// </summary>
        static UserCredential credential = null;        
    }
}
