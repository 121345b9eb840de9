using System;
using System.Collections.Generic;
using Google;
using Google.Apis.PeopleService.v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Threading;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Util;
using System.Threading.Tasks;
using System.IO;
using System.Net;

namespace HABGSync
{
    class GoogleServer
    {
        // OAuth2 ID and secret for Google API login to PeopleService
        static string clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        static string clientSecret = "YOUR_CLIENT_SECRET";

        // OAUTH2 Login flags
        private bool bLoggedIn = false;
        private PeopleServiceService pss = null;

        // Contact Person fields that we'll request in each read from Google (see https://developers.google.com/people/api/rest/v1/people.connections/list#personfield for details)
        static string readpersonfields = "names,emailAddresses,urls,addresses,phoneNumbers,biographies,memberships,imClients,organizations,photos,metadata";
        /// <summary>
        /// Photos and metadata are read but never written, because photos use their own requests.
        /// </summary>
        static string updatepersonfields = "names,emailAddresses,urls,addresses,phoneNumbers,biographies,memberships,imClients,organizations";

        // Time of last sync with the server
        DateTime m_synctime;
        bool m_setsynctime;
        /// <summary>
        /// Reading SyncTime before it is set throws, so callers check IsSyncTimeSet first.
        /// </summary>
        public DateTime SyncTime
        {
            get
            {
                if (!m_setsynctime)
                {
                    throw new ApplicationException("Attempted to get current Google sync time, without setting it.");
                }
                return m_synctime;
            }
            set
            {
                m_setsynctime = true;
                m_synctime = value;
            }
        }

        public bool IsSyncTimeSet
        {
            get { return m_setsynctime; }
        }

        // Sync token that we'll use to find just new or changed contacts.
        string m_synctoken = "";
        bool m_setsynctoken = true;
        /// <summary>
        /// SyncToken starts set to an empty string, which RefreshSyncToken_PAPI and
        /// GetModDelContacts_PAPI treat as needing a full read.
        /// </summary>
        public string SyncToken
        {
            get
            {
                if (!m_setsynctoken)
                {
                    throw new ApplicationException("Attempted to get current Google sync token, without setting it.");
                }
                return m_synctoken;
            }
            set
            {
                m_setsynctoken = true;
                m_synctoken = value;
            }
        }

        // Login credentials.  Our sources get this by calling our parent's GetCredentials method
        private string username = "";
        private string password = "";

        // Dictionary of native user contact groups, with Google resource names as values
        // and Google Names as keys
        Dictionary<string, string> m_usergroups = new Dictionary<string,string>();
        // Dictionary of user contact groups, with Google Names as values and Google
        // resource names as keys
        Dictionary<string, string> m_usergroupsbyID = new Dictionary<string, string>();
        // Dictionary of system contact groups, with Google resource names as values
        // and Google Names as keys
        Dictionary<string, string> m_systemgroups = new Dictionary<string, string>();
        // Dictionary of system contact groups, with Google Names as values and Google
        // resource names as keys
        Dictionary<string, string> m_systemgroupsbyID = new Dictionary<string, string>();

        // Flag for photos being uploaded
        bool m_addedphoto;

        public GoogleServer(string user, string pass)
        {
            username = user;
            password = pass;
        }

        // Login and get a PeopleService API object if needed & possible
        private async Task Login()
        {
            if (bLoggedIn)
            {
                return;
            }

            // The cached token under this folder is reused per username, so the browser sign-in is
            // only needed when it is missing or rejected.
            UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                         new ClientSecrets
                         {
                             ClientId = clientId,
                             ClientSecret = clientSecret
                         },
                         new[] { PeopleServiceService.Scope.Contacts },
                         username,
                         CancellationToken.None,
                         new FileDataStore("Handy Address Book\\GSync")
                         );

