using System;

namespace DaldaLio
{
    /// <summary>
    /// Error state shared by the modules. Code 0 with "Success" means no error, and negative codes
    /// mark failures.
    /// </summary>
    class GMError
    {
        string errorString;
        int errorCode;
        string errorExtString;

        // error string
        public String Error
        {
            get { return errorString; }
            set {  errorString = value;  }
        }

        // integer error code
        public int Code
        {
            get { return errorCode; }
            set { errorCode = value; }
        }

        // extended error string that is sometimes generated
        // by the Google API
        public string ExtendedError
        {
            get { return errorExtString; }
            set { errorExtString = value; }
        }

        /// <summary>
        /// Starts in the same no-error state that ClearError restores.
        /// </summary>
        public GMError()
        {
            errorString = "Success";
            errorCode = 0;
            errorExtString = "";
        }

        public void ClearError()
        {
            errorString = "Success";
            errorCode = 0;
            errorExtString = "";
        }

        public void SetError(string msg, int code, string ext = "")
        {
            errorString = msg;
            errorCode = code;
            errorExtString = ext;
        }

        /// <summary>
        /// Copies the three fields by value. Later changes to the source object do not reach this
        /// one.
        /// </summary>
        public void SetError(GMError error)
        {
            errorString = error.Error;
            errorCode = error.Code;
            errorExtString = error.ExtendedError;
        }

        /// <summary>
        /// The codes that GMTask passes, with the values the other modules use for the same cases.
        /// </summary>
        public static class Fail
        {
            public const int ERR_FIELDNAMEUNKNOWN = -16014;
            public const int ERR_FIELDREADERROR = -16013;
            public const int ERR_RECORDNOTFOUND = -16003;
            public const int NET_EWS_APPERROR = -400;
        }
    }

    /// <summary>
    /// Named error codes shared by the modules. Some values carry more than one name.
    /// </summary>
    static class GMErrors
    {
        public const int UserIDUnspecified = -16008;
        public const int General = -400;
        public const int EventWriteFail = -16003;
        public const int InvalidFieldName = -16014;
        public const int ReadOnlyField = -16013;
        public const int RecordIDNotInFolder = -16003;
        public const int GENERAL_ERROR = -400;
        public const int INVALID_PARAM = -16014;
        public const int READONLY_PROPERTY = -16013;
        public const int FOLDER_NOT_EXIST = -16003;
    }
}
