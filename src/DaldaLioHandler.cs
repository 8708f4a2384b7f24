/*
 * Gives one stateful, cursor-style interface over the Google Directory, Calendar, Gmail, People,
 * Tasks and Drive APIs. Authorize or LoadSession hands the auth helper's credentials to five
 * per-service helpers. Callers then pick a folder type, walk folders and then records with
 * GetFirst/GetNext pairs, and read or change the current record through field getters, setters and
 * SaveRecord. The current account, folder and record, their indexes, the folder and record type
 * strings and the filter settings are instance state shared by every call. So a folder must be
 * chosen before records, and a filter must be set after choosing the folder and before
 * GetFirstRecord. Most public methods clear the shared error first and return a sentinel
 * ("!!ERROR!!", "END", -1, null or false) rather than throwing; GetLastError formats the details.
 */
using System;
using System.Net.Mail;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Util;
using Google.Apis.Services;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;

using MimeKit;

using User = Google.Apis.Admin.Directory.directory_v1.Data.User;
using Label = Google.Apis.Gmail.v1.Data.Label;
using File = Google.Apis.Drive.v3.Data.File;
using Event = Google.Apis.Calendar.v3.Data.Event;

namespace DaldaLio {
    public class DaldaLioHandler {
        /// <summary>
        /// One helper per service. authHandler owns the credentials that IsAuthenticated checks.
        /// The other five receive those credentials (or null) from Authorize, LoadSession and
        /// Disconnect, so their services only work after one of those succeeds.
        /// </summary>
        GMAuth authHandler;
        GMCal calHandler;
        GMMail mailHandler;
        GMContact cntctHandler;
        GMTask taskHandler;
        GMDrive driveHandler;
        /// <summary>
        /// Shared error slot. Most public methods clear it at the start. It is then filled either
        /// with a copy of a helper's lastError or with a message, a code and a third text argument,
        /// and GetLastError formats it for the caller.
        /// </summary>
        GMError lastError;

        /// <summary>
        /// Users from the single directory listing in GetFirstAccount; GetNextAccount walks it with
        /// m_intAcctIdx. ResetLists does not clear it, so folder changes keep the account listing.
        /// </summary>
        IList<User> m_listAccts;
        /// <summary>
        /// GetFirstFolder fills only the list for the requested type, after ResetLists has set
        /// every list to null. GetNextFolder therefore treats a null list for the stored type as
        /// meaning no listing was loaded for that type.
        /// </summary>
        IList<CalendarListEntry> m_foldersCalendar;
        IList<Label> m_foldersMail;
        IList<ContactGroup> m_foldersContact;
        IList<TaskList> m_foldersTask;
        IList<FileList> m_foldersDrive;

        /// <summary>
        /// GetFirstRecord fills the record list for the current type and GetNextRecord walks it.
        /// Calendar, contact, task and drive entries become the current record as they are. Mail
        /// entries are opened again by Id through the mail helper when the cursor reaches them.
        /// </summary>
        IList<Event> m_recordsCalendar;
        IList<Message> m_recordsMail;
        IList<Person> m_recordsContact;
        IList<Task> m_recordsTask;
        IList<File> m_recordsDrive;

        /// <summary>
        /// Zero-based cursors into the lists above. The First calls set them to 0 and hand out item
        /// 0. The Next calls check the end before advancing, so once END is returned an index stays
        /// on the last item.
        /// </summary>
        int m_intAcctIdx;
        int m_intFolderIdx;
        int m_intRecordIdx;

        /// <summary>
        /// m_strFolderType is written in lower case by GetFirstFolder and OpenFolder and chooses
        /// the branch in folder-level and filter calls. m_strRecordType is set separately by
        /// GetFirstRecord, OpenRecord and NewRecord and chooses the branch in record-level calls,
        /// so the two can differ.
        /// </summary>
        string m_strFolderType;
        string m_strRecordType;
        /// <summary>
        /// Only one filter kind is active at a time: FilterByField clears the last-modified pair,
        /// and FilterByLastModified clears the string pair. Mail terms are joined by spaces;
        /// calendar, task and contact terms are joined by "\n" as "name=value".
        /// </summary>
        string m_strFilterLastMod;
        string m_strFilterString;

        /// <summary>
        /// Typed as object because the concrete API type depends on the folder or record type. A
        /// calendar folder is a CalendarListEntry when it comes from the calendar list, and a
        /// Calendar after OpenFolder or NewFolder; m_bOpenedCalendar tells the casts which one it
        /// is.
        /// </summary>
        User m_objCurrentAccount;
        object m_objCurrentRecord;
        object m_objCurrentFolder;

        /// <summary>
        /// m_bNewRecord is true between NewRecord and a successful SaveRecord or GetFirstRecord.
        /// SaveRecord passes it to the helpers. For mail it also decides whether the record is a
        /// MailMessage draft or a fetched Message.
        /// </summary>
        bool m_bNewRecord;
        bool m_bOpenedCalendar;
        bool m_bFilterByLastMod;
        bool m_bFilterByString;

        /// <summary>
        /// Passed as the application name to every service this class builds and to each helper's
        /// SetService.
        /// </summary>
        public static string AppName = "gManipulator";

        /// <summary>
        /// The helpers start without credentials. Until Authorize or LoadSession succeeds,
        /// IsAuthenticated is false and the calls that check it return their error sentinel.
        /// </summary>
        public DaldaLioHandler() {
            authHandler = new GMAuth();
            calHandler = new GMCal();
            mailHandler = new GMMail();
            cntctHandler = new GMContact();
            taskHandler = new GMTask();
            driveHandler = new GMDrive();
            lastError = new GMError();

            // The three resets leave every list and current object null, the cursors at 0 and all
            // flags false; m_listAccts and the type and filter strings stay at their default null.
            ResetLists();
            ResetObjects();
            ResetStateFlags();
        }

        /// <summary>
        /// Drops every cached folder and record list and rewinds the account, folder and record
        /// cursors to 0. The account list and the current account, folder and record objects are
        /// kept.
        /// </summary>
        private void ResetLists() {
            m_foldersCalendar = null;
            m_foldersContact = null;
            m_foldersDrive = null;
            m_foldersMail = null;
            m_foldersTask = null;

            m_recordsCalendar = null;
            m_recordsContact = null;
            m_recordsDrive = null;
            m_recordsMail = null;
            m_recordsTask = null;

            m_intAcctIdx = 0;
            m_intFolderIdx = 0;
            m_intRecordIdx = 0;
        }

        /// <summary>
        /// Clears the current account, folder and record. Only the constructor calls it here, so
        /// later navigation replaces these objects rather than clearing them.
        /// </summary>
        private void ResetObjects() {
            m_objCurrentAccount = null;
            m_objCurrentFolder = null;
            m_objCurrentRecord = null;
        }

        /// <summary>
        /// Turns both filters off and clears the new-record and opened-calendar markers. The filter
        /// strings stay stored but are ignored while their flags are false. This runs on every
        /// folder change, so a filter set before choosing a folder does not reach GetFirstRecord.
        /// </summary>
        private void ResetStateFlags() {
            m_bNewRecord = false;
            m_bOpenedCalendar = false;
            m_bFilterByLastMod = false;
            m_bFilterByString = false;
        }

        private void ClearError() {
            lastError.ClearError();
        }

        /// <summary>
        /// Authenticates through the auth helper and, only when that succeeds, wires the same
        /// credentials into the five data helpers. On failure the auth helper's own error is copied
        /// so GetLastError shows the underlying cause; an exception gives false with its message.
        /// </summary>
        public bool Authorize() {
            bool bRet = false;

            ClearError();
            try {
                bRet = authHandler.Authenticate();
                if (!bRet) {
                    lastError.SetError(authHandler.lastError);
                }
                else {
                    // Flags are reset so that a new sign-in does not keep an active filter or
                    // pending new record from before.
                    ResetStateFlags();
                    calHandler.SetService(authHandler.Credentials, AppName);
                    mailHandler.SetService(authHandler.Credentials, AppName);
                    cntctHandler.SetService(authHandler.Credentials, AppName);
                    taskHandler.SetService(authHandler.Credentials, AppName);
                    driveHandler.SetService(authHandler.Credentials, AppName);
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "Authorize");
                return false;
            }

            return bRet;
        }

