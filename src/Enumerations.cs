namespace HABGSync
{
    //***************************************
    //WARNING WARNING WARNING WARNING WARNING
    //Do not change these values, we are talking to an agreed upon protocol
    //with a legacy piece (Orginal HandyApp)
    //***************************************


    enum HandyCommands
    {
        GetAll = 0,
        DeleteAll, //1
        GetCategories, //2
        DeleteAllCategories,//3
        AddCategories,//4
        AddContacts,//5
        GetModDel, //6
        DeleteContacts, //7
        UpdateContacts//8
        
    }

    enum LogLevels
    {
        Standard,
        Detailed
    }

    public enum PhoneTypes
    {
        Home,
        GoogleVoice,
        HomeFax,
        Work,
        Main,
        WorkFax,
        Mobile,
        Other,
        Pager,
        /// <summary>
        /// NotSet is 15, leaving 9 to 14 unused. The members above rely on their implicit
        /// positions.
        /// </summary>
        NotSet=15
    }

    public enum EmailTypes
    {
        Home,
        Work,
        Other
    }

    public enum PostalAddressTypes
    {
        Home,
        Work,
        Other
    }


    public enum PhotoStates
    {
        NoPhoto,
        JPEGPhoto,
        PhotosNotSupported,
        UnknownPhotoStatus
    }

    //used for parameters form GUI
    enum RunTypes
    {
        /// <summary>
        /// Parsed from the last command file line: 0 is manual, 1 is automatic.
        /// </summary>
        RUNTYPE_MANUAL,
        RUNTYPE_AUTO
    }

    //used for parameters form GUI
    enum SyncTypes
    {
        GSYNC_2WAY,
        GSYNC_H2G,
        GSYNC_G2H
    }

}