            pss = new PeopleServiceService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = string.Format("CallaZo-{0}-v{1}", Constants.szGSyncAppName, Constants.VERSION),
                // Empty by default; set, it points the service at another address.
                BaseUri = string.IsNullOrEmpty(Properties.Settings.Default.PeopleApiBaseUri) ? null : Properties.Settings.Default.PeopleApiBaseUri
            });

            // Set before reading groups. GetGroupIDs_PAPI calls Login when not logged in, so this
            // order keeps the two from calling each other again.
            bLoggedIn = true;

            // Immediately get the user and system group mappings while we're logged in and can
            GetGroupIDs_PAPI();
        }

        // Return all user and system groups from Google and built mappings for use later
        // in reading and pushing changes
        private void GetGroupIDs_PAPI()
        {
            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            m_usergroups.Clear();
            m_systemgroups.Clear();
            m_usergroupsbyID.Clear();
            m_systemgroupsbyID.Clear();

            // Get all the contact groups we have

            ContactGroupsResource.ListRequest request = new ContactGroupsResource(pss).List();
            // A null page token starts from the first page. Each page returns at most 30 groups.
            request.SyncToken = null;
            request.PageToken = null;
            request.PageSize = 30;

            // loop through pages of results, with each call returning at most PageSize results at once (not more than 1000 anyway)
            ListContactGroupsResponse response = request.Execute();
            while (response != null)
            {
                // Handle the number of groups that came back
                if (response.ContactGroups != null && response.ContactGroups.Count > 0)
                {
                    // Reported counts are cumulative: this page plus groups already mapped from
                    // earlier pages.
                    SyncWorker.OurLogger.Log(string.Format("Read {0} groups from Google", response.ContactGroups.Count + m_usergroups.Count + m_systemgroups.Count), LogLevels.Detailed);

                    // Add the new groups into our two mapping dictionaries
                    foreach (ContactGroup g in response.ContactGroups)
                    {
                        // Groups missing a name, type or resource name are ignored, and types
                        // other than user and system groups are skipped.
                        if (!string.IsNullOrEmpty(g.Name) && !string.IsNullOrEmpty(g.GroupType) && !string.IsNullOrEmpty(g.ResourceName))
                        {
                            if (g.GroupType == "USER_CONTACT_GROUP")
                            {
                                try
                                {
                                    // Duplicate user group names keep the first resource name in
                                    // the name map, while every resource name still maps back to
                                    // its name. A duplicate system group name would throw instead.
                                    m_usergroups.Add(g.Name, g.ResourceName);
                                }
                                catch (ArgumentException)
                                {
                                    // These are just write without read user groups APPARENTLY, but we'll still add this group to the ID mappings below
                                    // This duplicate exists in m_usergroupsbyID

                                    string strIgnored = string.Format("Ignoring duplicate group ({0}) from Google", g.Name);

                                    SyncWorker.OurLogger.Log(strIgnored, LogLevels.Detailed);
                                }

                                m_usergroupsbyID.Add(g.ResourceName, g.Name);

                                SyncWorker.OurLogger.Log(string.Format("Read user group \"{0}\" from Google", g.Name), LogLevels.Detailed);

                            }
                            else if (g.GroupType == "SYSTEM_CONTACT_GROUP")
                            {
                                m_systemgroups.Add(g.Name, g.ResourceName);
                                m_systemgroupsbyID.Add(g.ResourceName, g.Name);

                                SyncWorker.OurLogger.Log(string.Format("Read system group \"{0}\" from Google", g.Name), LogLevels.Detailed);
                            }
                        }
                    }                   
                }

                // Repeat if we've got another page of results to ask for
                if (response.NextPageToken == null)
                {
                    break;
                }
                request.PageToken = response.NextPageToken;
                if (response.ContactGroups!=null)
                {
                    response.ContactGroups.Clear();
                }

                response = request.Execute();

            }
        }

        // Converts our CommonContact into the format Google accepts
        // NOTE: Start by cloning existing Google contact, just because
        //       The write API doesn't support any of the additional fields this API does ... need to not delete
        //       these unrelated properties
        private Person ConvertCommon2GooglePerson(Person pexisting, CommonContact cmncontact, bool bForceIntoMyContacts)
        {
            // Log the full input contact
            SyncWorker.OurLogger.LogCommonContact(cmncontact, LogLevels.Detailed);

            Person p;
            bool bClonedPerson;
            if (pexisting != null)
            {
                p = pexisting;
                bClonedPerson = true;
            }
            else
            {
                p = new Person();
                bClonedPerson = false;
            }
            // Names ; you can assume every contact has a Name.  Expects one entry in the list of Names.
            p.Names = new List<Name>();
            p.Names.Add(new Name
            {
                FamilyName = cmncontact.LastName,
                MiddleName = cmncontact.MiddleName,
                GivenName = cmncontact.FirstName
                
            });
            string strMapping;

            // EmailAddresses (3 max)
            if (bClonedPerson && p.EmailAddresses!=null)
            {
                for (int i = 0; i < p.EmailAddresses.Count; i++)
                {
                    EmailAddress e = p.EmailAddresses[i];
                    if (e.Metadata != null)
                    {
                        e.Metadata.Primary = false;
                    }

                    if (e.Type == "home" || e.Type == "work" || e.Type == "other")
                    {
                        p.EmailAddresses.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (!string.IsNullOrEmpty(cmncontact.EmailHome))
            {
                if (p.EmailAddresses == null)
                {
                    p.EmailAddresses = new List<EmailAddress>();
                }
                EmailAddress ea = new EmailAddress { Type = "home", Value = cmncontact.EmailHome };
                // Metadata is created only when needed so that the primary flag can be set.
                if (cmncontact.PrimaryEmail == EmailTypes.Home)
                {
                    if (ea.Metadata == null)
                    {
                        ea.Metadata = new FieldMetadata();
                    }
                    ea.Metadata.Primary = true;
                }
                p.EmailAddresses.Add(ea);
            }

            if (!string.IsNullOrEmpty(cmncontact.EmailWork))
            {
                if (p.EmailAddresses == null)
                {
                    p.EmailAddresses = new List<EmailAddress>();
                }
                EmailAddress ea = new EmailAddress { Type = "work", Value = cmncontact.EmailWork };
                if (cmncontact.PrimaryEmail == EmailTypes.Work)
                {
                    if (ea.Metadata == null)
                    {
                        ea.Metadata = new FieldMetadata();
                    }
                    ea.Metadata.Primary = true;
                }
                p.EmailAddresses.Add(ea);
            }

            if (!string.IsNullOrEmpty(cmncontact.EmailOther))
            {
                if (p.EmailAddresses == null)
                {
                    p.EmailAddresses = new List<EmailAddress>();
                }
                EmailAddress ea = new EmailAddress { Type = "other", Value = cmncontact.EmailOther };
                if (cmncontact.PrimaryEmail == EmailTypes.Other)
                {
                    if (ea.Metadata == null)
                    {
                        ea.Metadata = new FieldMetadata();
                    }
                    ea.Metadata.Primary = true;
                }
                p.EmailAddresses.Add(ea);
            }

            // Urls (only uses homePage (1) 
            if (bClonedPerson && p.Urls != null)
            {
                for (int i = 0; i < p.Urls.Count; i++)
                {
                    if (p.Urls[i].Metadata != null)
                    {
                        p.Urls[i].Metadata.Primary = false;
                    }

                    if (p.Urls[i].Type == "homePage")
                    {
                        p.Urls.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (!string.IsNullOrEmpty(cmncontact.Website))
            {
                if (p.Urls == null)
                {
                    p.Urls = new List<Url>();
                }
                Url u = new Url { Type = "homePage", Value = cmncontact.Website };
                if (u.Metadata == null)
                {
                    u.Metadata = new FieldMetadata();
                }
                // A single homePage URL is always written as primary.
                u.Metadata.Primary = true;  // Always the case if only one URL
                p.Urls.Add(u);
            }

            // Addresses (3 max)
            if (bClonedPerson && p.Addresses != null)
            {
                for (int i = 0; i < p.Addresses.Count; i++)
                {
                    if (p.Addresses[i].Metadata != null)
                    {
                        p.Addresses[i].Metadata.Primary = false;
                    }

                    if (p.Addresses[i].Type == "home" || p.Addresses[i].Type == "work" || p.Addresses[i].Type == "other")
                    {
                        p.Addresses.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Slot 0 is home, 1 is work and 2 is other. A slot is written only when its formatted
            // address is non-empty, even if street or city are set.
            for (int i = 0; i < 3; i++)
            {
                if (!string.IsNullOrEmpty(cmncontact.FormattedAddress[i]))
                {
                    if (p.Addresses == null)
                    {
                        p.Addresses = new List<Address>();
                    }
                    Address a = new Address();
                    a.StreetAddress = cmncontact.StreetAddress[i];
                    a.City = cmncontact.CityAddress[i];
                    a.Region = cmncontact.StateAddress[i];
                    a.PostalCode = cmncontact.ZipCodeAddress[i];
                    a.Country = cmncontact.CountryAddress[i];
                    a.FormattedValue = cmncontact.FormattedAddress[i];
                    if (a.Metadata == null)
                    {
                        a.Metadata = new FieldMetadata();
                    }

                    if (i == 0 && cmncontact.PrimaryAddress == PostalAddressTypes.Home)
                    {
                        a.Metadata.Primary = true;
                    }
                    if (i == 1 && cmncontact.PrimaryAddress == PostalAddressTypes.Work)
                    {
                        a.Metadata.Primary = true;
                    }
                    if (i == 2 && cmncontact.PrimaryAddress == PostalAddressTypes.Other)
                    {
                        a.Metadata.Primary = true;
                    }

                    if (i == 0)
                    {
                        a.Type = "home";
                    }
                    if (i == 1)
                    {
                        a.Type = "work";
                    }
                    if (i == 2)
                    {
                        a.Type = "other";
                    }

                    p.Addresses.Add(a);
                }
            }

            // PhoneNumbers (up to 9)
            if (bClonedPerson && p.PhoneNumbers != null)
            {
                for (int i = 0; i < p.PhoneNumbers.Count; i++)
                {
                    if (p.PhoneNumbers[i].Metadata != null)
                    {
                        p.PhoneNumbers[i].Metadata.Primary = false;
                    }
                    // Removes exactly the nine phone types written below. Phones of other types
                    // stay on a cloned person.
                    if (p.PhoneNumbers[i].Type == "home" || p.PhoneNumbers[i].Type == "work" || p.PhoneNumbers[i].Type == "mobile" || p.PhoneNumbers[i].Type == "homeFax" || p.PhoneNumbers[i].Type == "workFax" || p.PhoneNumbers[i].Type == "pager" || p.PhoneNumbers[i].Type == "other" || p.PhoneNumbers[i].Type == "main" || p.PhoneNumbers[i].Type == "googleVoice")
                    {
                        p.PhoneNumbers.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneHome))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "home", Value = cmncontact.PhoneHome };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Home)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneWork))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "work", Value = cmncontact.PhoneWork };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Work)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneMobile))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "mobile", Value = cmncontact.PhoneMobile };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Mobile)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneHomeFax))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "homeFax", Value = cmncontact.PhoneHomeFax };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.HomeFax)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneWorkFax))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "workFax", Value = cmncontact.PhoneWorkFax };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.WorkFax)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhonePager))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "pager", Value = cmncontact.PhonePager };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Pager)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneOther))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "other", Value = cmncontact.PhoneOther };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Other)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneGoogleVoice))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "googleVoice", Value = cmncontact.PhoneGoogleVoice };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.GoogleVoice)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            if (!string.IsNullOrEmpty(cmncontact.PhoneMain))
            {
                if (p.PhoneNumbers == null)
                {
                    p.PhoneNumbers = new List<PhoneNumber>();
                }
                PhoneNumber pn = new PhoneNumber { Type = "main", Value = cmncontact.PhoneMain };
                if (pn.Metadata == null)
                {
                    pn.Metadata = new FieldMetadata();
                }
                if (cmncontact.PrimaryPhone == PhoneTypes.Main)
                {
                    pn.Metadata.Primary = true;
                }
                p.PhoneNumbers.Add(pn);
            }

            // Biographies (only plain text version (1) supported here at the moment from what I can tell ... could it be more like a web page and not support plain text writes?)
            if (string.IsNullOrEmpty(cmncontact.Notes))
            {
                p.Biographies = null;
            }
            else
            {
                if (p.Biographies == null)
                {
                    p.Biographies = new List<Biography>();
                }
                p.Biographies.Clear();
                p.Biographies.Add(new Biography
                {
                    Value = cmncontact.Notes
                });
            }

            // Memberships (Groups)
            // - First clear out existing memberships, except myContacts if cloned person
            if (bClonedPerson && p.Memberships != null)
            {
                // When myContacts is not in m_systemgroups, every membership of a cloned person is
                // removed.
                string syscat = null;
                if (!m_systemgroups.TryGetValue(GoogleSystemGroups.MyContacts_PAPI, out syscat))
                {
                    syscat = null;
                }
                for (int i = 0; i < p.Memberships.Count; i++)
                {
                    // Remove everything that isn't myContacts
                    if (syscat == null || (p.Memberships[i].ContactGroupMembership.ContactGroupResourceName != syscat))
                    {
                        p.Memberships.RemoveAt(i);
                        i--;
                    }
                }
            }
            // Next, make sure we have a place to insert memberships
            if (p.Memberships == null)
            {
                p.Memberships = new List<Membership>();
            }
            
            // - Put back in to myContacts (not all contacts are IN myContacts)
            strMapping = "";
            // New contacts are forced into myContacts. Updates keep an existing myContacts
            // membership from the clone instead.
            if (bForceIntoMyContacts && m_systemgroups.TryGetValue(GoogleSystemGroups.MyContacts_PAPI, out strMapping))
            {
                Membership m = new Membership();
                m.ContactGroupMembership = new ContactGroupMembership();
                m.ContactGroupMembership.ContactGroupResourceName = strMapping;

                p.Memberships.Add(m);
            }
            
            // - Put back in any categories (take care that categories that are in both system and user group lists are in the user list
            foreach (string s in cmncontact.Categories)
            {
                // Skip myConntacts if we're forcing back inToMyContacts already done above in that case ... myContacts is a special
                // system category because it can be explicitly removed from a contact
                if (bForceIntoMyContacts && (s == GoogleSystemGroups.MyContacts_PAPI || s == GoogleSystemGroups.MyContacts))
                {
                    continue;
                }
                // A user group is a specific type of system group (a generic group I suppose)
                // so, first test for user groups, then test for system groups
                // User groups will match first, if they exist
                if (m_usergroups.TryGetValue(s, out strMapping))
                {
                    Membership m = new Membership();
                    m.ContactGroupMembership = new ContactGroupMembership();
                    m.ContactGroupMembership.ContactGroupResourceName = strMapping;

                    p.Memberships.Add(m);

                }
                else if (m_systemgroups.TryGetValue(s, out strMapping))
                {
                    Membership m = new Membership();
                    m.ContactGroupMembership = new ContactGroupMembership();
                    m.ContactGroupMembership.ContactGroupResourceName = strMapping;

                    p.Memberships.Add(m);
                }
            }

            // ImClients (only aim and skype)
            if (bClonedPerson && p.ImClients != null)
            {
                for (int i = 0; i < p.ImClients.Count; i++)
                {
                    // Only aim and skype entries are replaced. Other protocols stay on a cloned
                    // person.
                    if (p.ImClients[i].Protocol == "aim" || p.ImClients[i].Protocol == "skype")
                    {
                        p.ImClients.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (!string.IsNullOrEmpty(cmncontact.AIM))
            {
                if (p.ImClients == null)
                {
                    p.ImClients = new List<ImClient>();
                }
                ImClient im = new ImClient();
                // The type value is required, so fixed values are used: home for AIM and work for
                // the ICQ field.
                im.Type = "home";               // Required, but no data provided
                im.Protocol = "aim";
                im.Username = cmncontact.AIM;
                p.ImClients.Add(im);
            }

            if (!string.IsNullOrEmpty(cmncontact.ICQ))
            {
                if (p.ImClients == null)
                {
                    p.ImClients = new List<ImClient>();
                }
                ImClient im = new ImClient();
                im.Type = "work";               // Required, but no data provided
                im.Protocol = "skype";
                im.Username = cmncontact.ICQ;
                p.ImClients.Add(im);
            }

            // Organizations (assume one)
            if (bClonedPerson && p.Organizations != null)
            {
                for (int i = 0; i < p.Organizations.Count; i++)
                {
                    p.Organizations.RemoveAt(i);
                    i--;
                }
            }

            // One organization is written when any of company, title or department is set.
            if (!string.IsNullOrEmpty(cmncontact.Company)||!string.IsNullOrEmpty(cmncontact.JobTitle)||!string.IsNullOrEmpty(cmncontact.Department))
            {
                if (p.Organizations == null)
                {
                    p.Organizations = new List<Organization>();
                }
                Organization o = new Organization();
                o.Department = cmncontact.Department;
                o.Title = cmncontact.JobTitle;
                o.Name = cmncontact.Company;
                p.Organizations.Add(o);
            }

            return p;
        }

        // When our update batch returns, make sure we aren't keeping around out of date resource names
        private void UpddateGoogleIDFromBatchUpdateRequest(BatchUpdateContactsResponse batchUpdateContactsResponse, List<CommonContact> contactlist, Dictionary<string, Person> sentpersons)
        {
            foreach (var pr in batchUpdateContactsResponse.UpdateResult)
            {
                PersonResponse ppr = pr.Value;
                bool bFound;
                if (ppr.Status.Code.HasValue)
                {
                    CommonContact ourcontact = null;
                    bFound = false;
                    foreach (CommonContact c in contactlist)
                    {
                        if (c.GoogleID == ppr.RequestedResourceName)
                        {
                            ourcontact = c;
                            bFound = true;
                            break;
                        }
                    }

                    // Any status code on a single result aborts the whole batch handling. The
                    // contact is looked up only to name it in the message.
                    throw new ApplicationException(string.Format("Error {0} during batch update: {1}\nContact: {2}", ppr.Status.Code, ppr.Status.Message, bFound ? CommonContact.CContactDisplayString(ourcontact) : "unknown contact"));
                }
                else
                {
                    // write person back out to our contact
                    if (ppr.RequestedResourceName != ppr.Person.ResourceName)
                    {
                        string strIdChanged = string.Format("Google ResourceName changed due to a batch update.  ({0} : {1} -> {2})", GPersonDisplayString(ppr.Person), ppr.RequestedResourceName, ppr.Person.ResourceName);

                        SyncWorker.OurLogger.Log(strIdChanged, LogLevels.Standard);

                        bFound = false;
                        foreach (CommonContact c in contactlist)
                        {
                            if (c.GoogleID == ppr.RequestedResourceName)
                            {
                                c.GoogleID = ppr.Person.ResourceName;
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            SyncWorker.OurLogger.Log("Google returned RequestedResourceName during UpdateContacts not found", LogLevels.Standard);
                        }
                        // The person sent is the one read before the update: it takes the new name
                        // too, so the photo pass still finds it for this contact.
                        sentpersons[ppr.RequestedResourceName].ResourceName = ppr.Person.ResourceName;
                    }

                    // Update sync time info (in case photo doesn't get updated)
                    UpdateSyncTimeFromPerson(ppr.Person);
                }
            }
        }

        // Update any resource names in our contact list that Google ended up updating for us during our batch get
        private void UpddateGoogleIDFromBatchGetRequest(GetPeopleResponse getPeopleResponse, List<CommonContact> contactlist)
        {
            foreach (PersonResponse pr in getPeopleResponse.Responses)
            {
                bool bFound;
                if (pr.Status.Code.HasValue)
                {
                    CommonContact ourcontact = null;
                    bFound = false;
                    foreach (CommonContact c in contactlist)
                    {
                        if (c.GoogleID == pr.RequestedResourceName)
                        {
                            ourcontact = c;
                            bFound = true;
                            break;
                        }
                    }

                    throw new ApplicationException(string.Format("Error {0} during batch get: {1}\nContact: {2}", pr.Status.Code, pr.Status.Message, bFound ? CommonContact.CContactDisplayString(ourcontact) : "unknown contact"));
                }
                else
                {
                    // write person back out to our contact
                    if (pr.RequestedResourceName != pr.Person.ResourceName)
                    {
                        string strIdChanged = string.Format("Google ResourceName changed due to a read.  ({0} : {1} -> {2})", GPersonDisplayString(pr.Person), pr.RequestedResourceName, pr.Person.ResourceName);

                        SyncWorker.OurLogger.Log(strIdChanged, LogLevels.Standard);

                        bFound = false;
                        foreach (CommonContact c in contactlist)
                        {
                            if (c.GoogleID == pr.RequestedResourceName)
                            {
                                c.GoogleID = pr.Person.ResourceName;
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            SyncWorker.OurLogger.Log("Google returned RequestedResourceName during UpdateContacts not found", LogLevels.Standard);
                        }
                    }

                    // Update sync time info (in case photo doesn't get updated)
                    UpdateSyncTimeFromPerson(pr.Person);
                }
            }
        }

        // When our AddContacts batch (BatchCreateContactRequest) returns, make sure we have resource names recorded for them
        private void UpddateGoogleIDFromBatchCreateContactsResponse(BatchCreateContactsResponse response, List<CommonContact> contactlist)
        {
            // A create response without CreatedPeople means no contact of the batch can be mapped
            // to a resource name.
            if (response.CreatedPeople == null)
            {
                throw new ApplicationException(string.Format("Error adding new contacts to Google.  Didn't receive CreatePeople."));
            }

            bool bFound;
            foreach (PersonResponse pr in response.CreatedPeople)
            {
                if (pr.Status.Code.HasValue)
                {
                    CommonContact ourcontact = null;
                    bFound = false;
                    foreach (CommonContact c in contactlist)
                    {
                        if (c.GoogleID == pr.RequestedResourceName)
                        {
                            ourcontact = c;
                            bFound = true;
                            break;
                        }
                    }

                    throw new ApplicationException(string.Format("Error {0} during batch create: {1}\nContact: {2}", pr.Status.Code, pr.Status.Message, bFound ? CommonContact.CContactDisplayString(ourcontact) : "unknown contact"));
                }
                else
                {
                    // Without ClientData the "Handy" index is unavailable and the created person
                    // cannot be tied to a local contact.
                    if (pr.Person == null || pr.Person.ClientData ==null)
                    {
                        throw new ApplicationException(string.Format("Error adding new contacts to Google.  Didn't receive ClientData."));
                    }

                    bFound = false;
                    // Only the first "Handy" entry with a usable index is used.
                    foreach (ClientData cdata in pr.Person.ClientData)
                    {
                        if (cdata.Key == "Handy")
                        {
                            int nHandyMapping = -1;
                            // The parsed index must lie within contactlist. Otherwise, or if no
                            // "Handy" entry is present, this created person cannot be mapped and
                            // the add fails below.
                            if (int.TryParse(cdata.Value, out nHandyMapping) && nHandyMapping >= 0 && nHandyMapping < contactlist.Count && pr.Person.ResourceName != null)
                            {
                                contactlist[nHandyMapping].GoogleID = pr.Person.ResourceName;
                                bFound = true;
                                break;
                            }
                        }
                    }

                    if (!bFound)
                    {
                        throw new ApplicationException(string.Format("Error adding new contacts to Google.  Didn't find assigned ClientData."));
                    }

                    UpdateSyncTimeFromPerson(pr.Person);
                }
            }
        }

        // Add contacts to Google using the PeopleService API
        public void AddContacts_PAPI(List<CommonContact> contactlist, int nJobPercent)
        {
            SyncWorker.Status = string.Format("Adding {0} Contacts to Google", contactlist.Count);

            if (contactlist.Count == 0)
            {
                return;
            }

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            int start_percent = SyncWorker.PercentDone;

            // Create the people to add
            int nAdded = 0;
            List<Person> googlepeople = new List<Person>();

            int count = 0;
            foreach (CommonContact c in contactlist)
            {
                Person p = ConvertCommon2GooglePerson(null, c, true);

                // Add a tag so we know this is one of "our" contacts on subsequent reads
                // Values are limited to 30 chars
                p.ClientData = new List<ClientData>();
                ClientData cdata = new ClientData();
                cdata.Key = "Handy";
                // The ClientData value is the contact's index in the whole contactlist, not in the
                // current batch. UpddateGoogleIDFromBatchCreateContactsResponse parses it back to
                // find the CommonContact the created person belongs to. Indexes stay far below the
                // 30-character value limit.
                cdata.Value = count.ToString();
                p.ClientData.Add(cdata);

                googlepeople.Add(p);
                count++;
            }

            // Instantiate our client resource object
            PeopleResource peopleResource = new PeopleResource(pss);

            try
            {
                // batch 200 people at a time
                // I'll leave the other options unspecified so this just returns a status without
                // completing the system groups include this contact (e.g., "myContacts" is not an explicit)
                // categorization that I set right now, even though I do force it in ConvertCommon2GooglePerson
                BatchCreateContactsRequest bccr = new BatchCreateContactsRequest();
                bccr.Contacts = new List<ContactToCreate>();
                // Read mask with the properties needed to map the created contacts back to ours
                bccr.ReadMask = "names,clientData,metadata";
                bccr.Sources = new List<string>();
                bccr.Sources.Add("READ_SOURCE_TYPE_CONTACT");

                int nInBatch = 0;
                foreach (Person p in googlepeople)
                {
                    ContactToCreate ctc = new ContactToCreate();
                    ctc.ContactPerson = p;

                    bccr.Contacts.Add(ctc);
                    nInBatch++;

                    if (nInBatch == 200)
                    {
                        SyncWorker.Status = string.Format("Adding {0} of {1} Contacts to Google", nAdded+nInBatch, contactlist.Count);

                        BatchCreateContactsResponse response = peopleResource.BatchCreateContacts(bccr).Execute();
                  
                        // Make sure we have a created people object ref and the right number back
                        if (response.CreatedPeople == null || response.CreatedPeople.Count != nInBatch)
                        {
                            throw new ApplicationException(string.Format("Error adding new contacts to Google ({0} of {1} added)", response.CreatedPeople==null?0:response.CreatedPeople.Count, nInBatch));
                        }

                        UpddateGoogleIDFromBatchCreateContactsResponse(response, contactlist);

                        // Set out the number of contacts we've added (regardless of whether we're finished or not)
                        nAdded += nInBatch;
                        // Contact creation fills the first half of this job's share of progress
                        // and photos fill the second half. For example, with 50 contacts,
                        // nJobPercent 40 and 25 added, progress is start + 10.
                        SyncWorker.PercentDone = start_percent + (int)(((double)nAdded) / contactlist.Count * nJobPercent / 2);

                        bccr.Contacts.Clear();
                        nInBatch = 0;
                    }
                }
                
                // Get any contacts that didn't fill the entire batch
                if (nInBatch > 0)
                {
                    SyncWorker.Status = string.Format("Adding {0} of {1} Contacts to Google", nAdded + nInBatch, contactlist.Count);

                    BatchCreateContactsResponse response = peopleResource.BatchCreateContacts(bccr).Execute();

                    // Make sure we have a created people object ref and the right number back
                    if (response.CreatedPeople == null || response.CreatedPeople.Count != nInBatch)
                    {
                        throw new ApplicationException(string.Format("Error adding new contacts to Google ({0} of {1} added)", response.CreatedPeople == null ? 0 : response.CreatedPeople.Count, nInBatch));
                    }

                    UpddateGoogleIDFromBatchCreateContactsResponse(response, contactlist);

                    // Set out the number of contacts we've added (regardless of whether we're finished or not)
                    nAdded += nInBatch;
                    SyncWorker.PercentDone = start_percent + (int)(((double)nAdded) / contactlist.Count * nJobPercent / 2);
                }
            }
            catch (GoogleApiException ex)
            {
                string strErr = string.Format("Google API exception ({0}) received when attempting to batch add contacts to Google.  ({1})", ex.HttpStatusCode, ex.Message);
                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                throw ex;
            }

            // Make sure we all the contacts had a resource name assigned
            foreach (CommonContact c in contactlist)
            {
                if (string.IsNullOrEmpty(c.GoogleID))
                {
                    throw new ApplicationException(string.Format("Error adding new contacts to Google.  Failed to get ResourceName for {0}.", CommonContact.CContactDisplayString(c)));
                }
            }

            // Now go back and add the photos to each contact, using the resource names from the batch create
            int nJPEGPhotos = 0;
            foreach (CommonContact c in contactlist)
            {
                if (c.PhotoState == PhotoStates.JPEGPhoto)
                {
                    nJPEGPhotos++;
                }
            }
            nAdded = 0;
            UpdateContactPhotoRequest bup = new UpdateContactPhotoRequest();
            foreach (CommonContact c in contactlist)
            {
                if (c.PhotoState == PhotoStates.JPEGPhoto)
                {
                    // A new Random per contact is seeded from the clock, so contacts processed
                    // within the same tick draw the same jitter.
                    Random rnd = new Random();
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            SyncWorker.Status = string.Format("Adding {0} of {1} Contact Photos to Google", nAdded + 1, nJPEGPhotos);

                            // Convert image into bytes and then regular string as expected by the API
                            MemoryStream ms = new MemoryStream();
                            // Re-encodes whatever image is held as JPEG before base64 encoding,
                            // which is the form the photo request carries.
                            c.PhotoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            ms.Seek(0, SeekOrigin.Begin);
                            BinaryReader reader = new BinaryReader(ms);
                            var imageBytes = reader.ReadBytes((int)ms.Length);
                            bup.PhotoBytes = (Convert.ToBase64String(imageBytes, 0, imageBytes.Length));

                            bup.PersonFields = "metadata";
                            bup.Sources = new List<string>();
                            bup.Sources.Add("READ_SOURCE_TYPE_CONTACT");

                            UpdateContactPhotoResponse r = peopleResource.UpdateContactPhoto(bup, c.GoogleID).Execute();

                            // Update sync time info
                            UpdateSyncTimeFromPerson(r.Person);

                            // Tells RefreshSyncToken_PAPI to wait 20 seconds first, because new
                            // photos were observed to be slow to show up behind a sync token.
                            m_addedphoto = true;

                            nAdded++;
                            // Adds the photo half on top of the contact half. The divisor is the
                            // full contact count rather than the photo count, so when not every
                            // contact has a photo this stage ends below start + nJobPercent.
                            SyncWorker.PercentDone = start_percent + nJobPercent / 2 + (int)(((double)nAdded) / contactlist.Count * nJobPercent / 2);

                            break;
                        }
                        catch (GoogleApiException ex)
                        {
                            // retry if we get a 429 after a randomized backoff
                            if (i < 5 && (int)ex.HttpStatusCode == 429)
                            {
                                // Randomized exponential backoff: 2^i seconds plus 0 to 1000 ms of
                                // jitter. With i running 0..4 the waits are about 1–2 s, 2–3 s,
                                // 4–5 s, 8–9 s and 16–17 s. The sixth failure (i = 5) is logged
                                // and the photo is skipped, not rethrown.
                                int sleepTime = (int)((Math.Pow(2.0, i) * 1000) + rnd.Next(1001));
                                SyncWorker.OurLogger.Log(string.Format("AddPhoto-Exceeded Google Rate Limit (Try {0}): Will try again in {1}ms...", i + 1, sleepTime), LogLevels.Detailed);
                                Thread.Sleep(sleepTime);
                                continue;
                            }

                            else
                            {
                                // Google won't accept a photo this size/resolution
                                string strErr = string.Format("Error \"{0}-{1}\" while adding photo for \"{2}\"\nError Details: {3}", ex.HttpStatusCode, ex.Message, CommonContact.CContactDisplayString(c), ex);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Add all groups, not checking for existance (caller should have already attempted loading
        // all groups in preparation to indicate the ones that are already in Google don't need to be
        // created again (which Google doesn't like actually)
        public void AddGroups_PAPI(List<string> handycategories)
        {
            SyncWorker.Status = "Adding Groups to Google";

            if (handycategories.Count == 0)
            {
                return;
            }

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            ContactGroupsResource cgr = new ContactGroupsResource(pss);

            int nProcessed = 0;

            foreach (string s in handycategories)
            {
                string strMapping;
                // System groups and "Contacts" are never created as user groups. Adding a name
                // already in m_usergroups would throw on the Add below.
                if (!m_systemgroups.TryGetValue(s, out strMapping) && !(s == GoogleSystemGroups.MyContacts))
                {
                    SyncWorker.OurLogger.Log(string.Format("Adding group to Google: {0}", s), LogLevels.Detailed);
                    
                    Random rnd = new Random();
                    for (int i = 0; i < 7; i++)
                    {
                        try
                        {
                            SyncWorker.Status = string.Format("Adding {0} of {1} Groups to Google", nProcessed + 1, handycategories.Count);

                            ContactGroup cg = new ContactGroup();
                            cg.Name = s;

                            CreateContactGroupRequest ccgr = new CreateContactGroupRequest();
                            ccgr.ContactGroup = cg;

                            ContactGroup cn = cgr.Create(ccgr).Execute();

                            // The mapping takes the name and resource name Google returned, so
                            // memberships can refer to the new group at once.
                            m_usergroups.Add(cn.Name, cn.ResourceName);
                            m_usergroupsbyID.Add(cn.ResourceName, cn.Name);
                            nProcessed++;
                            // Group Created
                            break;
                        }
                        catch (GoogleApiException ex)
                        {
                            // retry if we get a 429 after a randomized backoff
                            if (i < 6 && (int)ex.HttpStatusCode == 429)
                            {
                                // Same backoff as the photo uploads, but with seven attempts.
                                // Retries happen for i 0..5, so the last wait is about 32–33 s. A
                                // seventh 429, or any other error, is rethrown and ends the whole
                                // group add.
                                int sleepTime = (int)((Math.Pow(2.0, i) * 1000) + rnd.Next(1001));
                                SyncWorker.OurLogger.Log(string.Format("AddGroup-Exceeded Google Rate Limit (Try {0}): Will try again in {1}ms...", i + 1, sleepTime), LogLevels.Detailed);
                                Thread.Sleep(sleepTime);
                                continue;
                            }

                            else
                            {
                                string strErr = string.Format("Google API exception ({0}) received when attempting to add group \"{1}\" to Google.  ({2})", ex.HttpStatusCode, s, ex.Message);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                throw ex;
                            }
                        }
                    }
                }
            }

        }

        // Delete all user contact contact groups
        public void DeleteAllGroups_PAPI()
        {
            SyncWorker.Status = "Deleting All Google Groups";

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            ContactGroupsResource cgr = new ContactGroupsResource(pss);

            int nProcessed = 0;
            // Only user groups are deleted, because system groups are kept in separate maps.
            foreach (KeyValuePair<string, string> p in m_usergroups)
            {
                if (!string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
                {
                    Random rnd = new Random();
                    for (int i = 0; i < 7; i++)
                    {
                        try
                        {
                            SyncWorker.Status = string.Format("Deleting {0} of {1} Groups from Google", nProcessed + 1, m_usergroups.Count);
                            
                            SyncWorker.OurLogger.Log(string.Format("Deleting user group \"{0}\" from Google", p.Key), LogLevels.Detailed);
                            cgr.Delete(p.Value).Execute();
                            nProcessed++;

                            break;
                        }
                        catch (GoogleApiException ex)
                        {
                            // retry if we get a 429 after a randomized backoff
                            if (i < 6 && (int)ex.HttpStatusCode == 429)
                            {
                                // Seven attempts with the same 2^i-second backoff. Any error other
                                // than 429, or a 429 on the last attempt, is rethrown, which
                                // leaves m_usergroups uncleared.
                                int sleepTime = (int)((Math.Pow(2.0, i) * 1000) + rnd.Next(1001));
                                SyncWorker.OurLogger.Log(string.Format("DeleteGroup-Exceeded Google Rate Limit (Try {0}): Will try again in {1}ms...", i + 1, sleepTime), LogLevels.Detailed);
                                Thread.Sleep(sleepTime);
                                continue;
                            }

                            else
                            {

                                string strErr = string.Format("Google API exception ({0}) when attempting to delete group \"{1}\" from Google.  ({2})", ex.HttpStatusCode, p.Key, ex.Message);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                throw ex;
                            }
                        }
                    }
                }
            }

            // Cleared only after every delete succeeded, so the maps match the server.
            m_usergroups.Clear();
            m_usergroupsbyID.Clear();
        }

        public void DeleteAllContacts_PAPI()
        {
            SyncWorker.Status = "Clearing All Google Contacts";

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            // Query at the same time for resource names - I'll need them later ...
            List<string> reslist = new List<string>();
            // Just do a bare minimum of required fields
            try
            {
                PeopleResource.ConnectionsResource.ListRequest request = pss.People.Connections.List("people/me");
                // Only resource names are needed, but the request must name at least one person
                // field.
                request.PersonFields = "names,memberships";
                request.Sources = PeopleResource.ConnectionsResource.ListRequest.SourcesEnum.READSOURCETYPECONTACT;
                request.PageSize = 100;
                request.RequestSyncToken = false;

                ListConnectionsResponse response = request.Execute();
                while (response != null && response.Connections != null && response.Connections.Count > 0)
                {
                    IList<Person> connections = response.Connections;
                    foreach (Person p in connections)
                    {
                        reslist.Add(p.ResourceName);
                    }
                    // Repeat if we've got another page of results to ask for
                    if (response.NextPageToken == null)
                    {
                        break;
                    }
                    request.PageToken = response.NextPageToken;
                    connections.Clear();
                    response = request.Execute();
                }
            }
            catch (GoogleApiException ex)
            {
                string strErr = string.Format("Google API exception ({0}) received when attempting to list all contacts for batch delete.  ({1})", ex.HttpStatusCode, ex.Message);
                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                throw ex;
            }

            // Now do the batch delete with what we have.  If there's more than 500 make multiple requests
            try
            {
                PeopleResource peopleResource = new PeopleResource(pss);
                BatchDeleteContactsRequest bdcr = new BatchDeleteContactsRequest();
                bdcr.ResourceNames = new List<string>();
                int nInBatch = 0;
                // Batches of 500 resource names per delete request, plus one request for the
                // remainder. For example, 1200 names take three requests of 500, 500 and 200.
                for (int i = 0; i < reslist.Count; i++)
                {
                    bdcr.ResourceNames.Add(reslist[i]);
                    nInBatch++;
                    if (nInBatch == 500)
                    {
                        peopleResource.BatchDeleteContacts(bdcr).Execute();
                        bdcr.ResourceNames.Clear();
                        nInBatch = 0;
                    }
                }

                // Execute batch for remaining names
                if (nInBatch > 0)
                {
                    peopleResource.BatchDeleteContacts(bdcr).Execute();
                }
            }
            catch (GoogleApiException ex)
            {
                string strErr = string.Format("Google API exception ({0}) received when attempting to batch delete all contacts from Google.  ({1})", ex.HttpStatusCode, ex.Message);
                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                throw ex;
            }
        }

        // Converts Google's person for into our contact
        private CommonContact CovertGooglePerson2Common(Person person)
        {
            CommonContact c = new CommonContact();

            // Google Contact Internal ID (pass back and forth with our ID key to maintain mappings)
            c.GoogleID = person.ResourceName;

            // Deleted is true only when metadata explicitly says so. A missing flag or missing
            // metadata counts as not deleted.
            if (person.Metadata != null)
            {
                if (person.Metadata.Deleted.HasValue)
                {
                    if (person.Metadata.Deleted.Value)
                    {
                        c.Deleted = true;
                    }
                    else
                    {
                        c.Deleted = false;
                    }
                }
                else
                {
                    // Not present in ones returned from regular read list request -- only true in Full Sync Deleted contacts GET request result
                    c.Deleted = false;
                }
            }
            else
            {
                c.Deleted = false;
            }

            // Names
            if (person.Names != null && person.Names.Count >= 1)
            {
                // Last, Middle, First (since the suffix goes after a named or first last name combo. 'Jr.', etc. in the last name field as in their Outlook reader
                if (!string.IsNullOrEmpty(person.Names[0].HonorificSuffix))
                {
                    if (!string.IsNullOrEmpty(person.Names[0].FamilyName))
                    {
                        c.LastName = person.Names[0].FamilyName + ' ' + person.Names[0].HonorificSuffix;
                    }
                    else
                    {
                        c.LastName = person.Names[0].HonorificSuffix;
                    }
                }
                else
                {
                    c.LastName = person.Names[0].FamilyName;
                }
                c.MiddleName = person.Names[0].MiddleName;
                // First, middle, last
                if (!string.IsNullOrEmpty(person.Names[0].HonorificPrefix))
                {
                    if (!string.IsNullOrEmpty(person.Names[0].GivenName))
                    {
                        c.FirstName = person.Names[0].HonorificPrefix + ' ' + person.Names[0].GivenName;
                    }
                    else
                    {
                        c.FirstName = person.Names[0].HonorificPrefix;
                    }
                }
                else
                {
                    c.FirstName = person.Names[0].GivenName;
                }
            }
            else
            {
                c.FirstName = c.MiddleName = c.LastName = null;
            }

            // EmailAddresses (Home, Work, Other)
            c.PrimaryEmail = EmailTypes.Home;
            if (person.EmailAddresses != null)
            {
                for (int i = 0; i < person.EmailAddresses.Count; i++)
                {
                    EmailAddress ea = person.EmailAddresses[i];
                    // A repeated type overwrites the earlier value, so the last home, work or
                    // other address wins.
                    if (ea.Type == "home")
                    {
                        c.EmailHome = ea.Value;
                        if (i == 0)
                        {
                            c.PrimaryEmail = EmailTypes.Home;
                        }
                        if (ea.Metadata != null)
                        {
                            if (ea.Metadata.Primary.HasValue)
                            {
                                if (ea.Metadata.Primary.Value)
                                {
                                    c.PrimaryEmail = EmailTypes.Home;
                                }
                            }
                        }
                    }
                    else if (ea.Type == "work")
                    {
                        c.EmailWork = ea.Value;
                        if (i == 0)
                        {
                            c.PrimaryEmail = EmailTypes.Work;
                        }
                        if (ea.Metadata != null)
                        {
                            if (ea.Metadata.Primary.HasValue)
                            {
                                if (ea.Metadata.Primary.Value)
                                {
                                    c.PrimaryEmail = EmailTypes.Work;
                                }
                            }
                        }
                    }
                    else if (ea.Type == "other")
                    {
                        c.EmailOther = ea.Value;
                        if (i == 0)
                        {
                            c.PrimaryEmail = EmailTypes.Other;
                        }
                        if (ea.Metadata != null)
                        {
                            if (ea.Metadata.Primary.HasValue)
                            {
                                if (ea.Metadata.Primary.Value)
                                {
                                    c.PrimaryEmail = EmailTypes.Other;
                                }
                            }
                        }
                    }
                }
            }

            // Urls
            if (person.Urls != null)
            {
                foreach (Url u in person.Urls)
                {
                    if (u.Type == "homePage")
                    {
                        c.Website= u.Value;
                        break;
                    }
                }
            }

            // Addresses (Home, Work, Other)
            c.PrimaryAddress = PostalAddressTypes.Home;
            if (person.Addresses != null)
            {
                for (int i = 0; i < person.Addresses.Count; i++)
                {
                    Address a = person.Addresses[i];
                    int nTypeIndex;
                    if (a.Type == "home")
                    {
                        nTypeIndex = 0;
                        if (i == 0)
                        {
                            c.PrimaryAddress = PostalAddressTypes.Home;
                        }
                        if (a.Metadata != null)
                        {
                            if (a.Metadata.Primary.HasValue)
                            {
                                if (a.Metadata.Primary.Value)
                                {
                                    c.PrimaryAddress = PostalAddressTypes.Home;
                                }
                            }
                        }
                    }
                    else if (a.Type == "work")
                    {
                        nTypeIndex = 1;
                        if (i == 0)
                        {
                            c.PrimaryAddress = PostalAddressTypes.Work;
                        }
                        if (a.Metadata != null)
                        {
                            if (a.Metadata.Primary.HasValue)
                            {
                                if (a.Metadata.Primary.Value)
                                {
                                    c.PrimaryAddress = PostalAddressTypes.Work;
                                }
                            }
                        }
                    }
                    else if (a.Type == "other")
                    {
                        nTypeIndex = 2;
                        if (i == 0)
                        {
                            c.PrimaryAddress = PostalAddressTypes.Other;
                        }
                        if (a.Metadata != null)
                        {
                            if (a.Metadata.Primary.HasValue)
                            {
                                if (a.Metadata.Primary.Value)
                                {
                                    c.PrimaryAddress = PostalAddressTypes.Other;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Addresses of any other type are ignored.
                        continue;
                    }

                    // Address types map to slots 0 = home, 1 = work, 2 = other, the same order
                    // ConvertCommon2GooglePerson uses when writing.
                    c.FormattedAddress[nTypeIndex] = a.FormattedValue;
                    c.StreetAddress[nTypeIndex] = a.StreetAddress;
                    c.CityAddress[nTypeIndex] = a.City;
                    c.StateAddress[nTypeIndex] = a.Region;
                    c.ZipCodeAddress[nTypeIndex] = a.PostalCode;
                    c.CountryAddress[nTypeIndex] = a.Country;
                }
            }

            // PhoneNumbers
            // Home, Work, Mobile, HomeFax, WorkFax, Pager, Other, Main, GoogleVoice
            c.PrimaryPhone = PhoneTypes.Home;
            if (person.PhoneNumbers != null)
            {
                for (int i = 0; i < person.PhoneNumbers.Count; i++)
                {
                    PhoneNumber p = person.PhoneNumbers[i];
                    if (p.Type == "home")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Home;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Home;
                                }
                            }
                        }
                        c.PhoneHome = p.Value;
                    }
                    else if (p.Type == "work")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Work;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Work;
                                }
                            }
                        }
                        c.PhoneWork = p.Value;
                    }
                    else if (p.Type == "mobile")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Mobile;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Mobile;
                                }
                            }
                        }
                        c.PhoneMobile = p.Value;
                    }
                    else if (p.Type == "homeFax")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.HomeFax;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.HomeFax;
                                }
                            }
                        }
                        c.PhoneHomeFax = p.Value;
                    }
                    else if (p.Type == "workFax")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.WorkFax;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.WorkFax;
                                }
                            }
                        }
                        c.PhoneWorkFax = p.Value;
                    }
                    else if (p.Type == "pager")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Pager;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Pager;
                                }
                            }
                        }
                        c.PhonePager = p.Value;
                    }
                    else if (p.Type == "other")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Other;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Other;
                                }
                            }
                        }
                        c.PhoneOther = p.Value;
                    }
                    else if (p.Type == "main")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.Main;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.Main;
                                }
                            }
                        }
                        c.PhoneMain = p.Value;
                    }
                    else if (p.Type == "googleVoice")
                    {
                        if (i == 0)
                        {
                            c.PrimaryPhone = PhoneTypes.GoogleVoice;
                        }
                        if (p.Metadata != null)
                        {
                            if (p.Metadata.Primary.HasValue)
                            {
                                if (p.Metadata.Primary.Value)
                                {
                                    c.PrimaryPhone = PhoneTypes.GoogleVoice;
                                }
                            }
                        }
                        c.PhoneGoogleVoice = p.Value;
                    }
                }
            }

            // Notes / Biographies
            if (person.Biographies != null && person.Biographies.Count >= 1)
            {
                c.Notes = person.Biographies[0].Value;
            }
            else
            {
                c.Notes = null;
            }

            // Memberships (Groups & Contact Groups)
            // Read all memberships and map back to existing user groups and system groups on the server)
            if (person.Memberships != null)
            {
                string strCategory = null;
                foreach (Membership m in person.Memberships)
                {
                    ContactGroupMembership m2 = m.ContactGroupMembership;
                    // A resource name matching a user group wins over a system group. Memberships
                    // in groups not known from GetGroupIDs_PAPI are dropped.
                    if (m_usergroupsbyID.TryGetValue(m2.ContactGroupResourceName, out strCategory))
                    {
                        c.Categories.Add(strCategory);
                    }
                    else if (m_systemgroupsbyID.TryGetValue(m2.ContactGroupResourceName, out strCategory))
                    {
                        c.Categories.Add(strCategory);
                    }
                }
            }

            // ImClients (aim and others - protocol is full website of destination it seems for others)
            if (person.ImClients != null)
            {
                foreach (ImClient client in person.ImClients)
                {
                    // AIM maps to the aim protocol and the ICQ field to the skype protocol,
                    // mirroring the mapping in ConvertCommon2GooglePerson.
                    if (client.Protocol == "aim")
                    {
                        c.AIM = client.Username;
                    }
                    else if (client.Protocol == "skype")
                    {
                        c.ICQ = client.Username;
                    }
                }
            }

            // Organization (the concept, not the Google+ group)
            if (person.Organizations != null && person.Organizations.Count >= 1)
            {
                c.Department = person.Organizations[0].Department;
                c.JobTitle= person.Organizations[0].Title;
                c.Company = person.Organizations[0].Name;
            }

            // Photos
            // - Can't just look at who isPrimary ... just uses first I bet
            c.PhotoState = PhotoStates.NoPhoto;
            if (person.Photos != null && person.Photos.Count >= 1)
            {
                Photo p = person.Photos[0];
                // Google tells us if it's the default photo or not ... we'll just take the first for now, which seems the most sensible thing to do
                if (!p.Default__.HasValue || (p.Default__.HasValue && !p.Default__.Value))
                {
                    // Downloading photos can throw up a couple times ... we'll add random exponential back-off retries
                    Random rnd = new Random();
                    for (int j = 0; j < 6; j++)
                    {
                        try
                        {
                            using (WebClient wc = new WebClient())
                            {
                                using (MemoryStream inBuffer = new MemoryStream(wc.DownloadData(p.Url)))
                                {
                                    using (System.Drawing.Image im = System.Drawing.Image.FromStream(inBuffer))
                                    {
                                        // Have to clone from the stream or else you'll be accessing memory from the memory stream beyond its scope
                                        c.PhotoImage = new System.Drawing.Bitmap(im);
                                    }
                                }
                            }
                            c.PhotoState = PhotoStates.JPEGPhoto;
                        }
                        catch (WebException wex)
                        {
                            HttpWebResponse wr = wex.Response as HttpWebResponse;
                            // Only a 503 with an HTTP response is retried, for at most five
                            // retries. Any other WebException marks the photo state unknown and
                            // gives up on this contact's photo without failing the read.
                            if (j < 5 && wr !=null && wr.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                // Waits the longer of the exponential backoff and the server's
                                // Retry-After header. The header is clamped to 0..120 s, and a
                                // missing or non-numeric header becomes -1 and then 0. For
                                // example, on j = 2 with Retry-After 10, the wait is max(4000–5000
                                // ms, 10000 ms) = 10000 ms.
                                int sleepTime = (int)((Math.Pow(2.0, j) * 1000) + rnd.Next(1001));
                                int nRetryAfter = 0;
                                try
                                {
                                    nRetryAfter = int.Parse(wr.Headers.Get("Retry-After"));
                                }
                                catch
                                {
                                    nRetryAfter = -1;
                                }
                                SyncWorker.OurLogger.Log(string.Format("CGP2C-WebResponse Details{0}: StatusCode-{1}, Exp delay ms: {2}, Retry-After: {3}", j, wr.StatusCode, sleepTime, nRetryAfter), LogLevels.Standard);
                                nRetryAfter = Math.Max(nRetryAfter, 0);
                                nRetryAfter = Math.Min(nRetryAfter, 120);
                                nRetryAfter = nRetryAfter * 1000;
                                Thread.Sleep(Math.Max(sleepTime, nRetryAfter));
                                continue;
                            }

                            else
                            {

                                c.PhotoState = PhotoStates.UnknownPhotoStatus;
                                string strErr = string.Format("Data exception caught while getting photo for \"{0}\"\nPhotoUrl: {1}\nError Details:{2}", GPersonDisplayString(person), p.Url, wex);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            c.PhotoState = PhotoStates.UnknownPhotoStatus;
                            string strErr = string.Format("Exception caught while getting photo for \"{0}\"\nPhotoUrl: {1}\nError Details:{2}", GPersonDisplayString(person), p.Url, ex);
                            SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                        }
                        // Reached after a successful download and after a non-WebException failure
                        // alike. Only a retried 503 loops again, and other exceptions are never
                        // retried.
                        break;
                    }
                }
            }

            // Latest update time (from all contact data items)
            // Make sure to track all the latest back to GetModDelContacts_PAPI ... can try to track global sync time at the server level?
            if (person.Metadata != null && person.Metadata.Sources != null && person.Metadata.Sources.Count > 0)
            {
                // The first CONTACT source with an update time gives the contact's update time. It
                // is stored in UTC round-trip form for GetModDelContacts_PAPI to parse.
                foreach (Source s in person.Metadata.Sources)
                {
                    if (s.Type == "CONTACT")
                    {
                        if (s.UpdateTimeDateTimeOffset.HasValue)
                        {
                            DateTimeOffset dtos = s.UpdateTimeDateTimeOffset.Value;
                            DateTime dtutc = dtos.UtcDateTime;
                            c.GooglePersonUpdateTime = dtutc.ToString("o");     // use language/country independent format
                            break;
                        }
                    }
                }
            }

            // Log the complete returned contact
            SyncWorker.OurLogger.LogCommonContact(c, LogLevels.Detailed);

            // Return the google people in our common contact format
            return c;
        }

        // Get all contacts in Google's environment (used to get the original replica for our first sync,
        // and by the above GetModDelContacts_PAPI() to get all contacts in the event that the sync token has
        // expired or been revoked
        public List<CommonContact> GetAllContacts_PAPI(int nJobPercent)
        {
            SyncWorker.Status = "Getting All Contacts from Google";

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            List<CommonContact> c = new List<CommonContact>();

            int start_percent = SyncWorker.PercentDone;
            int nContactsRead = 0;
            PeopleResource.ConnectionsResource.ListRequest request = pss.People.Connections.List("people/me");
            request.PersonFields = readpersonfields;
            request.Sources = PeopleResource.ConnectionsResource.ListRequest.SourcesEnum.READSOURCETYPECONTACT;
            // Each page holds up to 100 people, and the service accepts up to 1000.
            request.PageSize = 100;             // MAx is 1000, d1000 is just fatter packets ?
            // Asks for a sync token so the next sync can request only changes.
            request.RequestSyncToken = true;    // Part of the read request or build back up the local copy off the API retrieval
            request.SyncToken = null;           // Required to be set, but a constructor doesn't seem to do this :(

            // Query 100 contacts at a time and add them to our running list of all contacts
            ListConnectionsResponse response = request.Execute();
            while (response != null)
            {
                // Pages with no connections are skipped, but paging still continues while a next
                // page token exists.
                IList<Person> connections = response.Connections;
                if (connections != null && connections.Count > 0)
                {
                    
                    foreach (Person p in connections)
                    {
                        CommonContact cmn = CovertGooglePerson2Common(p);
                        c.Add(cmn);

                        // Update sync time info
                        UpdateSyncTimeFromPerson(p);

                        nContactsRead++;

                        // Progress is the share of TotalItems read so far times this job's
                        // percentage. For example, 250 of 1000 contacts with nJobPercent 40 gives
                        // start + 10.
                        if (response.TotalItems != 0)
                        {
                            SyncWorker.PercentDone = start_percent + (int)((((double)nContactsRead)/response.TotalItems.Value) * nJobPercent);
                        }
                    }
                }

                // Repeat if we've got another page of results to ask for
                if (response.NextPageToken != null)
                {
                    request.PageToken = response.NextPageToken;
                    if (connections !=null)
                    {
                        // Clearing the finished page releases its people before the next page is
                        // fetched.
                        connections.Clear();
                    }
                    response = request.Execute();
                }
                else
                {
                    // The sync token is only present on the final page, so it is stored once there
                    // is no next page.
                    SyncToken = response.NextSyncToken;
                    break;
                }
            }
            return c;
        }

        /// <summary>
        /// Memberships must not be null. A null groupResourceName never matches.
        /// </summary>
        public bool IsPersonInGroup(Person person, string groupResourceName)
        {
            for (int i = 0; i < person.Memberships.Count; i++)
            {
                if (groupResourceName != null && (person.Memberships[i].ContactGroupMembership.ContactGroupResourceName == groupResourceName))
                {
                    return true;
                }
            }
            return false;
        }

        // Note, we have to search out in all the contacts in the case of user groups (it seems!!) ... system
        // contact groups is probably okay just to search for those, but here we don't distinguish
        public List<string> GetAllCategories()
        {
            SyncWorker.Status = "Getting All Groups from Google";

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            // Returns user group names first, then system group names. A name in both maps appears
            // twice.
            List<string> clist = new List<string>();

            clist.Clear();

            // Put the mappings from above into one temporary global dictionary for easy looking up during syncing
            foreach (KeyValuePair<string, string> p in m_usergroups)
            {
                clist.Add(p.Key);
            }
            foreach (KeyValuePair<string, string> p in m_systemgroups)
            {
                clist.Add(p.Key);
            }

            return clist;
        }

        // Due to the lag between sending changes to Google and and reading back an updated sync
        // token that includes those changes, we'll sleep for a little to let the Google servers
        // catch up (if we just uploaded photos, which is the slowest so far).
        internal void RefreshSyncToken_PAPI(int nExpectedChanges, int nJobPercent)
        {
            // Check for addedPhotos ... if set, then we need to wait longer for the Google API servers to catch up before we can actually make the request ...
            if (m_addedphoto)
            {
                // Twenty one-second sleeps, each shown as a countdown in the status line.
                for (int i = 20; i > 0; i--)
                {
                    SyncWorker.Status = string.Format("Waiting for Updated Sync Token from Google ({0})...", i);
                    Thread.Sleep(1000);
                }
            }
            SyncWorker.Status = "Getting Updated Sync Token from Google";

            // An empty prior token means no incremental read is possible, so the first pass reads
            // every contact to obtain an initial token.
            string strPriorToken = string.Copy(SyncToken);

            // Working token and progress count for this refresh
            string synctoken = string.Copy(SyncToken);
            int progresscount = 0;

            // Check if we're doing an initial full sync (to obtain the original token) or not
            bool bGetAllContacts;
            if (string.IsNullOrEmpty(strPriorToken))
            {
                SyncWorker.OurLogger.Log(string.Format("Obtaining initial sync token"), LogLevels.Detailed);
                bGetAllContacts = true;
            }
            else
            {
                SyncWorker.OurLogger.Log(string.Format("Updating prior sync token: {0}", strPriorToken), LogLevels.Detailed);
                bGetAllContacts = false;
            }

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            // Now wait - process the returned contacts just in case to make sure any sync time changes are noted
            for (int i = 0; i < 5; i++)
            {
                // Processed contacts in this pass
                int nProcessedInPass = 0;

                // Save off starting percent done, so we can report our progress back as we process the sync token refresh
                int start_percent = SyncWorker.PercentDone;

                // If we're forcing a full refresh, don't look for a sync token from our local state (so use GetAllContacts instead)
                if (bGetAllContacts)
                {
                    GetAllContacts_PAPI(nJobPercent);
                }
                else
                {
                    // Query 100 contacts at a time and check if there's an update after the sync token that would indicate these contacts changed after our last sync
                    PeopleResource.ConnectionsResource.ListRequest request = pss.People.Connections.List("people/me");
                    request.PersonFields = readpersonfields;
                    request.Sources = PeopleResource.ConnectionsResource.ListRequest.SourcesEnum.READSOURCETYPECONTACT;
                    request.PageSize = 100;
                    request.RequestSyncToken = true;

                    request.SyncToken = synctoken;

                    // Query 100 contacts at a time and add them to our running list of all contacts
                    ListConnectionsResponse response = null;
                    try
                    {
                        response = request.Execute();
                    }
                    catch (GoogleApiException ex)
                    {
                        // 410 Gone means the token expired. The pass then falls back to a full
                        // read that issues a fresh token. A 400 is only logged and rethrown.
                        if (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                        {
                            SyncWorker.OurLogger.Log("Refresh: Google sync token expired.  Getting a new sync token...", LogLevels.Standard);
                            bGetAllContacts = true;
                        }
                        if (ex.HttpStatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            SyncWorker.OurLogger.Log("Refresh: BadRequest while getting modified contacts with a sync token", LogLevels.Standard);
                        }
                        if (!bGetAllContacts)
                        {
                            throw ex;
                        }
                    }

                    if (!bGetAllContacts)
                    {
                        while (response != null)
                        {
                            IList<Person> connections = response.Connections;
                            if (connections != null && connections.Count > 0)
                            {
                                foreach (Person p in connections)
                                {
                                    // Update sync time info
                                    UpdateSyncTimeFromPerson(p);
                                    nProcessedInPass++;
                                    if (response.TotalItems != 0)
                                    {
                                        SyncWorker.PercentDone = start_percent + (int)(((double)nProcessedInPass / response.TotalItems.Value) * nJobPercent);
                                    }
                                }
                            }

                            // Repeat if we've got another page of results to ask for
                            if (response.NextPageToken != null)
                            {
                                request.PageToken = response.NextPageToken;
                                if (connections != null)
                                {
                                    connections.Clear();
                                }
                                response = request.Execute();
                            }
                            else
                            {
                                // Finish iterating results
                                // Make sure to record the sync time -- we'll use the just retrieved changes after adding to the local server to log our final SyncTime
                                SyncToken = response.NextSyncToken;
                                // Later passes continue from the newest token, so each pass counts
                                // only changes beyond the previous one.
                                synctoken = SyncToken;
                                SyncWorker.OurLogger.Log(string.Format("Received {0} sync token: {1}", (strPriorToken == SyncToken) ? "unchanged" : "new", SyncToken), LogLevels.Detailed);
                                break;
                            }
                        }
                    }
                    else
                    {
                        GetAllContacts_PAPI(nJobPercent);
                    }
                }

                // If we did a full contacts refresh above, this is done - quit and return the full state we fetched
                if (bGetAllContacts)
                {
                    // unless this is an initial obtain, force continuing a sync token refresh if we requested one (this additional loop will likely throw back a sync change token ...)
                    if (strPriorToken == SyncToken)
                    {
                        SyncWorker.OurLogger.Log(string.Format("Failed to get new sync token"), LogLevels.Detailed);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Keep count of the contacts we had (should be equal to the number of contacts modified)
                    // Note that we double count just deleted contacts ... if this factors into the calculation below we could have premature exits ...
                    progresscount += nProcessedInPass;
                    SyncWorker.OurLogger.Log(string.Format("Token refresh progress: {0} of {1}", progresscount, nExpectedChanges), LogLevels.Detailed);

                    // Break out only if we got back updated tokens and processed all the changes we we're expecting
                    if (strPriorToken != SyncToken && (progresscount >= nExpectedChanges))
                    {
                        break;
                    }
                }
                // This is just a gentle back off that keeps us from banging on Google so hard
                Thread.Sleep((i + 1) * 1000);

                SyncWorker.OurLogger.Log(string.Format("Taking pass {0} at getting updated token", i + 2), LogLevels.Detailed);
            }

            if (strPriorToken == SyncToken)
            {
                SyncWorker.OurLogger.Log(string.Format("Unable to get a new sync token"), LogLevels.Detailed);
            }
            
            SyncWorker.OurLogger.Log(string.Format("Prior token: {0}\nUpdated token: {1}", strPriorToken, SyncToken), LogLevels.Detailed);
        }

        // Returns all changed or deleted contacts since the time of their last sync with this server.  This method has to handle cases where the sync token has expired
        // or been revoked as well (i.e. more than one week since last sync)
        // Takes the sync token in the id mapper object as well as the associated last sync time
        internal List<CommonContact> GetModDelContacts_PAPI(IDMapper mapper, int nJobPercent)
        {
            SyncWorker.Status = "Getting Changed Contacts from Google";

            // Get the sync token so we can only ask for changes since our last sync
            string synctoken = mapper.LastToken;
            DateTime lastupdatetime = mapper.GoogleLastSync;

            // Check if we need an initial pull of all contacts (e.g., we've never been synced before)
            bool bGetAllContacts;
            if (string.IsNullOrEmpty(synctoken))
            {
                SyncWorker.OurLogger.Log(string.Format("Requesting changes since: {0} (Local Time)", lastupdatetime.ToLocalTime()), LogLevels.Detailed);
                bGetAllContacts = true;
            }
            else
            {
                SyncWorker.OurLogger.Log(string.Format("Requesting changes with sync token {0}.  Last sync time was: {1}", synctoken, lastupdatetime.ToString("o")), LogLevels.Detailed);
                bGetAllContacts = false;
            }

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            List<CommonContact> c;
            if (bGetAllContacts)
            {
                c = GetAllContacts_PAPI(nJobPercent);
            }
            else
            {
                // Save off starting percent done, so we can report our progress back as we process the sync token refresh
                int start_percent = SyncWorker.PercentDone;

                int nContactsRead = 0;
                PeopleResource.ConnectionsResource.ListRequest request = pss.People.Connections.List("people/me");
                request.PersonFields = readpersonfields;
                request.Sources = PeopleResource.ConnectionsResource.ListRequest.SourcesEnum.READSOURCETYPECONTACT;
                request.PageSize = 100;
                request.RequestSyncToken = true;

                // Here is the request change ...
                request.SyncToken = synctoken;

                // Query 100 contacts at a time and add them to our running list of all contacts
                ListConnectionsResponse response = null;
                try
                {
                    response = request.Execute();
                }
                catch (GoogleApiException ex)
                {
                    // Check if the error indicated our sync token has expired (we'll have to do full sync in these cases to get an updated sync token)
                    if (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        SyncWorker.OurLogger.Log(string.Format("Google sync token expired.  Doing a full sync... ({0}-{1})", ex.HttpStatusCode, ex.Message), LogLevels.Detailed);
                        bGetAllContacts = true;
                    }
                    if (ex.HttpStatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        SyncWorker.OurLogger.Log(string.Format("BadRequest while getting modified contacts with a sync token.  Doing a full sync... ({0}-{1})", ex.HttpStatusCode, ex.Message), LogLevels.Detailed);
                        bGetAllContacts = true;
                    }
                    if (!bGetAllContacts)
                    {
                        throw ex;
                    }
                }


                if (bGetAllContacts)
                {
                    c = GetAllContacts_PAPI(nJobPercent);
                }
                else
                {
                    c = new List<CommonContact>();

                    // Repeat if we've got another page of results to ask for (although we're allowing up to 100 results at once) - I suppose that's a good chunk of the address book
                    while (response != null)
                    {
                        IList<Person> connections = response.Connections;
                        if (connections != null && connections.Count > 0)
                        {
                            foreach (Person p in connections)
                            {
                                CommonContact cmn = CovertGooglePerson2Common(p);
                                c.Add(cmn);

                                // Update sync time info
                                UpdateSyncTimeFromPerson(p);

                                nContactsRead++;
                                if (response.TotalItems != 0)
                                {
                                    SyncWorker.PercentDone = start_percent + (int)((((double)nContactsRead)/response.TotalItems.Value) * nJobPercent);
                                }
                            }
                        }

                        // Repeat if we've got another page of results to ask for
                        if (response.NextPageToken != null)
                        {
                            request.PageToken = response.NextPageToken;
                            if (connections != null)
                            {
                                connections.Clear();
                            }
                            response = request.Execute();
                        }
                        else
                        {
                            // The next sync token arrives only on the last page, so it is stored
                            // once paging ends.
                            SyncToken = response.NextSyncToken;
                            break;
                        }
                    }
                }
            }

            // Mark for removal any contacts that are in our ID Mappings that didn't come back from Google just now
            // (i.e., they were silently removed from Google)
            if (bGetAllContacts)
            {
                // Only after a full read can absence mean deletion. Every Google ID the mapper
                // knows that did not come back is turned into a stub contact carrying just the ID
                // and Deleted = true. The lookup is a nested scan, so its cost grows with mapped
                // IDs times returned contacts.
                foreach (KeyValuePair<string, string> p in mapper.GoogleID2CRC)
                {
                    bool bFound = false;
                    foreach (CommonContact cmn in c)
                    {
                        if (cmn.GoogleID == p.Key)
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        CommonContact deleted = new CommonContact();
                        deleted.GoogleID = p.Key;
                        deleted.Deleted = true;
                        c.Add(deleted);
                    }
                }
            }

            // Return a list of all changed or deleted contacts in the GoogleID form the base server class uses
            // NOTE: due to some sort of lag issue, Google sometimes returns contacts in this modified list that aren't actually past the sync token / that we've already seen before if
            //       they've been multiply modified ... started happening with the full get all contacts version of this above ...
            // Make sure to add add one second to the last update time ... allows us to filter exact second repeats below
            DateTime comparer = lastupdatetime.AddSeconds(1);
            // Drops contacts whose Google update time is not strictly after the last sync time
            // plus one second. Deleted contacts skip this check because they carry no update time.
            // For example, with a last sync at 10:00:00.000Z the comparer is 10:00:01.000Z, so a
            // contact stamped 10:00:00.800Z or exactly 10:00:01.000Z is removed and one stamped
            // 10:00:01.200Z is kept. Walking forward with RemoveAt(i) and then i-- revisits the
            // slot that the removal shifted down.
            for (int i = 0; i < c.Count; i++)
            {
                if (!c[i].Deleted)
                {
                    DateTime gto;
                    // GooglePersonUpdateTime is written with the "o" round-trip format from a UTC
                    // DateTime, so RoundtripKind parses it back as UTC and it compares correctly
                    // against lastupdatetime. A contact without that value fails to parse here and
                    // aborts the whole read with an exception.
                    if (!DateTime.TryParse(c[i].GooglePersonUpdateTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out gto))
                    {
                        string strTimeErr = string.Format("Google contact ({0}) had an unknown updateTime: ({1})\n", CommonContact.CContactDisplayString(c[i]), c[i].GooglePersonUpdateTime);
                        SyncWorker.OurLogger.Log(strTimeErr, LogLevels.Standard);
                        throw new ApplicationException(strTimeErr);
                    }
                    else
                    {
                        if (gto <= comparer)
                        {
                            SyncWorker.OurLogger.Log(string.Format("Returned Google contact \"{0}\" has a last update time ({1}) that isn't after last sync time ({2}), removing...", CommonContact.CContactDisplayString(c[i]), gto.ToString("o"), lastupdatetime.ToString("o")), LogLevels.Detailed);
                            c.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }

            // SyncTime stays unset when no returned person carried a contact update time, so it is
            // seeded from the mapper to keep the getter from throwing later.
            if (!IsSyncTimeSet)
            {
                SyncTime = mapper.GoogleLastSync;
            }
            return c;
        }

        // Delete a batch of contacts from Google
        internal void DeleteContacts_PAPI(List<CommonContact> contactlist)
        {
            SyncWorker.Status = string.Format("Deleting {0} Contacts from Google", contactlist.Count);

            if (contactlist.Count == 0)
            {
                return;
            }

            // Make sure we're logged in to the PeopleService
            if (!bLoggedIn)
            {
                Login().Wait();
            }

            // Now do one big batch delete
            try
            {
                // Create a batch for each 500 resource names
                PeopleResource peopleResource = new PeopleResource(pss);
                BatchDeleteContactsRequest bdcr = new BatchDeleteContactsRequest();
                bdcr.ResourceNames = new List<string>();
                int nInBatch = 0;
                // Same 500-name batching as DeleteAllContacts_PAPI. A failed batch fails as a
                // whole and stops the remaining batches.
                for (int i = 0; i < contactlist.Count; i++)
                {
                    bdcr.ResourceNames.Add(contactlist[i].GoogleID);
                    nInBatch++;
                    if (nInBatch == 500)
                    {
                        peopleResource.BatchDeleteContacts(bdcr).Execute();
                        bdcr.ResourceNames.Clear();
                        nInBatch = 0;
                    }
                }

                // Execute batch for remaining names
                if (nInBatch > 0)
                {
                    peopleResource.BatchDeleteContacts(bdcr).Execute();
                }
            }
            catch (GoogleApiException ex)
            {
                // The batch delete fails as a whole if one contact fails
                string strErr = string.Format("Google API exception ({0}) received when attempting to batch delete contacts from Google.  ({1})", ex.HttpStatusCode, ex.Message);
                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                throw ex;
            }
        }

        // Update some contacts on the Google Contact server ... for now, this will by necessity / current functionality be just a write of the local contact
        // we don't try to pull the most recent Google version and patch it at all
        internal void UpdateContacts_PAPI(List<CommonContact> contactlist)
        {
            // Update contacts with their availableelements (including updated positions in their group membership lists??)
            bool bBatchUpdate = true;
            SyncWorker.Status = string.Format("Updating {0} Contacts on Google", contactlist.Count);

            if (contactlist.Count == 0)
            {
                return;
            }

            // Instantiate update photo request (required even below) for source updates
            PeopleResource peopleResource = new PeopleResource(pss);
            // Request with constant flags for read source, and full person metadata - photo array length is all we need from read
            UpdateContactPhotoRequest bup = new UpdateContactPhotoRequest();

            // RESOURCE NAME MAY CHANGE AS WELL.  BE SURE TO UPDATE OUR CONTACT OBJECT IN BOTH BACKUPS WHEN RUNNING ANY OF THIS STUFF
            if (!bBatchUpdate)
            {
                // Update the person using their resource name with the available information
                int count = 0;
                foreach (CommonContact c in contactlist)
                {
                    // We need to fetch existing PhotoUrl to see if we need to upload a photo again below
                    Person p;
                    bool bHadPhoto = false;
                    count++;
                    try
                    {
                        PeopleResource.GetRequest gpr = new PeopleResource.GetRequest(pss, c.GoogleID);
                        gpr.PersonFields = readpersonfields;
                        gpr.Sources = PeopleResource.GetRequest.SourcesEnum.READSOURCETYPECONTACT;

                        // Execute the fetch before the update -- we need to know if we had a photo
                        p = gpr.Execute();

                        UpdateSyncTimeFromPerson(p);

                        if (p.Photos != null && p.Photos.Count >= 1)
                        {
                            // Remember whether the contact had a non-default photo, so the photo can be deleted below when removed locally
                            if (!p.Photos[0].Default__.HasValue || (p.Photos[0].Default__.HasValue && !p.Photos[0].Default__.Value))
                            {
                                bHadPhoto = true;
                            }
                        }
                    }
                    catch (GoogleApiException ex)
                    {
                        string strErr = string.Format("Google API exception ({0}) received when attempting to retrieve for update the contact \"{1}\" on Google.  ({2})", ex.HttpStatusCode, CommonContact.CContactDisplayString(c), ex.Message);
                        SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                        throw ex;
                    }

                    try
                    {
                        // Convert common contact to Google person format
                        Person p2 = ConvertCommon2GooglePerson(p, c, false);
                        PeopleResource.UpdateContactRequest ucr = new PeopleResource.UpdateContactRequest(pss, p2, c.GoogleID);
                        ucr.UpdatePersonFields = updatepersonfields;
                        ucr.PersonFields = updatepersonfields + ",metadata";
                        ucr.Sources = PeopleResource.UpdateContactRequest.SourcesEnum.READSOURCETYPECONTACT;

                        Person resp = ucr.Execute();

                        // Must record return value resource identifier as Google changes it whenever you write!!
                        c.GoogleID = resp.ResourceName;

                        // Update sync time info
                        UpdateSyncTimeFromPerson(resp);

                        if (string.IsNullOrEmpty(c.GoogleID))
                        {
                            throw new ApplicationException(string.Format("Error updating contact to Google.  Failed to get ResourceName for {0}.", CommonContact.CContactDisplayString(c)));
                        }
                    }
                    catch (GoogleApiException ex)
                    {
                        string strErr = string.Format("Google API exception ({0}) received when attempting to update the contact \"{1}\" on Google.  ({2})", ex.HttpStatusCode, CommonContact.CContactDisplayString(c), ex.Message);
                        SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                        throw ex;
                    }

                    // Update photos the same as on add
                    // Add photos to each contact as well
                    if (c.PhotoState == PhotoStates.JPEGPhoto)
                    {
                        Random rnd = new Random();
                        for (int i = 0; i < 6; i++)
                        {
                            try
                            {
                                SyncWorker.Status = string.Format("Updating Google Contact Photos ({0} of {1})", count, contactlist.Count);

                                // Convert image into bytes and then regular string as expected by the API
                                MemoryStream ms = new MemoryStream();
                                c.PhotoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                ms.Seek(0, SeekOrigin.Begin);
                                BinaryReader reader = new BinaryReader(ms);
                                var imageBytes = reader.ReadBytes((int)ms.Length);
                                bup.PhotoBytes = (Convert.ToBase64String(imageBytes, 0, imageBytes.Length));

                                bup.PersonFields = "metadata";
                                bup.Sources = new List<string>();
                                bup.Sources.Add("READ_SOURCE_TYPE_CONTACT");

                                UpdateContactPhotoResponse r = peopleResource.UpdateContactPhoto(bup, c.GoogleID).Execute();

                                // Update sync time info
                                UpdateSyncTimeFromPerson(r.Person);

                                // If the contact had no photo before, we've added a new one, which Google takes longer to reflect in the sync token
                                if (!bHadPhoto)
                                {
                                    m_addedphoto = true;
                                }
                                break;
                            }
                            catch (GoogleApiException ex)
                            {
                                // retry if we get a 429 after a randomized backoff
                                if (i < 5 && (int)ex.HttpStatusCode == 429)
                                {
                                    int sleepTime = (int)((Math.Pow(2.0, i) * 1000) + rnd.Next(1001));
                                    SyncWorker.OurLogger.Log(string.Format("Update1Photo-Exceeded Google Rate Limit (Try {0}): Will try again in {1}ms...", i + 1, sleepTime), LogLevels.Detailed);
                                    Thread.Sleep(sleepTime);
                                    continue;
                                }

                                else
                                {
                                    // Google won't accept a photo this size/resolution
                                    string strErr = string.Format("Error A \"{0}-{1}\" while updating photo for \"{2}\"\nError Details: {3}", ex.HttpStatusCode, ex.Message, CommonContact.CContactDisplayString(c), ex);
                                    SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                    break;
                                }
                            }
                        }
                    }
                    // We need to delete the existing photo on Google if it isn't there anymore ...
                    else if (c.PhotoState == PhotoStates.NoPhoto)
                    {
                        if (bHadPhoto)
                        {
                            // Delete the photo and update the sync time
                            try
                            {
                                PeopleResource.DeleteContactPhotoRequest dcp = new PeopleResource.DeleteContactPhotoRequest(pss, c.GoogleID);
                                dcp.PersonFields = "metadata";
                                DeleteContactPhotoResponse dr = dcp.Execute();

                                // Update sync time info
                                UpdateSyncTimeFromPerson(dr.Person);
                            }
                            catch (Exception ex)
                            {
                                string strErr = string.Format("Unable to delete photo for \"{0}\" on Google.\nError Details:{1}", CommonContact.CContactDisplayString(c), ex);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                throw ex;
                            }
                        }
                    }
                }
            }
            else
            {
                // First get all the Google persons corresponding to what the CommonContact says they are
                List<PersonResponse> googletomodify = new List<PersonResponse>();
                int nInBatch = 0;
                try
                {
                    PeopleResource.GetBatchGetRequest gpr = new PeopleResource.GetBatchGetRequest(pss);
                    gpr.PersonFields = readpersonfields;
                    gpr.Sources = PeopleResource.GetBatchGetRequest.SourcesEnum.READSOURCETYPECONTACT;

                    List<string> reslist = new List<string>();
                    foreach (CommonContact c in contactlist)
                    {
                        reslist.Add(c.GoogleID);
                        nInBatch++;
                        // Batches of 200 resource names per batch get. reslist is reused, so it is
                        // cleared only after Execute has sent the request.
                        if (nInBatch == 200)
                        {
                            gpr.ResourceNames = reslist;
                            GetPeopleResponse gpr2 = gpr.Execute();
                            UpddateGoogleIDFromBatchGetRequest(gpr2, contactlist);
                            googletomodify.AddRange(gpr2.Responses);
                            nInBatch = 0;
                            reslist.Clear();
                        }
                    }

                    // Execute batch for remaining names
                    if (nInBatch > 0)
                    {
                        gpr.ResourceNames = reslist;
                        GetPeopleResponse gpr2 = gpr.Execute();
                        UpddateGoogleIDFromBatchGetRequest(gpr2, contactlist);
                        googletomodify.AddRange(gpr2.Responses);
                    }
                }
                catch (GoogleApiException ex)
                {
                    string strErr = string.Format("Google API exception ({0}) received when attempting to bulk retrieve for update on Google.  ({1})", ex.HttpStatusCode, ex.Message);
                    SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                    throw ex;
                }

                // Send this batch back out for update after merging our changes
                BatchUpdateContactsResponse busr = null;
                // Now push the batch back into Google
                BatchUpdateContactsRequest bupr = new BatchUpdateContactsRequest();
                // Only these fields are written. ReadMask adds metadata so each returned person
                // carries the update times for UpdateSyncTimeFromPerson.
                bupr.UpdateMask = updatepersonfields;
                bupr.ReadMask = updatepersonfields + ",metadata";
                bupr.Sources = new List<string>();
                bupr.Sources.Add("READ_SOURCE_TYPE_CONTACT");
                Dictionary<string, Person> modified = new Dictionary<string, Person>();
                nInBatch = 0;

                try
                {
                    // The persons read above are matched to contacts by resource name.
                    // UpddateGoogleIDFromBatchGetRequest has already rewritten any GoogleIDs that
                    // Google changed, so the match uses the current names.
                    foreach (PersonResponse pr in googletomodify)
                    {
                        bool bFound=false;
                        foreach(CommonContact c in contactlist)
                        {
                            if (c.GoogleID == pr.Person.ResourceName)
                            {
                                // ConvertCommon2GooglePerson returns the Person it was given when
                                // one is passed, so this edits pr.Person in place. That edited
                                // object is what goes into the batch below.
                                ConvertCommon2GooglePerson(pr.Person, c, false);
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            throw new ApplicationException(string.Format("Error updating contacts on Google.  Didn't find match between read resources and contact list."));
                        }

                                // Insert converted person into the batch request
                                modified.Add(pr.Person.ResourceName, pr.Person);
                        nInBatch++;
                        // Batches of 200 contacts per update request. After each batch the
                        // returned resource names are written back into contactlist before the
                        // next lookups.
                        if (nInBatch == 200)
                        {
                            bupr.Contacts = modified;
                            busr = peopleResource.BatchUpdateContacts(bupr).Execute();
                            UpddateGoogleIDFromBatchUpdateRequest(busr, contactlist, modified);
                            nInBatch = 0;
                            modified.Clear();
                        }
                    }

                    // Execute batch for remaining names
                    if (nInBatch > 0)
                    {
                        bupr.Contacts = modified;
                        busr = peopleResource.BatchUpdateContacts(bupr).Execute();
                        UpddateGoogleIDFromBatchUpdateRequest(busr, contactlist, modified);
                    }
                }
                catch (GoogleApiException ex)
                {
                    string strErr = string.Format("Google API exception ({0}) received when attempting to bulk update on Google.  ({1})", ex.HttpStatusCode, ex.Message);
                    SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                    throw ex;
                }

                // Update Photos as well - we need to know if a photo existed before we send back info, which we take from the persons read above
                int count = 0;
                // Photo presence comes from the persons read before the update, which tells
                // whether removing the local photo must delete one on Google.
                foreach (CommonContact c in contactlist)
                {
                    count++;

                    bool bHadPhoto = false;
                    bool bFound = false;

                    foreach (PersonResponse pr in googletomodify)
                    {
                        // Compare resource strings between our contact list and the returned Google Person
                        if (c.GoogleID == pr.Person.ResourceName)
                        {
                            Person p = pr.Person;
                            if (p.Photos != null && p.Photos.Count >= 1)
                            {
                                // Remember whether the contact had a non-default photo, so the photo can be deleted below when removed locally
                                if (!p.Photos[0].Default__.HasValue || (p.Photos[0].Default__.HasValue && !p.Photos[0].Default__.Value))
                                {
                                    bHadPhoto = true;
                                }
                            }
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        throw new ApplicationException(string.Format("Error batch updating photos on Google.  Didn't find match between read resources and contact list."));
                    }

                    // Update photos the same as on add
                    // Add photos to each contact as well
                    if (c.PhotoState == PhotoStates.JPEGPhoto)
                    {
                        Random rnd = new Random();
                        for (int i = 0; i < 6; i++)
                        {
                            try
                            {
                                SyncWorker.Status = string.Format("Updating Google Contact Photos ({0} of {1})", count, contactlist.Count);

                                // Convert image into bytes and then regular string as expected by the API
                                MemoryStream ms = new MemoryStream();
                                c.PhotoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                ms.Seek(0, SeekOrigin.Begin);
                                BinaryReader reader = new BinaryReader(ms);
                                var imageBytes = reader.ReadBytes((int)ms.Length);
                                bup.PhotoBytes = (Convert.ToBase64String(imageBytes, 0, imageBytes.Length));

                                bup.PersonFields = "metadata";

                                UpdateContactPhotoResponse r = peopleResource.UpdateContactPhoto(bup, c.GoogleID).Execute();

                                // Update sync time info
                                UpdateSyncTimeFromPerson(r.Person);

                                // If the contact had no photo before, we've added a new one, which Google takes longer to reflect in the sync token
                                if (!bHadPhoto)
                                {
                                    m_addedphoto = true;
                                }
                                break;
                            }
                            catch (GoogleApiException ex)
                            {
                                // retry if we get a 429 after a randomized backoff
                                if (i < 5 && (int)ex.HttpStatusCode == 429)
                                {
                                    int sleepTime = (int)((Math.Pow(2.0, i) * 1000) + rnd.Next(1001));
                                    SyncWorker.OurLogger.Log(string.Format("UpdatePhoto-Exceeded Google Rate Limit (Try {0}): Will try again in {1}ms...", i + 1, sleepTime), LogLevels.Detailed);
                                    Thread.Sleep(sleepTime);
                                    continue;
                                }

                                else
                                {
                                    // Google won't accept a photo this size/resolution
                                    string strErr = string.Format("Error \"{0}-{1}\" while updating photo for \"{2}\"\nError Details: {3}", ex.HttpStatusCode, ex.Message, CommonContact.CContactDisplayString(c), ex);
                                    SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                    break;
                                }
                            }
                        }
                    }
                    // We need to delete the existing photo on Google if it isn't there anymore ...
                    else if (c.PhotoState == PhotoStates.NoPhoto)
                    {
                        if (bHadPhoto)
                        {
                            // Delete the photo and update the sync time
                            try
                            {
                                PeopleResource.DeleteContactPhotoRequest dcp = new PeopleResource.DeleteContactPhotoRequest(pss, c.GoogleID);
                                dcp.PersonFields = "metadata";
                                DeleteContactPhotoResponse dr = dcp.Execute();

                                // Update sync time info
                                UpdateSyncTimeFromPerson(dr.Person);
                            }
                            catch (Exception ex)
                            {
                                string strErr = string.Format("Unable to (batch) delete photo for \"{0}\" on Google.\nError Details:{1}", CommonContact.CContactDisplayString(c), ex);
                                SyncWorker.OurLogger.Log(strErr, LogLevels.Standard);
                                throw ex;
                            }
                        }
                    }
                }
            }
        }

        private string GPersonDisplayString(Person person)
        {
            string s = "";
            // Names must not be null. An empty list or empty parts give "<No Name>".
            if (person.Names.Count >= 1)
            {
                if (string.IsNullOrEmpty(person.Names[0].DisplayName))
                {
                    if (!string.IsNullOrEmpty(person.Names[0].HonorificPrefix))
                    {
                        s = person.Names[0].HonorificPrefix;
                    }
                    else
                    {
                        s=  "";
                    }
                    if (!string.IsNullOrEmpty(person.Names[0].GivenName))
                    {
                        s += (s.Length > 0 ? " " : "") + person.Names[0].GivenName;
                    }
                    if (!string.IsNullOrEmpty(person.Names[0].MiddleName))
                    {
                        s += (s.Length > 0 ? " " : "") + person.Names[0].MiddleName;
                    }
                    if (!string.IsNullOrEmpty(person.Names[0].FamilyName))
                    {
                        s += (s.Length > 0 ? " " : "") + person.Names[0].FamilyName;
                    }
                    if (!string.IsNullOrEmpty(person.Names[0].HonorificSuffix))
                    {
                        s += (s.Length > 0 ? " " : "") + person.Names[0].HonorificSuffix;
                    }
                }
                else
                {
                    s = person.Names[0].DisplayName;
                }
            }
            // The fallback text keeps log messages readable for contacts with no name at all.
            if (string.IsNullOrEmpty(s))
            {
                s = "<No Name>";
            }
            return s;
        }
        // Update synctime using the times in this person, if they are greater than our last tracked update time
        private void UpdateSyncTimeFromPerson(Person p)
        {
            // A null person or one without source metadata leaves the sync time as it was.
            if (p != null && p.Metadata != null && p.Metadata.Sources != null)
            {
                foreach (Source s in p.Metadata.Sources)
                {
                    if (s.Type == "CONTACT")
                    {
                        if (s.UpdateTimeDateTimeOffset.HasValue)
                        {
                            DateTimeOffset dtos = s.UpdateTimeDateTimeOffset.Value;
                            DateTime dtutc = dtos.UtcDateTime;
                            // Sync time only moves forward. The first CONTACT source with an
                            // update time decides, and an older one leaves SyncTime unchanged.
                            if (IsSyncTimeSet && dtutc <= SyncTime)
                            {
                                break;
                            }
                            SyncTime = dtutc;
                            break;
                        }
                    }
                }
            }
        }
    }
}