        /// <summary>
        /// Counterpart of Authorize: on success the data helpers get null credentials.
        /// IsAuthenticated reads authHandler.Credentials, so later calls are refused only if the
        /// auth helper's Disconnect leaves them null.
        /// </summary>
        public bool Disconnect() {
            bool bRet = false;

            ClearError();
            try {
                bRet = authHandler.Disconnect();
                if (!bRet) {
                    lastError.SetError(authHandler.lastError);
                }
                else {
                    ResetStateFlags();
                    calHandler.SetService(null, AppName);
                    mailHandler.SetService(null, AppName);
                    cntctHandler.SetService(null, AppName);
                    taskHandler.SetService(null, AppName);
                    driveHandler.SetService(null, AppName);
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "Disconnect");
                return false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns whatever session string the auth helper produces, or "!!ERROR!!". The helper
        /// uses the same sentinel, and its error is copied when it returns it.
        /// </summary>
        public string SaveSession() {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "SaveSession");
                    return "!!ERROR!!";
                }
                strRet = authHandler.SaveSession();
                if (strRet == "!!ERROR!!")
                    lastError.SetError(authHandler.lastError);
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "SaveSession");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Restores credentials from a session string through the auth helper and, on success,
        /// wires the data helpers exactly as Authorize does. Only the empty string is rejected up
        /// front (-16008); null goes on to the helper.
        /// </summary>
        public bool LoadSession(string sessionData) {
            bool bRet = false;
            
            ClearError();
            try {
                if (sessionData == "") {
                    lastError.SetError("Session Data parameter cannot be empty.", -16008, "LoadSession");
                    return bRet;
                }
                bRet = authHandler.LoadSession(sessionData);
                if (bRet) {
                    ResetStateFlags();
                    calHandler.SetService(authHandler.Credentials, AppName);
                    mailHandler.SetService(authHandler.Credentials, AppName);
                    cntctHandler.SetService(authHandler.Credentials, AppName);
                    taskHandler.SetService(authHandler.Credentials, AppName);
                    driveHandler.SetService(authHandler.Credentials, AppName);
                }
                else
                    lastError.SetError(authHandler.lastError);
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "LoadSession");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Lists directory users with a fresh DirectoryService, keeps the returned page in
        /// m_listAccts and makes its first user current. A null or empty user list makes the [0]
        /// access throw, which the catch turns into "!!ERROR!!".
        /// </summary>
        public string GetFirstAccount() {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }
                var service = new DirectoryService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                ResetStateFlags();
                // One Execute call reads one response, so only the users in that page are walked
                // by GetNextAccount.
                var usersQuery = service.Users.List();
                var responseUsers = usersQuery.Execute();
                m_objCurrentAccount = responseUsers.UsersValue[0];
                m_listAccts = responseUsers.UsersValue;
                strRet = m_objCurrentAccount.Id;
                m_intAcctIdx = 0;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetFirstAccount");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Advances the account cursor over the list from GetFirstAccount. Example: with 3 users
        /// and the index at 2, 2 + 1 &gt;= 3 returns END and leaves the index and current account
        /// unchanged. Before any listing m_listAccts is null, and the Count access throws into the
        /// catch.
        /// </summary>
        public string GetNextAccount() {
            string strRet = "";

            ClearError();
            if (!IsAuthenticated()) {
                lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                return "!!ERROR!!";
            }

            try {
                if (m_intAcctIdx + 1 >= m_listAccts.Count)
                    return "END";
                // Pre-increment: the index moves first and the user at the new index becomes
                // current, so index 0 goes to user 1.
                m_objCurrentAccount = m_listAccts[++m_intAcctIdx];
                strRet = m_objCurrentAccount.Id;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetNextAccount");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Fetches one user by the given key with a fresh DirectoryService and makes it current.
        /// m_listAccts and the account cursor are untouched, so GetNextAccount still continues from
        /// the listing position.
        /// </summary>
        public bool OpenAccount(string acctId) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }
                var service = new DirectoryService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                m_objCurrentAccount = service.Users.Get(acctId).Execute();
                bRet = true;
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "OpenAccount");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Loads the folder list for the requested type through its helper, clears every other
        /// cached list and cursor, and makes the first folder current. The match ignores case; only
        /// mail, calendar, contact and task are accepted, and any other value gets error -16011. A
        /// null type throws and is caught.
        /// </summary>
        public string GetFirstFolder(string folderType) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetFirstFolder");
                    return "!!ERROR!!";
                }
                // Runs before the type is checked, so even an invalid type turns off any filter
                // and the new-record marker.
                ResetStateFlags();

                switch (folderType.ToLower()) {
                    case "mail":
                        ResetLists();
                        m_foldersMail = mailHandler.GetFolderList();
                        // An empty or null folder list makes this index throw, so an empty folder
                        // type answers "!!ERROR!!" through the catch rather than END.
                        strRet = m_foldersMail[0].Id;
                        // ResetLists has just set m_intFolderIdx to 0, so this is the same entry
                        // whose Id is returned.
                        m_objCurrentFolder = m_foldersMail[m_intFolderIdx];
                        m_strFolderType = "mail";
                        break;
                    case "calendar":
                        ResetLists();
                        m_foldersCalendar = calHandler.GetFolderList();
                        strRet = m_foldersCalendar[0].Id;
                        m_objCurrentFolder = m_foldersCalendar[m_intFolderIdx];
                        // Calendar-list entries are CalendarListEntry objects, so the flag stays
                        // false and later calls cast the current folder to that type.
                        m_bOpenedCalendar = false;
                        // Every type is stored in lower case, as the exact-match switches in the
                        // filter functions compare against it.
                        m_strFolderType = "calendar";
                        break;
                    case "contact":
                        ResetLists();
                        m_foldersContact = cntctHandler.GetFolderList();
                        // Contact groups are identified by ResourceName, not Id, here and in
                        // GetNextFolder.
                        strRet = m_foldersContact[0].ResourceName;
                        m_objCurrentFolder = m_foldersContact[m_intFolderIdx];
                        m_strFolderType = "contact";
                        break;
                    case "task":
                        ResetLists();
                        m_foldersTask = taskHandler.GetFolderList();
                        strRet = m_foldersTask[0].Id;
                        m_objCurrentFolder = m_foldersTask[m_intFolderIdx];
                        m_strFolderType = "task";
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, "GetFirstFolder");
                        strRet = "!!ERROR!!";
                        break;
                }
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetFirstFolder");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Advances within the list GetFirstFolder loaded for the stored type and returns the next
        /// folder's identifier. Example: with 4 mail labels and the index at 1, it moves to 2 and
        /// returns that label's Id; at index 3, 3 + 1 &gt;= 4 returns END. It also turns off any
        /// filter.
        /// </summary>
        public string GetNextFolder() {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetNextFolder");
                    return "!!ERROR!!";
                }
                ResetStateFlags();

