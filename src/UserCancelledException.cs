/*
 * Thrown by SyncWorker's progress setters once a stop is requested.
 */
using System;

namespace HABGSync
{
    public class UserCancelledException : ApplicationException
    {
        public UserCancelledException(string msg)
            : base(msg)
        {

        }
    }
}
