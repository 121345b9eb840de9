using System;



namespace HABGSync
{
    class Constants
    {
        //this is also hardcoded into HandyAddressBook - don't change!
        public const string szHandyClientAppName = "Handy Address Book";
        public const string szGSyncAppName = "Handy Address Book Sync to Google";

        //this is also hardcoded into HandyAddressBook - don't change
        public const Int32 WM_HANDYGETDATA = 1024 + 10;

        //this is also hardcoded into HandyAddressBook - don't change
            //to start Google Sync normally
        public const Int32 REQD_PGM_ARGUMENT = 972;

            //to start Google Sync in "hidden" mode - if fatal sync errors are encountered, will open log file to see
        public const Int32 REQD_PGM_ARGUMENT_HIDDEN = 971;

        //Google generally will allow posting 100 items in a batch at a time
        public const Int32 MAXGOOGLEBATCHTRANS = 100;
         
        public const int VERSION = 1;

        //this is also hardcoded into HandyAddressBook - don't change!
        public const string szGoogleIDPrefix = "https";

    }
}