                // Before any folder is chosen the stored type is null; ToLower throws and the
                // catch returns "!!ERROR!!".
                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        if (m_foldersMail == null) {
                            lastError.SetError("No folders acquired or GetFirstFolder not called.", -16007, "GetNextFolder");
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intFolderIdx + 1 >= m_foldersMail.Count) {
                            strRet = "END";
                            break;
                        }
                        ++m_intFolderIdx;
                        m_objCurrentFolder = m_foldersMail[m_intFolderIdx];
                        strRet = ((Label)m_objCurrentFolder).Id;
                        break;
                    case "calendar":
                        // Unlike the mail branch, the calendar, contact and task branches return
                        // "!!ERROR!!" for a missing list without recording a message.
                        if (m_foldersCalendar == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intFolderIdx + 1 >= m_foldersCalendar.Count) {
                            strRet = "END";
                            break;
                        }
                        ++m_intFolderIdx;
                        m_objCurrentFolder = m_foldersCalendar[m_intFolderIdx];
                        strRet = ((CalendarListEntry)m_objCurrentFolder).Id;
                        // Every step through the calendar list yields another CalendarListEntry,
                        // so the flag stays false for the casts in later calls.
                        m_bOpenedCalendar = false;
                        break;
                    case "contact":
                        if (m_foldersContact == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intFolderIdx + 1 >= m_foldersContact.Count) {
                            strRet = "END";
                            break;
                        }
                        ++m_intFolderIdx;
                        m_objCurrentFolder = m_foldersContact[m_intFolderIdx];
                        strRet = ((ContactGroup)m_objCurrentFolder).ResourceName;
                        break;
                    case "task":
                        if (m_foldersTask == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intFolderIdx + 1 >= m_foldersTask.Count) {
                            strRet = "END";
                            break;
                        }
                        ++m_intFolderIdx;
                        m_objCurrentFolder = m_foldersTask[m_intFolderIdx];
                        strRet = ((TaskList)m_objCurrentFolder).Id;
                        break;
                    default:
                        // In this branch the recorded error is the only signal, because strRet
                        // stays as the empty string.
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetNextFolder");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Opens one folder by identifier through the helper for the given type, without loading a
        /// folder list. The cached lists and the folder cursor are left as they were. Calendar,
        /// mail, contact and task are accepted, case-insensitively; any other type, or a helper
        /// returning null, records FOLDER_NOT_EXIST.
        /// </summary>
        public bool OpenFolder(string folderID, string type) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "OpenFolder");
                    return bRet;
                }
                if (type == null || type == "") {
                    lastError.SetError("Folder type cannot be empty or blank.", -16004, "OpenFolder");
                    return false;
                }
                // Runs before the lookup, so even a failed open turns filters off and clears the
                // opened-calendar marker. The current folder and stored type change only on
                // success.
                ResetStateFlags();

                object folder = null;
                bool bFolderFound = false;

                switch (type.ToLower()) {
                    case "calendar":
                        folder = calHandler.OpenFolder(folderID);
                        if (folder != null) {
                            m_strFolderType = "calendar";
                            // The calendar helper's OpenFolder result is cast as a Calendar in
                            // later calls, so the flag is set to true here.
                            m_bOpenedCalendar = true;
                            bFolderFound = true;
                        }
                        break;
                    case "mail":
                        folder = mailHandler.OpenFolder(folderID);
                        if (folder != null) { 
                            m_strFolderType = "mail";
                            bFolderFound = true;
                        }
                        break;
                    case "contact":
                        folder = cntctHandler.OpenFolder(folderID);
                        if (folder != null) {
                            m_strFolderType = "contact";
                            bFolderFound = true;
                        }
                        break;
                    case "task":
                        folder = taskHandler.OpenFolder(folderID);
                        if (folder != null) {
                            m_strFolderType = "task";
                            bFolderFound = true;
                        }
                        break;
                    default:
                        break;
                }

                if (bFolderFound == false)
                    lastError.SetError("Invalid folder ID or type specified.", GMErrors.FOLDER_NOT_EXIST, "OpenFolder");
                else {
                    m_objCurrentFolder = folder;
                    bRet = true;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "OpenFolder");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns the helper's count for the current folder, or -1. The -1 covers no credentials,
        /// no current folder (no message recorded), a helper failure (its error copied) and
        /// exceptions. The filter settings are not passed, so the count covers the folder as the
        /// helper counts it, not the filtered record list.
        /// </summary>
        public int GetRecordCount() {
            int iRecCount = -1;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetRecordCount");
                    return -1;
                }
                if (m_objCurrentFolder == null) {
                    iRecCount = -1;
                    return iRecCount;
                }

                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        iRecCount = mailHandler.GetCount((Label)m_objCurrentFolder);
                        if (iRecCount < 0) lastError.SetError(mailHandler.lastError);
                        break;
                    case "calendar":
                        // The calendar helper takes only an id, so the flag just picks which of
                        // the two calendar types to read it from.
                        if (m_bOpenedCalendar) {
                            iRecCount = calHandler.GetCount(((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id);
                        }
                        else {
                            iRecCount = calHandler.GetCount(((CalendarListEntry)m_objCurrentFolder).Id);
                        }
                        if (iRecCount < 0) lastError.SetError(calHandler.lastError);
                        break;
                    case "contact":
                        iRecCount = cntctHandler.GetCount((ContactGroup)m_objCurrentFolder);
                        if (iRecCount < 0) lastError.SetError(cntctHandler.lastError);
                        break;
                    case "task":
                        iRecCount = taskHandler.GetCount((TaskList)m_objCurrentFolder);
                        if (iRecCount < 0) lastError.SetError(taskHandler.lastError);
                        break;
                    case "drive":
                        iRecCount = driveHandler.GetCount((FileList)m_objCurrentFolder);
                        if (iRecCount < 0) lastError.SetError(driveHandler.lastError);
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetRecordCount");
                iRecCount = -1;
            }

            return iRecCount;
        }

        /// <summary>
        /// Reads a named property of the current folder through the helper for the stored type.
        /// When a helper answers "!!ERROR!!", its error is copied. With no current folder the
        /// method returns "!!ERROR!!" without a message.
        /// </summary>
        public string GetFolderProperty(string propName) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }
                if (m_objCurrentFolder == null) {
                    strRet = "!!ERROR!!";
                    return strRet;
                }

                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        strRet = mailHandler.GetFolderProperty((Label)m_objCurrentFolder, propName);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(mailHandler.lastError);
                            strRet = "!!ERROR!!";
                        }
                        break;
                    case "calendar":
                        if (m_bOpenedCalendar)
                            strRet = calHandler.GetFolderProperty((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder, propName);
                        else
                            strRet = calHandler.GetFolderProperty((CalendarListEntry)m_objCurrentFolder, propName);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(calHandler.lastError);
                            strRet = "!!ERROR!!";
                        }
                        break;
                    case "contact":
                        strRet = cntctHandler.GetFolderProperty((ContactGroup)m_objCurrentFolder, propName);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(cntctHandler.lastError);
                            strRet = "!!ERROR!!";
                        }
                        break;
                    case "task":
                        strRet = taskHandler.GetFolderProperty((TaskList)m_objCurrentFolder, propName);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(taskHandler.lastError);
                            strRet = "!!ERROR!!";
                        }
                        break;
                    case "drive":
                        strRet = driveHandler.GetFolderProperty((FileList)m_objCurrentFolder, propName);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(driveHandler.lastError);
                            strRet = "!!ERROR!!";
                        }
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetFolderProperty");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Delegates to the helper for the current folder type without passing a folder or record,
        /// so the helper works from its own state. Before any folder is chosen the type is null,
        /// ToLower throws and the catch returns false.
        /// </summary>
        public bool ClearDeletedRecords() {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }

                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        bRet = mailHandler.ClearDeletedRecords();
                        if (!bRet) lastError.SetError(mailHandler.lastError);
                        break;
                    case "calendar":
                        bRet = calHandler.ClearDeletedRecords();
                        if (!bRet) lastError.SetError(calHandler.lastError);
                        break;
                    case "contact":
                        bRet = cntctHandler.ClearDeletedRecords();
                        if (!bRet) lastError.SetError(cntctHandler.lastError);
                        break;
                    case "task":
                        bRet = taskHandler.ClearDeletedRecords();
                        if (!bRet) lastError.SetError(taskHandler.lastError);
                        break;
                    case "drive":
                        bRet = driveHandler.ClearDeletedRecords();
                        if (!bRet) lastError.SetError(driveHandler.lastError);
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
                
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "ClearDeletedRecords");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Asks the helper for the current type to create a folder named folderName, passing the
        /// current folder. On success the helper's current folder becomes the handler's current
        /// folder. A current folder is required; without one the method returns false with no
        /// message.
        /// </summary>
        public bool NewFolder(string folderName) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }
                if (m_objCurrentFolder == null) {
                    bRet = false;
                    return bRet;
                }
                // Runs before the switch, so filters and the opened-calendar marker are already
                // off when the branches below run.
                ResetStateFlags();

                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        bRet = mailHandler.NewFolder((Label)m_objCurrentFolder, folderName);
                        if (!bRet) {
                            lastError.SetError(mailHandler.lastError);
                        }
                        else {
                            m_objCurrentFolder = mailHandler.GetCurrentFolder();
                        }
                        break;
                    case "calendar":
                        if (m_bOpenedCalendar) bRet = calHandler.NewFolder((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder, folderName);
                        else bRet = calHandler.NewFolder((CalendarListEntry)m_objCurrentFolder, folderName);
                        if (!bRet) {
                            lastError.SetError(calHandler.lastError);
                        }
                        else {
                            m_objCurrentFolder = calHandler.GetCurrentFolder();
                            // The calendar helper's created folder is handled as a Calendar
                            // afterwards, so the flag is turned on for the casts in later calls.
                            m_bOpenedCalendar = true;
                        }
                        break;
                    case "contact":
                        bRet = cntctHandler.NewFolder((ContactGroup)m_objCurrentFolder, folderName);
                        if (!bRet)
                            lastError.SetError(cntctHandler.lastError);
                        else
                            m_objCurrentFolder = cntctHandler.GetCurrentFolder();
                        break;
                    case "task":
                        bRet = taskHandler.NewFolder((TaskList)m_objCurrentFolder, folderName);
                        if (!bRet)
                            lastError.SetError(taskHandler.lastError);
                        else
                            m_objCurrentFolder = taskHandler.GetCurrentFolder();
                        break;
                    case "drive":
                        bRet = driveHandler.NewFolder((FileList)m_objCurrentFolder, folderName);
                        if (!bRet)
                            lastError.SetError(driveHandler.lastError);
                        else
                            m_objCurrentFolder = driveHandler.GetCurrentFolder();
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        break;
                }
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "NewFolder");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Builds a filter description from whichever flag is on, "lastmod|&lt;time&gt;" or
        /// "filterstring|&lt;terms&gt;", fetches the record list for the current folder and makes
        /// its first record current. A null or empty list answers END and leaves no current record.
        /// Because folder changes clear the filter flags, filters count here only if they were set
        /// after the folder was chosen.
        /// </summary>
        public string GetFirstRecord() {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "GetFirstRecord");
                    return "!!ERROR!!";
                }
                if (m_objCurrentFolder == null) {
                    lastError.SetError("No folder currently opened.", -16007, "GetFirstRecord");
                    return "!!ERROR!!";
                }
                string filterString = "";
                // Last-modified wins if both flags were on. Example: after FilterByField on a
                // calendar with ("timemin", X), filterString becomes "filterstring|timeMin=X".
                if (m_bFilterByLastMod) filterString = "lastmod|" + m_strFilterLastMod;
                else if (m_bFilterByString) filterString = "filterstring|" + m_strFilterString;

                switch (m_strFolderType.ToLower()) {
                    case "mail":
                        m_recordsMail = mailHandler.GetRecordList((Label)m_objCurrentFolder, filterString);
                        if (m_recordsMail == null || m_recordsMail.Count == 0) {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            strRet = "END";
                            break;
                        }
                        // The listed entry is replaced by the message the mail helper opens by Id,
                        // and that message is what later field and attachment calls work on.
                        m_objCurrentRecord = mailHandler.OpenRecord(m_recordsMail[0].Id);
                        m_intRecordIdx = 0;
                        // The record type is set only when a record is found. On END it keeps its
                        // previous value, so GetNextRecord may still follow an older type.
                        m_strRecordType = m_strFolderType.ToLower();
                        strRet = ((Message)m_objCurrentRecord).Id;
                        break;
                    case "calendar":
                        if (m_bOpenedCalendar) {
                            m_recordsCalendar = calHandler.GetRecordList(((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id, filterString);
                            //if we have a string filter, we need to apply it AFTER having retrieved the number of records in the function above,
                            //since HTTP requests with the Calendar don't allow for querying relative strings
                        }
                        else {
                            m_recordsCalendar = calHandler.GetRecordList(((CalendarListEntry)m_objCurrentFolder).Id, filterString);
                        }
                        //we only convert/apply the filter if we have a filter string
                        // Calendar and contact filters are also applied locally after the fetch,
                        // so a filter that leaves nothing answers END like an empty folder.
                        if (filterString != "" && m_recordsCalendar != null)
                            m_recordsCalendar = ApplyCalendarFilter(m_recordsCalendar);
                        if (m_recordsCalendar == null || m_recordsCalendar.Count == 0) {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            strRet = "END";
                            break;
                        }
                        m_objCurrentRecord = m_recordsCalendar[0];
                        m_intRecordIdx = 0;
                        m_strRecordType = m_strFolderType.ToLower();
                        strRet = ((Event)m_objCurrentRecord).Id;
                        break;
                    case "contact":
                        // The contact helper takes no filter, so both filter kinds for contacts
                        // are applied only by ApplyContactFilter after the fetch.
                        m_recordsContact = cntctHandler.GetRecordList((ContactGroup)m_objCurrentFolder);
                        if (filterString != "" && m_recordsContact != null)
                            m_recordsContact = ApplyContactFilter(m_recordsContact);
                        if (m_recordsContact == null || m_recordsContact.Count == 0) {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            strRet = "END";
                            break;
                        }
                        m_objCurrentRecord = m_recordsContact[0];
                        m_intRecordIdx = 0;
                        m_strRecordType = m_strFolderType.ToLower();
                        strRet = ((Person)m_objCurrentRecord).ResourceName;
                        break;
                    case "task":
                        // Tasks get the filter string only from the helper request; no local
                        // filtering follows.
                        m_recordsTask = taskHandler.GetRecordList((TaskList)m_objCurrentFolder, filterString);
                        if (m_recordsTask == null || m_recordsTask.Count == 0) {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            strRet = "END";
                            break;
                        }
                        m_objCurrentRecord = m_recordsTask[0];
                        m_intRecordIdx = 0;
                        m_strRecordType = m_strFolderType.ToLower();
                        strRet = ((Task)m_objCurrentRecord).Id;
                        break;
                    case "drive":
                        // Drive lists get no filter at all; any stored filter is ignored for this
                        // type.
                        m_recordsDrive = driveHandler.GetRecordList((FileList)m_objCurrentFolder);
                        if (m_recordsDrive == null || m_recordsDrive.Count == 0) {
                            m_objCurrentRecord = null;
                            m_intRecordIdx = 0;
                            strRet = "END";
                            break;
                        }
                        m_objCurrentRecord = m_recordsDrive[0];
                        m_intRecordIdx = 0;
                        m_strRecordType = m_strFolderType.ToLower();
                        strRet = ((File)m_objCurrentRecord).Id;
                        break;
                    default:
                        lastError.SetError("Invalid folder type specified.", -16011, m_strFolderType);
                        strRet = "!!ERROR!!";
                        break;
                }
                // END counts as success here, so a pending new record is dropped even when the
                // folder turns out to be empty.
                if (strRet != "!!ERROR!!")
                    m_bNewRecord = false;
            } catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetFirstRecord");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Filters contacts by "name=value" terms separated by "\n". Each term is a
        /// case-insensitive substring match, and the terms are ORed. A last-modified filter keeps
        /// the contacts that a source updated at or after its time.
        /// </summary>
        public IList<Person> ApplyContactFilter(IList<Person> contactList) {
            // A fresh list is returned whenever a filter applies. When no filter applies, or the
            // string filter is blank, the caller's list itself is returned.
            IList<Person> filteredList = new List<Person>();

            if (m_bFilterByLastMod) {
                // FilterByLastModified stored this text with the current culture's default
                // DateTime format, and Convert.ToDateTime parses it back with the same culture.
                DateTime dt = Convert.ToDateTime(m_strFilterLastMod);
                foreach (Person p in contactList) {
                    // A contact with no metadata or sources, or whose sources carry no update
                    // time, is dropped.
                    if (p.Metadata != null && p.Metadata.Sources != null && p.Metadata.Sources.Any(x => x.UpdateTime != null && Convert.ToDateTime(x.UpdateTime) >= dt))
                        filteredList.Add(p);
                }
            }
            else if (m_bFilterByString) {
                //apply the string filter now
                if (m_strFilterString != "") {
                    // Terms come from FilterByField as "name=value" with the name lower-cased,
                    // which matches these lower-case labels. A term with an unknown name never
                    // matches. A term without "=" and with a known name throws at splitPair[1],
                    // which GetFirstRecord turns into "!!ERROR!!".
                    string[] subQueries = m_strFilterString.Split('\n');
                    bool bFound;
                    foreach (Person p in contactList) {
                        bFound = false;
                        foreach (string sq in subQueries) {
                            // Only the text between the first and second "=" is the value:
                            // "displayname=a=b" searches for "a".
                            string[] splitPair = sq.Split('=');
                            switch (splitPair[0]) {
                                case "givenname":
                                    if (p.Names != null)
                                        bFound = (p.Names.FirstOrDefault(x => x.GivenName.ToLower().Contains(splitPair[1].ToLower())) != null);
                                    break;
                                case "familyname":
                                    if (p.Names != null)
                                        bFound = (p.Names.FirstOrDefault(x => x.FamilyName.ToLower().Contains(splitPair[1].ToLower())) != null);
                                    break;
                                case "displayname":
                                    if (p.Names != null)
                                        bFound = (p.Names.FirstOrDefault(x => x.DisplayName.ToLower().Contains(splitPair[1].ToLower())) != null);
                                    break;
                                case "organizationname":
                                    if (p.Organizations != null)
                                        bFound = (p.Organizations.FirstOrDefault(x => x.Name.ToLower().Contains(splitPair[1].ToLower())) != null);
                                    break;
                                case "userdefined":
                                    if (p.UserDefined != null)
                                        bFound = (p.UserDefined.FirstOrDefault(x => x.Value.ToLower().Contains(splitPair[1].ToLower())) != null);
                                    break;
                                default:
                                    break;
                            }
                            if (bFound)
                                break; //exit for
                        }
                        if (bFound)
                            filteredList.Add(p);
                    }
                }
                else //if the querystring is blank, don't apply the filter
                    return contactList;
            }
            else //if neither last mod, nor string filter, simply return the whole thing
                return contactList;
            return filteredList;
        }

        /// <summary>
        /// Narrows calendar events after they are fetched. GetFirstRecord calls it only when a
        /// filter string was built and a list was returned.
        /// </summary>
        public IList<Event> ApplyCalendarFilter(IList<Event> eventList) {
            IList<Event> filteredList = new List<Event>();

            // Keeps events updated at or after the stored cutoff, including an event updated
            // exactly at it. An empty cutoff adds nothing, so the returned list is empty; events
            // without Updated are dropped.
            if (m_bFilterByLastMod) {
                if (m_strFilterLastMod != "") {
                    DateTime dt = Convert.ToDateTime(m_strFilterLastMod);
                    foreach (Event ev in eventList) {
                        if (ev.Updated != null)
                            if (ev.Updated >= dt)
                                filteredList.Add(ev);
                    }
                }
            }
            else if (m_bFilterByString) {
                if (m_strFilterString != "") {
                    string[] subQueries = m_strFilterString.Split('\n');
                    string[] splitPair;
                    bool bFound, bDateTerm;
                    foreach (Event ev in eventList) {
                        bFound = false;
                        bDateTerm = false;
                        foreach (string subQuery in subQueries) {
                            splitPair = subQuery.Split('=');
                            // Free-text q terms are not checked here and do not count as date
                            // terms, so they never remove an event in this method.
                            if (splitPair[0].ToLower() == "q" || splitPair[0].ToLower() == "querystring") {
                                continue;	//skip
                            }
                            else {
                                // Any other term counts as a date term, including one with an
                                // unknown name that never matches. An event is then kept only if
                                // some recognised date term matches it.
                                bDateTerm = true;
                                // The labels are case-sensitive and match the casing
                                // ToCalFilterString writes ("timeMin", "timeMax", "updatedMin"). A
                                // lower-cased name would fall to default.
                                switch (splitPair[0]) {
                                    case "timeMin":
                                        // Timed events compare Start.DateTime; all-day events
                                        // parse the Start.Date text. The comparison is strict, so
                                        // an event starting exactly at the bound is dropped.
                                        if (ev.Start.DateTime != null)
                                            bFound = ev.Start.DateTime > Convert.ToDateTime(splitPair[1]);
                                        else {
                                            if (ev.Start.Date != null)
                                                bFound = Convert.ToDateTime(ev.Start.Date) > Convert.ToDateTime(splitPair[1]);
                                        }
                                        break;
                                    case "timeMax":
                                        // timeMax keeps events ending strictly before the bound,
                                        // using End.DateTime or, for all-day events, the parsed
                                        // End.Date.
                                        if (ev.End.DateTime != null)
                                            bFound = ev.End.DateTime < Convert.ToDateTime(splitPair[1]);
                                        else {
                                            if (ev.End.Date != null)
                                                bFound = Convert.ToDateTime(ev.End.Date) < Convert.ToDateTime(splitPair[1]);
                                        }
                                        break;
                                    case "updatedMin":
                                        if (ev.Updated != null)
                                            bFound = ev.Updated > Convert.ToDateTime(splitPair[1]);
                                        break;
                                    default:
                                        break;
                                }
                                // Terms are ORed: the first matching term is enough to keep the
                                // event. An event that matches none of the date terms is left out;
                                // with q terms only, every event the server returned is kept.
                                if (bFound)
                                    break; //exit for
                            }
                        }
                        // Example: terms "q=lunch\ntimeMin=X". An event after X matches timeMin
                        // and is kept; one before X is dropped. With "q=lunch" alone, bDateTerm
                        // stays false and every event is kept.
                        if (bFound || !bDateTerm)
                            filteredList.Add(ev);
                    }
                }
                else //if the querystring is blank, don't apply the filter
                    return eventList;
            }
            else //if neither last mod, nor string filter, simply return the whole thing
                return eventList;
            return filteredList;
        }

        /// <summary>
        /// Advances over the list GetFirstRecord loaded, choosing by m_strRecordType rather than
        /// folder type. Example: with 5 records and the index at 4, 4 &gt;= 5 - 1 returns END; at
        /// index 2 it moves to 3. A folder change nulls the lists, so the next call returns
        /// "!!ERROR!!" until GetFirstRecord runs again.
        /// </summary>
        public string GetNextRecord() {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }

                // Before any record call the record type is null, and ToLower throws into the
                // catch.
                switch (m_strRecordType.ToLower()) {
                    case "mail":
                        if (m_recordsMail == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intRecordIdx >= m_recordsMail.Count - 1) {
                            strRet = "END";
                            break;
                        }
                        ++m_intRecordIdx;
                        // Each mail step costs a fetch through the mail helper, as in
                        // GetFirstRecord; the other types just take the listed object.
                        m_objCurrentRecord = mailHandler.OpenRecord(m_recordsMail[m_intRecordIdx].Id);
                        strRet = ((Message)m_objCurrentRecord).Id;
                        break;
                    case "calendar":
                        if (m_recordsCalendar == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intRecordIdx >= m_recordsCalendar.Count - 1) {
                            strRet = "END";
                            break;
                        }
                        ++m_intRecordIdx;
                        m_objCurrentRecord = m_recordsCalendar[m_intRecordIdx];
                        strRet = ((Event)m_objCurrentRecord).Id;
                        break;
                    case "contact":
                        if (m_recordsContact == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intRecordIdx >= m_recordsContact.Count - 1) {
                            strRet = "END";
                            break;
                        }
                        ++m_intRecordIdx;
                        m_objCurrentRecord = m_recordsContact[m_intRecordIdx];
                        strRet = ((Person)m_objCurrentRecord).ResourceName;
                        break;
                    case "task":
                        if (m_recordsTask == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intRecordIdx >= m_recordsTask.Count - 1) {
                            strRet = "END";
                            break;
                        }
                        ++m_intRecordIdx;
                        m_objCurrentRecord = m_recordsTask[m_intRecordIdx];
                        strRet = ((Task)m_objCurrentRecord).Id;
                        break;
                    case "drive":
                        if (m_recordsDrive == null) {
                            strRet = "!!ERROR!!";
                            break;
                        }
                        if (m_intRecordIdx >= m_recordsDrive.Count - 1) {
                            strRet = "END";
                            break;
                        }
                        ++m_intRecordIdx;
                        m_objCurrentRecord = m_recordsDrive[m_intRecordIdx];
                        strRet = ((File)m_objCurrentRecord).Id;
                        break;
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        strRet = "!!ERROR!!";
                        break;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetNextRecord");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Fetches one record by identifier through the helper for recordType ("event" is accepted
        /// as calendar) and makes it current as an existing record. Drive and unknown types get
        /// RecordIDNotInFolder. The record cursor and lists are untouched, and nothing here checks
        /// that the record is in the current folder.
        /// </summary>
        public bool OpenRecord(string recordID, string recordType) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }

                object record = null;
                bool bRecordFound = false;

                switch (recordType.ToLower()) {
                    case "calendar":
                    case "event":
                        record = calHandler.OpenRecord(recordID);
                        if (record != null) {
                            m_strRecordType = "calendar";
                            m_bNewRecord = false;
                            bRecordFound = true;
                        }
                        break;
                    case "mail":
                        record = mailHandler.OpenRecord(recordID);
                        if (record != null) {
                            m_strRecordType = "mail";
                            m_bNewRecord = false;
                            bRecordFound = true;
                        }
                        break;
                    case "contact":
                        record = cntctHandler.OpenRecord(recordID);
                        if (record != null) {
                            m_strRecordType = "contact";
                            m_bNewRecord = false;
                            bRecordFound = true;
                        }
                        break;
                    case "task":
                        record = taskHandler.OpenRecord(recordID);
                        if (record != null) {
                            m_strRecordType = "task";
                            m_bNewRecord = false;
                            bRecordFound = true;
                        }
                        break;
                    default:
                        break;
                }

                if (bRecordFound == false)
                    lastError.SetError("Invalid record ID or type specified.", GMErrors.RecordIDNotInFolder, "OpenFolder");
                else {
                    m_objCurrentRecord = record;
                    bRet = true;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "OpenRecord");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Creates an empty record of the requested kind through its helper and marks it new, so
        /// SaveRecord inserts it. A current folder must exist, although only its presence is
        /// checked. "event" maps to calendar, and an unknown module falls back to the current
        /// folder type.
        /// </summary>
        public bool NewRecord(string module) {
            bool bRet = true;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return false;
                }
                if (m_objCurrentFolder == null) {
                    lastError.SetError("No folder currently opened.", -16007, "");
                    bRet = false;
                    return bRet;
                }
                string strModule;
                switch (module.ToLower()) {
                    case "mail":
                        strModule = "mail";
                        break;
                    case "calendar":
                    case "event":
                        strModule = "calendar";
                        break;
                    case "contact":
                        strModule = "contact";
                        break;
                    case "task":
                        strModule = "task";
                        break;
                    case "drive":
                        strModule = "drive";
                        break;
                    default:
                        // If no folder type was stored, strModule is null here and the ToLower
                        // below throws into the catch.
                        strModule = m_strFolderType;
                        break;
                }
                m_strRecordType = strModule;
                switch (strModule.ToLower()) {
                    case "mail":
                        // New mail is a System.Net.Mail MailMessage, not a Gmail Message.
                        // SetFieldValue, SaveRecord and the attachment-adding calls therefore
                        // check m_bNewRecord or the runtime type before casting.
                        m_objCurrentRecord = mailHandler.NewNetRecord();
                        if (m_objCurrentRecord == null)
                            lastError.SetError(mailHandler.lastError);
                        m_bNewRecord = true;
                        break;
                    case "calendar":
                    case "event":
                        m_objCurrentRecord = calHandler.NewRecord();
                        if (m_objCurrentRecord == null)
                            lastError.SetError(calHandler.lastError);
                        m_bNewRecord = true;
                        break;
                    case "contact":
                        m_objCurrentRecord = cntctHandler.NewRecord();
                        if (m_objCurrentRecord == null)
                            lastError.SetError(cntctHandler.lastError);
                        m_bNewRecord = true;
                        break;
                    case "task":
                        m_objCurrentRecord = taskHandler.NewRecord();
                        if (m_objCurrentRecord == null)
                            lastError.SetError(taskHandler.lastError);
                        m_bNewRecord = true;
                        break;
                    case "drive":
                        m_objCurrentRecord = driveHandler.NewRecord();
                        if (m_objCurrentRecord == null)
                            lastError.SetError(driveHandler.lastError);
                        m_bNewRecord = true;
                        break;
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        bRet = false;
                        break;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "NewRecord");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Ignores the current folder and type and probes the helpers in a fixed order: mail,
        /// calendar, contact, task, drive. Each is asked whether it knows recordId, and the first
        /// that does performs the delete, permanent or not, so a later helper with the same id is
        /// never reached.
        /// </summary>
        public bool DeleteRecord(string recordId, bool permanent) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }

                bool bRecordFound = false;
                if (bRecordFound == false) {
                    bRecordFound = mailHandler.RecordExists(recordId);
                    if (bRecordFound) bRet = mailHandler.DeleteRecord(recordId, permanent);
                }
                if (bRecordFound == false) {
                    bRecordFound = calHandler.RecordExists(recordId);
                    if (bRecordFound) bRet = calHandler.DeleteRecord(recordId, permanent);
                }
                if (bRecordFound == false) {
                    bRecordFound = cntctHandler.RecordExists(recordId);
                    if (bRecordFound) bRet = cntctHandler.DeleteRecord(recordId, permanent);
                }
                if (bRecordFound == false) {
                    bRecordFound = taskHandler.RecordExists(recordId);
                    if (bRecordFound) bRet = taskHandler.DeleteRecord(recordId, permanent);
                }
                if (bRecordFound == false) {
                    bRecordFound = driveHandler.RecordExists(recordId);
                    if (bRecordFound) bRet = driveHandler.DeleteRecord(recordId, permanent);
                }
                // Separates an id that no helper recognised from one that was found but whose
                // delete returned false.
                if (bRecordFound == false)
                    lastError.SetError("Invalid record ID specified.", GMErrors.RecordIDNotInFolder, "DeleteRecord");
                else if (!bRet)
                    lastError.SetError("The record could not be deleted.", -16003, "DeleteRecord");
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "DeleteRecord");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Saves the current record through the helper for m_strRecordType, passing the current
        /// folder's id where the helper needs it and the new-record flag. On success the helper's
        /// current object replaces the handler's record, so later field reads see the saved
        /// version. The return value is the helper's string or "!!ERROR!!".
        /// </summary>
        public string SaveRecord(string optParam) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }
                if (m_objCurrentRecord == null) {
                    lastError.SetError("No record currently opened.", -16007, "SaveRecord");
                    return "!!ERROR!!";
                }
                switch (m_strRecordType.ToLower()) {
                    case "mail":
                        // New mail goes through the MailMessage overload without a folder. An
                        // existing message is saved together with the current label's Id, so the
                        // current folder must then be a Label.
                        if (m_bNewRecord) {
                            strRet = mailHandler.SaveRecord((MailMessage)m_objCurrentRecord, optParam, m_bNewRecord);
                        }
                        else
                            strRet = mailHandler.SaveRecord((Message)m_objCurrentRecord, ((Label)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(mailHandler.lastError);
                        }
                        else {
                            m_objCurrentRecord = mailHandler.m_currentMessage;
                        }
                        break;
                    case "calendar":
                        // The flag only chooses which calendar type to cast the current folder to;
                        // either way the helper gets just the calendar id.
                        if (m_bOpenedCalendar) {
                            strRet = calHandler.SaveRecord((Event)m_objCurrentRecord, ((Google.Apis.Calendar.v3.Data.Calendar)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        }
                        else {
                            strRet = calHandler.SaveRecord((Event)m_objCurrentRecord, ((CalendarListEntry)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        }
                        if (strRet == "!!ERROR!!") {
                            lastError.SetError(calHandler.lastError);
                        }
                        else {
                            m_objCurrentRecord = calHandler.m_currentEvent;
                        }
                        break;
                    case "contact":
                        strRet = cntctHandler.SaveRecord((Person)m_objCurrentRecord, (ContactGroup)m_objCurrentFolder, optParam, m_bNewRecord);
                        if (strRet == "!!ERROR!!")
                            lastError.SetError(cntctHandler.lastError);
                        else
                            m_objCurrentRecord = cntctHandler.m_currentPerson;
                        break;
                    case "task":
                        strRet = taskHandler.SaveRecord((Task)m_objCurrentRecord, optParam, m_bNewRecord);
                        if (strRet == "!!ERROR!!")
                            lastError.SetError(taskHandler.lastError);
                        else
                            m_objCurrentRecord = taskHandler.m_currentTask;
                        break;
                    case "drive":
                        strRet = driveHandler.SaveRecord((File)m_objCurrentRecord, ((File)m_objCurrentFolder).Id, optParam, m_bNewRecord);
                        if (strRet == "!!ERROR!!")
                            lastError.SetError(driveHandler.lastError);
                        else
                            m_objCurrentRecord = driveHandler.m_currentFile;
                        break;
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        break;
                }
                // The saved copy now exists, so a later SaveRecord updates it rather than
                // inserting it again.
                if (strRet != "!!ERROR!!")
                    m_bNewRecord = false;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "SaveRecord");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Sets one named field on the current record through the helper for its type. optType is
        /// passed only to the calendar and contact helpers. With no current record the method
        /// returns false without a message.
        /// </summary>
        public bool SetFieldValue(string name, string value, string optType) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }
                if (m_objCurrentRecord == null) {
                    bRet = false;
                    return bRet;
                }
                switch (m_strRecordType.ToLower()) {
                    case "mail":
                        // Exact runtime type check: a MailMessage comes from NewRecord, and
                        // anything else is treated as a fetched Gmail Message.
                        if (m_objCurrentRecord.GetType() == typeof(MailMessage)) {
                            bRet = mailHandler.SetFieldData((MailMessage)m_objCurrentRecord, name, value);
                        }
                        else
                            bRet = mailHandler.SetFieldData((Message)m_objCurrentRecord, name, value);
                        if (!bRet)
                            lastError.SetError(mailHandler.lastError);
                        break;
                    case "calendar":
                        bRet = calHandler.SetFieldData((Event)m_objCurrentRecord, name, value, optType);
                        if (!bRet)
                            lastError.SetError(calHandler.lastError);
                        break;
                    case "contact":
                        bRet = cntctHandler.SetFieldData((Person)m_objCurrentRecord, name, value, optType);
                        if (!bRet)
                            lastError.SetError(cntctHandler.lastError);
                        break;
                    case "task":
                        bRet = taskHandler.SetFieldData((Task)m_objCurrentRecord, name, value);
                        if (!bRet)
                            lastError.SetError(taskHandler.lastError);
                        break;
                    case "drive":
                        bRet = driveHandler.SetFieldData((File)m_objCurrentRecord, name, value);
                        if (!bRet)
                            lastError.SetError(driveHandler.lastError);
                        break;
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        bRet = false;
                        break;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "SetFieldValue");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Reads one named field of the current record through the helper for m_strRecordType.
        /// optType reaches only the calendar and contact helpers. A helper answer of "!!ERROR!!"
        /// copies that helper's error, and no current record gives "!!ERROR!!" with code -16007.
        /// </summary>
        public string GetFieldValue(string name, string optType) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return strRet;
                }
                if (m_objCurrentRecord == null) {
                    lastError.SetError("No record currently opened.", -16007, "");
                    strRet = "!!ERROR!!";
                    return strRet;
                }
                switch (m_strRecordType.ToLower()) {
                    case "mail":
                        strRet = mailHandler.GetFieldData((Message)m_objCurrentRecord, name);
                        if (strRet == "!!ERROR!!") lastError.SetError(mailHandler.lastError);
                        break;
                    case "calendar":
                        strRet = calHandler.GetFieldData((Event)m_objCurrentRecord, name, optType);
                        if (strRet == "!!ERROR!!") lastError.SetError(calHandler.lastError);
                        break;
                    case "contact":
                        strRet = cntctHandler.GetFieldData((Person)m_objCurrentRecord, name, optType);
                        if (strRet == "!!ERROR!!") lastError.SetError(cntctHandler.lastError);
                        break;
                    case "task":
                        strRet = taskHandler.GetFieldData((Task)m_objCurrentRecord, name);
                        if (strRet == "!!ERROR!!") lastError.SetError(taskHandler.lastError);
                        break;
                    case "drive":
                        strRet = driveHandler.GetFieldData((File)m_objCurrentRecord, name);
                        if (strRet == "!!ERROR!!") lastError.SetError(driveHandler.lastError);
                        break;
                    default:
                        lastError.SetError("Invalid record type specified.", -16011, m_strRecordType);
                        strRet = "!!ERROR!!";
                        break;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "GetFieldValue");
                strRet = "!!ERROR!!";
            }

            return strRet;
        }

        /// <summary>
        /// Turns date text into whole seconds since the Unix epoch in UTC, for the mail
        /// before/after/older/newer terms. Example: a time that is 90.7 s after the epoch in UTC
        /// gives "90", because the division truncates. Text that does not parse, such as "12345",
        /// is returned unchanged so that raw numbers pass through.
        /// </summary>
        private string FilterTSToUnixTS(string filterVal) {
            string strRet = "";
            try {
                DateTime dt = Convert.ToDateTime(filterVal);
                long epoch = (new DateTime(1970, 1, 1)).Ticks;
                long unixTicks = (dt.ToUniversalTime().Ticks - epoch) / TimeSpan.TicksPerSecond;
                strRet = unixTicks.ToString();
            }
            catch (Exception) {
                strRet = filterVal;
            }
            return strRet;
        }

        /// <summary>
        /// Table lookup from marker names to the tokens used as "l:" values in mail searches.
        /// FilterByField lower-cases the value first; a name not in the table is returned
        /// unchanged.
        /// </summary>
        private string ConvertSuperStarToFilterValue(string filterVal) {
            string strRet = "";

            switch (filterVal) {
                case "yellow-star":
                    strRet = "^ss_sy";
                    break;
                case "blue-star":
                    strRet = "^ss_sb";
                    break;
                case "red-star":
                    strRet = "^ss_sr";
                    break;
                case "orange-star":
                    strRet = "^ss_so";
                    break;
                case "green-star":
                    strRet = "^ss_sg";
                    break;
                case "purple-star":
                    strRet = "^ss_sp";
                    break;
                case "red-bang":
                    strRet = "^ss_cr";
                    break;
                case "yellow-bang":
                    strRet = "^ss_cy";
                    break;
                case "blue-info":
                    strRet = "^ss_cb";
                    break;
                case "orange-guillemet":
                    strRet = "^ss_co";
                    break;
                case "green-check":
                    strRet = "^ss_cg";
                    break;
                case "purple-question":
                    strRet = "^ss_cp";
                    break;
                default:
                    strRet = filterVal;
                    break;
            }
            return strRet;
        }

        /// <summary>
        /// Adds one term to the stored filter in the form expected by the current folder type, or
        /// starts a new filter when appendToFilter is false. A successful call turns the string
        /// filter on and the last-modified filter off. Unknown types, including drive and no folder
        /// chosen (a null type goes to default), get an error with code 0.
        /// </summary>
        public bool FilterByField(string name, string val, bool appendToFilter) {
            bool bRet = true;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "FilterByField");
                    return false;
                }
                // The string survives folder changes (only the flag is reset), so appending after
                // switching folders extends the earlier terms.
                if (!appendToFilter)
                    m_strFilterString = "";
                // This switch matches the stored type exactly, without ToLower. It therefore
                // relies on GetFirstFolder and OpenFolder storing the type in lower case.
                switch (m_strFolderType) {
                    case "mail":
                        m_bFilterByString = true;
                        // Unknown names, and q/querystring, map to an empty prefix, so the value
                        // is appended as bare query text.
                        string newName = ToMailQFilterName(name);
                        string newVal = "";
                        if (newName.Equals("before:") || newName.Equals("after:") || newName.Equals("older:") || newName.Equals("newer:"))
                            newVal = FilterTSToUnixTS(val);
                        else if (newName.Equals("has:")) {
                            // Star and marker values are rewritten as a label term. Example:
                            // ("has", "Blue-Star") becomes "l:" plus the table token for
                            // "blue-star". Other has: values such as "attachment" pass through
                            // unchanged.
                            if (val.Contains("-star") || val.Contains("-bang") || val.Contains("-info") || val.Contains("-check") || val.Contains("-question") || val.Contains("-guillemet")) {
                                newName = "l:";
                                newVal = ConvertSuperStarToFilterValue(val.ToLower());
                            }
                            else
                                newVal = val;
                        }
                        else
                            newVal = val;
                        // Mail terms are space-joined. Example: ("from", "news") then, with
                        // appending, ("subject", "report") gives "from:news subject:report".
                        if (m_strFilterString != "")
                            m_strFilterString += " " + newName + newVal;
                        else
                            m_strFilterString = newName + newVal;
                        break;
                    case "calendar":
                        m_bFilterByString = true;
                        if (m_strFilterString != "")
                            m_strFilterString += "\n" + ToCalFilterString(name, val);
                        else
                            m_strFilterString = ToCalFilterString(name, val);
                        break;
                    case "task":
                        m_bFilterByString = true;
                        string taskStr = ToTaskFilterString(name, val);
                        // A name ToTaskFilterString does not know yields "", which is skipped
                        // here, yet the string filter stays switched on.
                        if (taskStr != "") {
                            if (m_strFilterString != "")
                                m_strFilterString += "\n" + taskStr;
                            else
                                m_strFilterString = taskStr;
                        }
                        break;
                    case "contact":
                        m_bFilterByString = true;
                        if (m_strFilterString != "")
                            m_strFilterString += "\n" + name.ToLower() + "=" + val;
                        else
                            m_strFilterString = name.ToLower() + "=" + val;
                        break;
                    default:
                        bRet = false;
                        lastError.SetError("Cannot apply filter for this folder type.", 0, "FilterByField");
                        break;
                }
                if (bRet) {
                    m_bFilterByLastMod = false;
                    m_strFilterLastMod = "";
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "FilterByField");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Parses the timestamp once, and text that does not parse throws into the catch and
        /// returns false. The value is stored in a per-type format and the string filter is
        /// switched off. Unknown types, including no folder chosen, get an error with code 0.
        /// </summary>
        public bool FilterByLastModified(string timestamp) {
            bool bRet = false;

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }
                DateTime dt = Convert.ToDateTime(timestamp);
                bRet = true;
                switch (m_strFolderType) {
                    case "mail":
                        m_bFilterByLastMod = true;
                        // The default ToString uses the current culture. ApplyCalendarFilter and
                        // ApplyContactFilter parse it back with Convert.ToDateTime in the same
                        // culture.
                        m_strFilterLastMod = dt.ToString();
                        break;
                    case "calendar":
                        m_bFilterByLastMod = true;
                        m_strFilterLastMod = dt.ToString();
                        break;
                    case "task":
                        m_bFilterByLastMod = true;
                        // Tasks store RFC 3339 text, since that string goes out inside the filter
                        // description that GetFirstRecord passes to the task helper.
                        m_strFilterLastMod = ToRfc3339String(dt);
                        break;
                    case "contact":
                        m_bFilterByLastMod = true;
                        m_strFilterLastMod = dt.ToString();
                        break;
                    default:
                        bRet = false;
                        lastError.SetError("Cannot apply filter for this folder type.", 0, "FilterByLastModified");
                        break;
                }
                if (bRet) {
                    m_bFilterByString = false;
                    m_strFilterString = "";
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "FilterByLastModified");
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Maps a filter name, ignoring case, to the prefix that FilterByField places directly
        /// before the value. Most end in ":", "around" ends in a space, and "-" and "+" stand
        /// alone. q, querystring and unknown names give "". A null name throws.
        /// </summary>
        public static string ToMailQFilterName(string filterName) {
            string strRet = "";
            switch (filterName.ToLower()) {
                case "from":
                    strRet = "from:";
                    break;
                case "to":
                    strRet = "to:";
                    break;
                case "subject":
                    strRet = "subject:";
                    break;
                case "-":
                    strRet = "-";
                    break;
                case "around":
                    strRet = "AROUND ";
                    break;
                case "label":
                    strRet = "label:";
                    break;
                case "has":
                    strRet = "has:";
                    break;
                case "list":
                    strRet = "list:";
                    break;
                case "filename":
                    strRet = "filename:";
                    break;
                case "in":
                    strRet = "in:";
                    break;
                case "is":
                    strRet = "is:";
                    break;
                case "cc":
                    strRet = "cc:";
                    break;
                case "bcc":
                    strRet = "bcc:";
                    break;
                case "after":
                    strRet = "after:";
                    break;
                case "before":
                    strRet = "before:";
                    break;
                case "older":
                    strRet = "older:";
                    break;
                case "newer":
                    strRet = "newer:";
                    break;
                case "older_than":
                    strRet = "older_than:";
                    break;
                case "deliveredto":
                    strRet = "deliveredto:";
                    break;
                case "category":
                    strRet = "category:";
                    break;
                case "size":
                    strRet = "size:";
                    break;
                case "larger":
                    strRet = "larger:";
                    break;
                case "smaller":
                    strRet = "smaller:";
                    break;
                case "+":  //exact word search modifier
                    strRet = "+";
                    break;
                case "rfc822msgid":
                    strRet = "rfc822msgid:";
                    break;
                case "querystring":
                case "q":
                    //return a blank string in both these cases, these represent actual filtering and not a filter name
                    strRet = "";
                    break;
                default:
                    strRet = "";
                    break;
            }
            return strRet;
        }

        /// <summary>
        /// Invariant culture keeps the digits and separators fixed. "zzz" writes the offset as
        /// ±hh:mm, so a time in a zone two hours ahead ends in "+02:00", with milliseconds always
        /// as three digits.
        /// </summary>
        public static string ToRfc3339String(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz",
                System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Builds a "name=value" term with the casing ApplyCalendarFilter matches: "timemax"
        /// becomes "timeMax=…". Unknown names become a free-text "q=" term, so ("location", "rome")
        /// gives "q=rome".
        /// </summary>
        public static string ToCalFilterString(string filterName, string filterVal) {
            string strRet = "";
            switch (filterName.ToLower()) {
                case "q":
                case "querystring":
                    strRet = "q=" + filterVal;
                    break;
                case "timemax":
                    strRet = "timeMax=" + filterVal;
                    break;
                case "timemin":
                    strRet = "timeMin=" + filterVal;
                    break;
                case "updatedmin":
                    strRet = "updatedMin=" + filterVal;
                    break;
                default:
                    strRet = "q=" + filterVal;
                    break;
            }
            return strRet;
        }

        /// <summary>
        /// Date-valued names are parsed with the current culture and rewritten as RFC 3339; a value
        /// that does not parse throws into FilterByField's catch. The show* flags are passed
        /// through as given. Unknown names give "", which FilterByField drops.
        /// </summary>
        public static string ToTaskFilterString(string filterName, string filterVal) {
            string strRet = "";
            switch (filterName.ToLower()) {
                case "completedmax":
                    strRet = "completedMax=" + ToRfc3339String(Convert.ToDateTime(filterVal));
                    break;
                case "completedmin":
                    strRet = "completedMin=" + ToRfc3339String(Convert.ToDateTime(filterVal));
                    break;
                case "duemax":
                    strRet = "dueMax=" + ToRfc3339String(Convert.ToDateTime(filterVal));
                    break;
                case "duemin":
                    strRet = "dueMin=" + ToRfc3339String(Convert.ToDateTime(filterVal));
                    break;
                case "showcompleted":
                    strRet = "showCompleted=" + filterVal;
                    break;
                case "showdeleted":
                    strRet = "showDeleted=" + filterVal;
                    break;
                case "showhidden":
                    strRet = "showHidden=" + filterVal;
                    break;
                case "updatedmin":
                    strRet = "updatedMin=" + ToRfc3339String(Convert.ToDateTime(filterVal));
                    break;
                default:
                    strRet = "";
                    break;
            }
            return strRet;
        }

        /// <summary>
        /// Adds in-memory data to the current mail record. The record is cast to MailMessage, so
        /// only a record from NewRecord works; a fetched Message makes the cast throw and the catch
        /// returns false. Credentials are not checked here, and a null record type also ends in the
        /// catch.
        /// </summary>
        public bool AddAttachment(byte[] attachData, string fileName, bool isCompressed) {
            bool bRet = true;

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    bRet = mailHandler.AddAttachment((MailMessage)m_objCurrentRecord, attachData, fileName, isCompressed);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    bRet = false;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception getting the attachment count", GMErrors.General, e.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Adds a file from disk as an attachment, but only while the current mail record is still
        /// new (m_bNewRecord). Any other record type gets -16007.
        /// </summary>
        public bool AddAttachment(string filePath, string fileName) {
            bool bRet = true;

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    if (m_bNewRecord) {
                        bRet = mailHandler.AddAttachment((MailMessage)m_objCurrentRecord, filePath, fileName);
                    }
                    else {
                        lastError.SetError("This function is only available when creating a new mail record.", -16007, "");
                        bRet = false;
                    }
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    bRet = false;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception getting the attachment count", GMErrors.General, e.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Counts attachments on a fetched mail Message; -1 means a non-mail record or an
        /// exception. A draft MailMessage fails the cast and ends in the catch.
        /// </summary>
        public int GetAttachmentCount() {
            int iCount = -1;

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    iCount = mailHandler.GetAttachmentCount((Message)m_objCurrentRecord);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            } catch (Exception e) {
                lastError.SetError("Exception getting the attachment count", GMErrors.General, e.Message);
                iCount = -1;
            }
            return iCount;
        }

        /// <summary>
        /// For non-mail records the result is "" with -16007 recorded; only exceptions give
        /// "!!ERROR!!".
        /// </summary>
        public string GetAttachmentName(int index) {
            string strRet = "";

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    strRet = mailHandler.GetAttachmentName((Message)m_objCurrentRecord, index);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception getting the attachment name", GMErrors.General, e.Message);
                strRet = "!!ERROR!!";
            }
            return strRet;
        }

        /// <summary>
        /// Same rules as GetAttachmentName: the index goes straight to the mail helper, and
        /// non-mail records give "" with an error recorded.
        /// </summary>
        public string GetAttachmentCID(int index) {
            string strRet = "";

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    strRet = mailHandler.GetAttachmentContentID((Message)m_objCurrentRecord, index);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception getting the attachment content ID", GMErrors.General, e.Message);
                strRet = "!!ERROR!!";
            }
            return strRet;
        }

        /// <summary>
        /// Returns the attachment's bytes, or null. fileName is passed by reference, so the mail
        /// helper can write the attachment's name back to the caller.
        /// </summary>
        public byte[] SaveAttachmentToContainer(int index, ref string fileName) {
            byte[] container = null;

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    container = mailHandler.GetAttachmentData((Message)m_objCurrentRecord, index, ref fileName);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception saving the attachment to container data", GMErrors.General, e.Message);
                container = null;
            }
            return container;
        }

        /// <summary>
        /// Writes one attachment of the current fetched message to filePath through the mail
        /// helper, copying the helper's error when it returns false.
        /// </summary>
        public bool SaveAttachmentToFile(string filePath, int index) {
            bool bRet = true;

            lastError.ClearError();
            try {
                if (m_strRecordType.ToLower() == "mail") {
                    bRet = mailHandler.SaveAttachmentToFile((Message)m_objCurrentRecord, filePath, index);
                    if (!bRet)
                        lastError.SetError(mailHandler.lastError);
                }
                else {
                    lastError.SetError("No mail record currently opened.", -16007, "");
                    bRet = false;
                }
            }
            catch (Exception e) {
                lastError.SetError("Exception saving the attachment to container data", GMErrors.General, e.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Sends a message directly, without touching the current folder or record.
        /// Semicolon-separated recipient and attachment lists go into a System.Net.Mail message,
        /// which MimeKit converts to MIME text. The mail helper encodes that text for the Raw
        /// field, and a fresh GmailService sends it.
        /// </summary>
        public bool SendMail(string to, string cc, string bcc, string subject, string body, string attachments, string format) {
            bool bRet = false;
            
            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return bRet;
                }
                // Only To is required; empty or null Cc, Bcc and attachments are skipped.
                if (to == null || to == "") {
                    lastError.SetError("To email address cannot be blank or empty.", -4, "SendEmail");
                    return false;
                }

                // Disposing the message closes the attachment files it opened.
                using System.Net.Mail.MailMessage message = new MailMessage();

                // Each piece becomes one address. An empty piece, for example from a trailing ";",
                // is passed to MailAddressCollection.Add, which throws, and the catch returns
                // false.
                string[] toAddresses = to.Split(';');
                foreach (string toAddress in toAddresses) {
                    message.To.Add(toAddress);
                }
                if (cc != null && cc != "") {
                    string[] ccAddresses = cc.Split(';');
                    foreach (string ccAddress in ccAddresses) {
                        message.CC.Add(ccAddress);
                    }
                }
                if (bcc != null && bcc != "") {
                    string[] bccAddresses = bcc.Split(';');
                    foreach (string bccAddress in bccAddresses) {
                        message.Bcc.Add(bccAddress);
                    }
                }

                message.Subject = subject;
                message.Body = body;
                if (format != null) {
                    // Exact, case-sensitive match: only "Rich Text" or "HTML" give an HTML body,
                    // and everything else, including null, sends plain text.
                    if (format == "Rich Text" || format == "HTML")
                        message.IsBodyHtml = true;
                    else
                        message.IsBodyHtml = false;
                }
                else
                    message.IsBodyHtml = false;
                if (attachments != null && attachments != "") {
                    List<string> attachmentFiles = new List<string>(attachments.Split(';'));
                    foreach (string file in attachmentFiles) {
                        // Each path is opened as a file attachment, so a missing file throws and
                        // nothing is sent.
                        message.Attachments.Add(new Attachment(file));
                    }
                }

                MimeMessage mimeMessage = MimeMessage.CreateFromMailMessage(message);
                string mimeStr = mimeMessage.ToString();
                string finalStr = mailHandler.Encode(mimeStr);
                var final = new Google.Apis.Gmail.v1.Data.Message {
                    Raw = finalStr
                };

                var service = new GmailService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });

                // "me" stands for the authenticated user in the Gmail API.
                var request = service.Users.Messages.Send(final, "me");
                var response = request.Execute();
                bRet = true;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "SendMail");
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Inserts an event into the authenticated user's primary calendar, outside the folder and
        /// record state, and returns its id or "!!ERROR!!". Empty strings leave a field unset.
        /// Start and end are parsed with the current culture as timed values, and a bad date throws
        /// into the catch.
        /// </summary>
        public string CreateAppointment(string start, string end, string subject, string body, string location, bool reminder) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }

                Event evnt = new Event();
                if (start != "") {
                    var startDateTime = new EventDateTime();
                    startDateTime.DateTime = Convert.ToDateTime(start);
                    evnt.Start = startDateTime;
                }
                if (end != "") {
                    var endDateTime = new EventDateTime();
                    endDateTime.DateTime = Convert.ToDateTime(end);
                    evnt.End = endDateTime;
                }
                if (subject != "") {
                    evnt.Summary = subject;
                }
                if (body != "") {
                    evnt.Description = body;
                }
                if (location != "") {
                    evnt.Location = location;
                }
                // A reminder replaces the calendar defaults with a single popup 15 minutes before
                // the start.
                if (reminder) {
                    var rem = new Google.Apis.Calendar.v3.Data.EventReminder();
                    rem.Minutes = 15;
                    rem.Method = "popup";
                    evnt.Reminders = new Event.RemindersData();
                    evnt.Reminders.Overrides = new List<EventReminder>();
                    evnt.Reminders.Overrides.Add(rem);
                    evnt.Reminders.UseDefault = false;
                }

                var service = new CalendarService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                var request = service.Events.Insert(evnt, "primary");
                Event response = request.Execute();
                strRet = response.Id;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "CreateEvent");
                strRet = "!!ERROR!!";
            }
            return strRet;
        }

        /// <summary>
        /// Creates a contact through a fresh People service and returns its resource name. The
        /// first name is required. Every other non-empty argument becomes a single entry typed
        /// "work", and the address is stored as formatted text.
        /// </summary>
        public string CreateContact(string firstname, string lastname, string company, string email, string phone, string website, string address) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }
                if (firstname == "") {
                    lastError.SetError("Names cannot be blank.", -1000, "");
                    return "!!ERROR!!";
                }

                Person person = new Person();
                var name = new Name();
                name.GivenName = firstname;
                person.Names = new List<Name>() { name };
                if (lastname != "") { 
                    person.Names[0].FamilyName = lastname; 
                }
                if (company != "") {
                    person.Organizations = new List<Organization>(){new Organization() { Name = company, Type = "work" }};
                }
                if (email != "") {
                    person.EmailAddresses = new List<EmailAddress>(){new EmailAddress() { Value = email, Type = "work" }};
                }
                if (phone != "") {
                    person.PhoneNumbers = new List<PhoneNumber>(){new PhoneNumber() { Value = phone, Type = "work" }};
                }
                if (website != "") {
                    person.Urls = new List<Google.Apis.PeopleService.v1.Data.Url>() {new Google.Apis.PeopleService.v1.Data.Url() {Value = website, Type = "work"}};
                }
                if (address != "") {
                    person.Addresses = new List<Google.Apis.PeopleService.v1.Data.Address>(){new Google.Apis.PeopleService.v1.Data.Address() {FormattedValue = address, Type = "work"}};
                }

                var service = new PeopleServiceService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                var request = service.People.CreateContact(person);
                var response = request.Execute();
                strRet = response.ResourceName;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "CreateContact");
                strRet = "!!ERROR!!";
            }
            return strRet;
        }

        public string CreateTask(string due, string subject, string body) {
            string strRet = "";

            ClearError();
            try {
                if (!IsAuthenticated()) {
                    lastError.SetError("System not authenticated. Please authenticate with Google before proceeding.", -16001, "");
                    return "!!ERROR!!";
                }
                if (due == "") {
                    lastError.SetError("Due date cannot be blank or empty.", -1000, "");
                    return "!!ERROR!!";
                }

                Task tsk = new Task();
                tsk.Due = Convert.ToDateTime(due);
                if (subject != "") {
                    tsk.Title = subject;
                }
                if (body != "") {
                    tsk.Notes = body;
                }
                tsk.Status = "needsAction";

                var service = new TasksService(new BaseClientService.Initializer() {
                    HttpClientInitializer = authHandler.Credentials,
                    ApplicationName = AppName
                });
                var request = service.Tasks.Insert(tsk, "@default");
                var response = request.Execute();
                strRet = response.Id;
            }
            catch (Exception e) {
                lastError.SetError("Exception: " + e.Message, GMErrors.General, "CreateTask");
                strRet = "!!ERROR!!";
            }
            return strRet;
        }

        /// <summary>
        /// Formats the shared error as "Message: …\r\nCode: …", adding an "Extended: …" line only
        /// when extended text is present. It does not clear the error, so repeated calls give the
        /// same text until the next call clears it.
        /// </summary>
        public string GetLastError() {
            string strRet = string.Format("Message: {0}\r\nCode: {1}", lastError.Error, lastError.Code);
            if (lastError.ExtendedError != "")
                strRet = string.Format("{0}\r\nExtended: {1}", strRet, lastError.ExtendedError);
            return strRet;
        }

        /// <summary>
        /// Checks only that the auth helper holds a credentials object; token validity is left to
        /// the API calls, which fail into each method's catch.
        /// </summary>
        private bool IsAuthenticated() {
            bool bRet = false;

            if (authHandler.Credentials == null) {
                bRet = false;

            }
            else {
                bRet = true;
            }

            return bRet;
        }
    }
}
