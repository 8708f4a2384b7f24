/*
 * Wraps a Google Drive client built from a user's OAuth credential, and records failures in the
 * shared lastError object for callers to read after a false or null result. SetService creates or
 * clears the DriveService client. The folder and file fields carry state between calls, and
 * GetCurrentFolder reads the current folder from them.
 */
using System.Collections.Generic;
using System;

using System.IO;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Drive.v3;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Drive.v3.Data;

namespace DaldaLio
{
    class GMDrive
    {
        /// <summary>
        /// Starts as "Success" with code 0; methods overwrite it through SetError when they fail,
        /// and nothing in this class clears it, so it can still hold an earlier failure after a
        /// later call succeeds.
        /// </summary>
        public GMError lastError;
        /// <summary>
        /// Null until SetService receives a credential, and reset to null when SetService is given
        /// a null credential.
        /// </summary>
        DriveService service;
        FileList m_currentFolderParent;
        FileList m_currentFolder;
        public Google.Apis.Drive.v3.Data.File m_currentFile;
        FileList m_currentFiles;

        public GMDrive()
        {
            lastError = new GMError();
            service = null;
        }

        /// <summary>
        /// A null credential detaches the client and still returns true. Otherwise the credential
        /// becomes the HTTP client initializer, so the client's requests are authorised with that
        /// user's OAuth token, and AppName is set as the client's application name.
        /// </summary>
        public bool SetService(UserCredential credentials, string AppName)
        {
            try
            {
                if (credentials == null)
                {
                    service = null;
                    return true;
                }
                service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = AppName,
                });

                if (service == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace and leaves lastError untouched, so
                // callers must catch construction failures themselves rather than read lastError.
                throw;
            }
        }

        public IList<FileList> GetFolderList()
        {
            IList<FileList> folderList = null;
            return folderList;
        }

        public IList<Google.Apis.Drive.v3.Data.File> GetRecordList(FileList filelist)
        {
            IList<Google.Apis.Drive.v3.Data.File> recordList = null;
            return recordList;
        }

        public int GetCount(FileList folder)
        {
            int count = -1;
            return count;
        }

        public string GetFolderProperty(FileList folder, string propName)
        {
            string retVal = "";
            return retVal;
        }

        public FileList OpenFolder(string folderID)
        {
            FileList folder = null;
            return folder;
        }

        public bool ClearDeletedRecords()
        {
            bool success = false;

            try
            {
                // Records code -16006 while success stays false, so the caller always gets false
                // and finds the message in lastError.
                lastError.SetError("Clearing deleted records is not supported for Calendar folders.", -16006, "");
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception clearing deleted records.", GMErrors.General, ex.Message);
            }

            return success;
        }

        public bool NewFolder(FileList folder, string folderName)
        {
            bool success = false;

            try
            {
                success = true;
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new folder", GMErrors.General, ex.Message);
            }

            return success;
        }

        /// <summary>
        /// When no folder is held, records a General (-400) error and returns null, so callers must
        /// check for null before using the result.
        /// </summary>
        public FileList GetCurrentFolder()
        {
            if (m_currentFolder == null)
            {
                lastError.SetError("No current calendar in memory.", GMErrors.General, "");
                return null;
            }
            return m_currentFolder;
        }

        public Google.Apis.Drive.v3.Data.File OpenRecord(string recordID)
        {
            Google.Apis.Drive.v3.Data.File record = null;
            return record;
        }

        /// <summary>
        /// Builds an empty Drive file metadata object in memory only; nothing is sent to Drive
        /// here. If construction throws, records a General error with the exception text as the
        /// extended message and returns null.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File NewRecord()
        {
            Google.Apis.Drive.v3.Data.File record = null;
            try
            {
                record = new Google.Apis.Drive.v3.Data.File();
            }
            catch (Exception ex)
            {
                lastError.SetError("Exception creating a new record", GMErrors.General, ex.Message);
                return null;
            }
            return record;
        }


        public bool RecordExists(String recordID)
        {
            bool exists = false;
            return exists;
        }

        public bool DeleteRecord(string recordID, bool bPermanent)
        {
            bool success = false;
            return success;
        }

        public string SaveRecord(Google.Apis.Drive.v3.Data.File file, string parentID, string optParams, bool newRecord)
        {
            string retVal = "!!ERROR!!";

            return retVal;
        }

        public bool SetFieldData(Google.Apis.Drive.v3.Data.File file, string field, string value)
        {
            bool success = true;

            return success;
        }

        public string GetFieldData(Google.Apis.Drive.v3.Data.File file, string field)
        {
            string retStr = "";

            return retStr;
        }
    }
}
