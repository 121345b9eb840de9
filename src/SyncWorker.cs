/*
 * Runs one contact sync between the Handy address book and a Google account, driven by an
 * eight-line command file. StartSync builds the data file paths, parses and checks the command
 * file, then dispatches on the sync type to a two-way merge, a Google-to-Handy overwrite or a
 * Handy-to-Google overwrite. Each of these talks to HandyServer and GoogleServer and records
 * contact ID pairs with CRCs in an IDMapper that later two-way syncs read back. Status, progress
 * and the stop flag are static, and every write to Status or PercentDone throws
 * UserCancelledException once AbortSync has set the flag, so those writes act as cancellation
 * points. StartSync ends by setting RetValue and then the finished flag that IsSyncDone reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;

using System.Windows.Forms;

namespace HABGSync
{
    class SyncWorker
    {

        /// <summary>
        /// Book description from the second line of the command file; StartSync echoes it into the
        /// log.
        /// </summary>
        private static string m_syncbookdesc;

        /// <summary>
        /// Username and password come from lines six and seven of the command file and are handed
        /// to each GoogleServer this class creates; StartSync rejects an empty username.
        /// </summary>
        private static string m_username;
        private static string m_password;
        private static string m_accesscode;

        /// <summary>
        /// Parsed from line three of the command file; selects which of the three sync methods
        /// StartSync runs.
        /// </summary>
        private static SyncTypes m_synctype;
        /// <summary>
        /// StartSync throws if line four parses to zero, so once setup passes this is true.
        /// </summary>
        private static bool m_synconlymycontacts;


        /// <summary>
        /// Written in StartSync's finally block, so it becomes true on every exit path; volatile so
        /// a thread polling IsSyncDone sees the write.
        /// </summary>
        private volatile bool m_SyncFinished;

        /// <summary>
        /// Result code: -1 is the constructor default and the cancel result, 1 success, -2 an
        /// ApplicationException, -3 a Google API error, -4 any other exception.
        /// </summary>
        private volatile int m_nRetValue;

        /// <summary>
        /// Static, so AbortSync on any instance stops whichever sync is running; read and written
        /// through ShouldStop under stopLock.
        /// </summary>
        private static volatile bool m_bShouldStop = false;

        private static readonly object stopLock = new object();

        /// <summary>
        /// Shared progress text and percentage, volatile so readers on other threads get current
        /// values.
        /// </summary>
        private static volatile string m_strStatus = "Initializing...";
        private static volatile int m_nPercentDone = 0;

        /// <summary>
        /// Protocol version from the first command-file line; StartSync accepts only 3.
        /// </summary>
        private static int m_talkversion = 0;
        private static RunTypes m_runtype = RunTypes.RUNTYPE_MANUAL;

        /// <summary>
        /// Created at the start of StartSync and disposed and nulled in its finally; the Status
        /// setter checks for null because it can run while no logger exists.
        /// </summary>
        private static Logger m_ourlogger = null;


        //**** some helper and sync methods

        #region helpers

        private void SyncGroupsFirstTime(HandyServer handy, GoogleServer gserver)
        {

            // Merges category names case-insensitively: duplicates within each list are dropped, a
            // name present on only one side is added to the other, and nothing is deleted on
            // either side. ApplicationExceptions pass through unchanged; any other exception is
            // wrapped with an "ERROR Syncing Groups" message.
            try
            {
                List<string> hlist = handy.GetAllCategories();
                List<string> glist = gserver.GetAllCategories();

                //**** USER OBJECT ****
                PercentDone = 5;


                //1st make sure there are no duplicates
                for (int i = 0; i < hlist.Count; i++)
                {
                    // j starts after i and steps back after each RemoveAt, so the item that shifts
                    // into slot j is still compared; e.g. [Work, work, WORK] leaves [Work].
                    for (int j = i + 1; j < hlist.Count; j++)
                    {
                        if (String.Compare(hlist[i], hlist[j], true) == 0)
                        {
                            //this is a duplicate, just delete it
                            string msg = String.Format("Duplicate category found in {0}.  Duplicate category is: {1}", Constants.szHandyClientAppName, hlist[j]);
                            OurLogger.Log(msg, LogLevels.Standard);

                            hlist.RemoveAt(j); //delete it
                            j--;

                        }
                    }
                }
                // Same pass for Google groups, except these duplicates are logged only at Detailed
                // level while Handy ones log at Standard.
                for (int i = 0; i < glist.Count; i++)
                {
                    for (int j = i + 1; j < glist.Count; j++)
                    {
                        if (String.Compare(glist[i], glist[j], true) == 0)
                        {
                            //this is a duplicate, just delete it
                            string msg = String.Format("Duplicate group read from Google.  Duplicate group is: {0}", glist[j]);
                            OurLogger.Log(msg, LogLevels.Detailed);
                            
                            glist.RemoveAt(j); //delete it
                            j--;

                        }
                    }
                }

                List<string> ToHandy = new List<string>();
                List<string> ToGoogle = new List<string>();

                //2nd see what the differences are
                for (int i = 0; i < hlist.Count; i++)
                {
                    bool bfound = false;

                    for (int j = 0; j < glist.Count; j++)
                    {
                        // A match removes the name from both lists and steps both indexes back;
                        // the break ends the inner loop and bfound keeps the name out of ToGoogle.
                        // E.g. hlist [Family, Work] and glist [work, Golf]: Family goes to
                        // ToGoogle, Work and work are removed, leaving hlist [Family] and glist
                        // [Golf].
                        if (String.Compare(hlist[i], glist[j], true) == 0)
                        {
                            bfound = true;
                            hlist.RemoveAt(i);
                            i--;
                            glist.RemoveAt(j);
                            j--;
                        }

                        if (bfound)
                            break;
                    }
                    if (!bfound)
                    {
                        ToGoogle.Add(hlist[i]);
                    }
                }

                // Every shared name was already removed by the loop above, so each name still in
                // glist finds no match and goes to ToHandy; in that example Golf is queued.
                for (int i = 0; i < glist.Count; i++)
                {
                    bool bfound = false;

                    for (int j = 0; j < hlist.Count; j++)
                    {
                        if (String.Compare(glist[i], hlist[j], true) == 0)
                        {
                            bfound = true;
                            glist.RemoveAt(i);
                            i--;
                            hlist.RemoveAt(j);
                            j--;
                        }

                        if (bfound)
                            break;
                    }
                    if (!bfound)
                    {
                        ToHandy.Add(glist[i]);
                    }
                }


                //3rd add missing categories to Google
                //handle remaining elements in list ToGoogle
                Status = "Adding Groups";

                gserver.AddGroups_PAPI(ToGoogle);


                //4th add missing categories to Handy
                //handle remaining elements in list ToHandy

                handy.AddCategories(ToHandy);



                PercentDone=10;
            }
            catch (ApplicationException a)
            {
                throw a;
            }
            catch (Exception e)
            {
                // The wrapper keeps the original exception as its inner exception, and StartSync
                // logs the full details at Standard level.
                throw new ApplicationException(String.Format("ERROR Syncing Groups: {0}", e.Message), e);
            }

        }

        /// <summary>
        /// A map that loads means an earlier sync completed, so only changes since then are
        /// exchanged; otherwise every contact on both sides is compared and the result becomes the
        /// new map. Groups are merged first in both cases.
        /// </summary>
        public void Sync2Way()
        {

            HandyServer myhandy = new HandyServer();
            GoogleServer mygoogle = new GoogleServer(Username, Password);


            IDMapper mymapper = new IDMapper();

            //if a IDMapper exists then we are synced and we should only do a fast/full sync
            if (mymapper.LoadMap())
            {
                SyncGroupsFirstTime(myhandy, mygoogle); //this step is necessary but may not add anything
                SyncContactsFast(myhandy, mygoogle, mymapper);
            }
            else
            {
                //otherwise do a full/slow first time sync
                SyncGroupsFirstTime(myhandy, mygoogle);
                List<CommonContact> livecontacts = SyncContactsFirstTime(myhandy, mygoogle);
                
                // livecontacts holds every contact that should now exist on both sides, with both
                // IDs where paired; StoreMap saves it as the baseline the next fast sync compares
                // against.
                mymapper.StoreMap(livecontacts, mygoogle);
            }

          

        }

        /// <summary>
        /// Fetches changes on both sides since the last sync, reduces them to one entry per
        /// contact, drops echoes of what the previous sync wrote by comparing CRCs, sorts the rest
        /// into delete, update and add lists for each side, applies them Handy first then Google,
        /// and saves the mapper.
        /// </summary>
        private void SyncContactsFast(HandyServer handy, GoogleServer gserver, IDMapper mapper)
        {

            //handy modifications since last sync
            List<CommonContact> handychanges = handy.GetModDelContacts(mapper.HandyLastSync);

            //google modifications since last sync
            List<CommonContact> googlechanges = gserver.GetModDelContacts_PAPI(mapper, 20);

            //**** USER OBJECT ****
            PercentDone = 30;

            Status = "Organizing Changes";

            //eliminate duplicates
            for (int i = 0; i < googlechanges.Count; i++)
            {
                for (int j = i + 1; j < googlechanges.Count; j++)
                {
                    // For two entries with the same GoogleID, a live entry beats a deleted one and
                    // otherwise the earlier entry wins: i live or j deleted removes j; i deleted
                    // with j live removes i, and i-- with the break makes the outer loop revisit
                    // the item that shifted into slot i. E.g. [X deleted, X edited] leaves [X
                    // edited].
                    if (googlechanges[i].GoogleID == googlechanges[j].GoogleID)
                    {
                        if (!googlechanges[i].Deleted || googlechanges[j].Deleted)
                        {
                            googlechanges.RemoveAt(j);
                            j--;
                        }
                        else
                        {
                            googlechanges.RemoveAt(i);
                            i--;
                            break;
                        }
                    }
                }
            }

            // Same reduction for Handy changes, keyed by HandyID.
            for (int i = 0; i < handychanges.Count; i++)
            {
                for (int j = i + 1; j < handychanges.Count; j++)
                {
                    if (handychanges[i].HandyID == handychanges[j].HandyID)
                    {
                        if (!handychanges[i].Deleted || handychanges[j].Deleted)
                        {
                            handychanges.RemoveAt(j);
                            j--;
                        }
                        else
                        {
                            handychanges.RemoveAt(i);
                            i--;
                            break;
                        }
                    }
                }
            }

           
            //set the HandyIDs on Google Contacts that don't already have it set
            for (int i = 0; i < googlechanges.Count; i++)
            {
               
                // Copies the partner ID from the map; a Google change with no mapped Handy ID
                // stays unset and is treated below as new to Handy. Int32.Parse throws on a stored
                // value that is not an integer, ending the sync with code -4.
                string strhandy = mapper.GetHandyIDFromGoogleID(googlechanges[i].GoogleID);
                if (strhandy != null)
                {
                    int handyID = Int32.Parse(strhandy);
                    googlechanges[i].HandyID = handyID;
                }
              
            }

            //set the GoogleIDs on Handy Contacts that don't already have it set
            for (int i = 0; i < handychanges.Count; i++)
            {

                // Handy changes with no mapped Google ID stay unset and are added to Google as new
                // contacts below.
                string strgoogle = mapper.GetGoogleIDFromHandyID(handychanges[i].HandyID.ToString());
                if (strgoogle != null)
                {
                    handychanges[i].GoogleID = strgoogle;
                }

            }



            //remove those Google Contacts we just sent to them (updated them)
            for (int i = 0; i < googlechanges.Count; i++)
            {

                // Only live, already paired contacts are checked; if the CRC saved in the map
                // equals the CRC of the fetched copy, the contact is unchanged since this program
                // last wrote it, so it is not treated as a change.
                if (googlechanges[i].Deleted || !googlechanges[i].IsHandyIDSet)
                    continue;
                if (mapper.GetCRCFromGoogleID(googlechanges[i].GoogleID) == CommonContact.CommonContact2CRC(googlechanges[i]))
                {
                    //it's the same, just delete it silently
                    string msg = string.Format("Google contact \"{0}\" CRC ({1}) has not changed, removing...", CommonContact.CContactDisplayString(googlechanges[i]), CommonContact.CommonContact2CRC(googlechanges[i]));
                    OurLogger.Log(msg, LogLevels.Detailed);
                    googlechanges.RemoveAt(i);
                    i--;
                }
            }

            //remove those Handy Contacts we just sent to them (updated them)
            for (int i = 0; i < handychanges.Count; i++)
            {

                if (handychanges[i].Deleted || !handychanges[i].IsGoogleIDSet)
                    continue;

                // Same CRC check for Handy changes, using the map entry found by HandyID.
                if (mapper.GetCRCFromHandyID(handychanges[i].HandyID.ToString()) == CommonContact.CommonContact2CRC(handychanges[i]))
                {
                    //it's the same, just delete it silently
                    string msg = string.Format("Handy contact \"{0}\" CRC ({1}) has not changed, removing...", CommonContact.CContactDisplayString(handychanges[i]), CommonContact.CommonContact2CRC(handychanges[i]));
                    OurLogger.Log(msg, LogLevels.Detailed);
                    handychanges.RemoveAt(i);
                    i--;
                }
            }




            //now process all the remaining additions/modifications/deletions
            List<CommonContact> googledeletelist = new List<CommonContact>();
            List<CommonContact> googleupdatelist = new List<CommonContact>();
            List<CommonContact> googleaddlist = new List<CommonContact>();
            
            List<CommonContact> handydeletelist = new List<CommonContact>();
            List<CommonContact> handyupdatelist = new List<CommonContact>();
            List<CommonContact> handyaddlist = new List<CommonContact>();

            // Each Google change looks for the Handy change with the same HandyID; a matched Handy
            // entry is removed in every branch that uses it, so the Handy loop further down sees
            // only Handy changes with no Google counterpart.
            for (int i = 0; i < googlechanges.Count; i++)
            {
                //if it was assigned a handyid, find it in handy list
                int nHandyMatchIndex = -1;
                if (googlechanges[i].IsHandyIDSet)
                {
                    for (int j = 0; j < handychanges.Count; j++)
                    {
                        if (googlechanges[i].HandyID == handychanges[j].HandyID)
                        {
                            nHandyMatchIndex = j;
                            break;
                        }
                    }
                }

                // Deleted in Google, paired, with no Handy edit: the Handy copy is deleted and the
                // pairing dropped.
                if (googlechanges[i].Deleted && nHandyMatchIndex == -1 && googlechanges[i].IsHandyIDSet)
                {
                    //delete it from handy account
                    handydeletelist.Add(googlechanges[i]);
                    mapper.DeleteByGoogleID(googlechanges[i].GoogleID);
                    continue;
                }

                // Live in Google, paired, with no Handy edit: Google's version overwrites the
                // Handy copy, and the map CRC is refreshed after the update.
                if (!googlechanges[i].Deleted && nHandyMatchIndex == -1 && googlechanges[i].IsHandyIDSet)
                {
                    //update it in handy account - can't find it!
                    handyupdatelist.Add(googlechanges[i]);
                    continue;
                }

                // Never paired: the contact is new to Handy, and its map entry is written after
                // AddContacts.
                if (!googlechanges[i].Deleted && nHandyMatchIndex == -1 && !googlechanges[i].IsHandyIDSet )
                {
                    //add it to handy account
                    handyaddlist.Add(googlechanges[i]);
                    continue;
                }

                // These four checks cover every combination with no Handy match, so from here on
                // nHandyMatchIndex is a valid index.
                if (googlechanges[i].Deleted && nHandyMatchIndex == -1 && !googlechanges[i].IsHandyIDSet)
                {
                    //never synced to handy, nothing to do
                    continue;
                }

                // Deleted on both sides: only the mapper entry and the consumed Handy change are
                // removed; nothing is sent to either server.
                if (googlechanges[i].Deleted && handychanges[nHandyMatchIndex].Deleted)
                {
                    //deleted on both sides, just drop it from the mapper
                    mapper.DeleteByGoogleID(googlechanges[i].GoogleID);
                    handychanges.RemoveAt(nHandyMatchIndex);
                    continue;
                }

                // A Google deletion loses to a Handy edit: the Handy copy is added to Google as a
                // new contact and its old pairing is dropped.
                if (googlechanges[i].Deleted && !handychanges[nHandyMatchIndex].Deleted)
                {
                    //re-add the handy copy to google
                    googleaddlist.Add(handychanges[nHandyMatchIndex]);
                    mapper.DeleteByHandyID(handychanges[nHandyMatchIndex].HandyID);
                    handychanges.RemoveAt(nHandyMatchIndex);


                    continue;
                }

                // A Handy deletion loses to a Google edit: the Google copy is added to Handy as a
                // new contact and its old pairing is dropped.
                if (!googlechanges[i].Deleted && handychanges[nHandyMatchIndex].Deleted)
                {
                    //delete old handy copy and add/update new google to handy
                    handyaddlist.Add(googlechanges[i]);

                    //remove old entry
                    mapper.DeleteByGoogleID(googlechanges[i].GoogleID);

                    handychanges.RemoveAt(nHandyMatchIndex);

                    continue;
                }

                // Both sides edited: if the copies differ, each is added to the other side, so
                // each side then holds both versions; if AreEqual holds, nothing is queued and the
                // existing pairing stays.
                if (!googlechanges[i].Deleted && !handychanges[nHandyMatchIndex].Deleted)
                {
                    //compare other fields and resolve -
                    //for now add each copy to the other side

                    if (!CommonContact.AreEqual(googlechanges[i], handychanges[nHandyMatchIndex]))
                    {
                        googleaddlist.Add(handychanges[nHandyMatchIndex]);
                        handyaddlist.Add(googlechanges[i]);
                        //remove old entry
                        mapper.DeleteByGoogleID(googlechanges[i].GoogleID); //delete old google id

                    }

                    handychanges.RemoveAt(nHandyMatchIndex);

                    continue;
                }

            }


            // These Handy changes had no matching Google change; a deleted Handy contact with no
            // GoogleID fits none of the three branches and is dropped.
            for (int i = 0; i < handychanges.Count; i++)
            {

                // Paired and deleted in Handy: the Google copy is deleted and the pairing dropped.
                if (handychanges[i].Deleted && handychanges[i].IsGoogleIDSet)
                {
                    //delete in google
                    googledeletelist.Add(handychanges[i]);
                    mapper.DeleteByHandyID(handychanges[i].HandyID);
                    continue;
                }

                // Paired and live with no Google edit: Handy's version overwrites the Google copy.
                if (!handychanges[i].Deleted && handychanges[i].IsGoogleIDSet)
                {
                    //update in google
                    googleupdatelist.Add(handychanges[i]);
                    continue;
                }

                if (!handychanges[i].Deleted && !handychanges[i].IsGoogleIDSet)
                {
                    //add to google
                    googleaddlist.Add(handychanges[i]);
                    continue;
                }

            }


            //**** USER OBJECT ****
            PercentDone=35;




            //service the 6 lists

            handy.DeleteContacts(handydeletelist);


            // Handy is serviced before Google; each map write comes after its server call and
            // stores the CRC of the contact as sent, which is what the CRC checks above compare
            // against on the next fast sync.
            handy.UpdateContacts(handyupdatelist);

            //store in mapper
            foreach (CommonContact c in handyupdatelist)
            {
                mapper.UpdateMapCRC(c.GoogleID, c.HandyID, CommonContact.CommonContact2CRC(c));
            }

            handy.AddContacts(handyaddlist);

            //store in mapper
            foreach (CommonContact c in handyaddlist)
            {
                // AddToMap reads c.GoogleID and c.HandyID as they stand after AddContacts returns.
                mapper.AddToMap(c.GoogleID, c.HandyID, CommonContact.CommonContact2CRC(c));
            }

            //**** USER OBJECT ****
            PercentDone = 45;

            gserver.DeleteContacts_PAPI(googledeletelist);
            gserver.UpdateContacts_PAPI(googleupdatelist);


            //store in mapper
            foreach (CommonContact c in googleupdatelist)
            {
                // Map CRCs for Google updates are refreshed right after UpdateContacts_PAPI, so
                // the next fast sync sees these contacts as unchanged.
                mapper.UpdateMapCRC(c.GoogleID, c.HandyID, CommonContact.CommonContact2CRC(c));
            }

            //**** USER OBJECT ****
            PercentDone = 70;



            // The second argument, 15, equals the gap between the PercentDone values set around
            // this call, 70 and 85.
            gserver.AddContacts_PAPI(googleaddlist, 15);

            //store in mapper
            foreach (CommonContact c in googleaddlist)
            {
                // As with the Handy adds, the pairing uses the IDs held by each contact object
                // after the Google add call.
                mapper.AddToMap(c.GoogleID, c.HandyID, CommonContact.CommonContact2CRC(c));
            }


            //**** USER OBJECT ****
            PercentDone = 85;



            // Only writes sent to Google are counted; RefreshSyncToken_PAPI is skipped when
            // nothing was sent there.
            int nGoogleDirty = googledeletelist.Count +
                googleupdatelist.Count +
                googleaddlist.Count;
            if (nGoogleDirty > 0)
                gserver.RefreshSyncToken_PAPI(nGoogleDirty, 14);

            //**** USER OBJECT ****
            PercentDone = 99;

            //save mapper file to disk
            mapper.StoreMap(gserver);







        }




        /// <summary>
        /// Pairs contacts that AreEqual on both sides and copies every unpaired contact to the
        /// other side; the returned list holds all contacts that should now exist on both, with
        /// both IDs set on paired ones.
        /// </summary>
        private List<CommonContact> SyncContactsFirstTime(HandyServer handy, GoogleServer gserver)
        {
            //get all handy contacts
            List<CommonContact> allhandy = handy.GetAllContacts();

            //**** USER OBJECT ****
            PercentDone = 15;


            //get all google contacts
            List<CommonContact> allgoogle = gserver.GetAllContacts_PAPI(25);


            //**** USER OBJECT ****
            PercentDone = 40;


            List<CommonContact> livecontacts = new List<CommonContact>();


            //1st find which contacts are in both and remove those
            for (int i = 0; i < allhandy.Count; i++)
            {
                bool bfound = false;
                for (int j = 0; j < allgoogle.Count; j++)
                {
                    // A pair takes each other's IDs and the Handy copy is kept; both are removed
                    // from their lists, so each contact pairs at most once. E.g. Handy [A, B] and
                    // Google [B2, C] with B equal to B2 yield live [B], toGoogle [A], toHandy [C].
                    if (CommonContact.AreEqual(allhandy[i], allgoogle[j]))
                    {
                        allhandy[i].GoogleID = allgoogle[j].GoogleID;
                        allgoogle[j].HandyID = allhandy[i].HandyID;

                        //these are new contacts, but exist in both places, use the handy copy
                        livecontacts.Add(allhandy[i]);

                        bfound = true;
                        allhandy.RemoveAt(i);
                        i--;
                        allgoogle.RemoveAt(j);
                        j--;

                    }


                    if (bfound)
                        break;

                }
            }





            //**** USER OBJECT ****
            PercentDone = 45;



            //2nd add missing contacts to Google
            //assume handy is more up-to-date
            List<CommonContact> toGoogle = allhandy;

            // toGoogle and toHandy refer to the same list objects as allhandy and allgoogle; no
            // copies are made.
            List<CommonContact> toHandy = allgoogle;

            // 30 matches the gap between PercentDone 45 before this call and 75 after it.
            gserver.AddContacts_PAPI(toGoogle, 30);


            //**** USER OBJECT ****
            PercentDone = 75;



            //3rd add missing contacts to Handy

            handy.AddContacts(toHandy);

            //**** USER OBJECT ****
            PercentDone = 79;



            //add all other contacts
            livecontacts.AddRange(toGoogle);
            // livecontacts now holds the paired contacts followed by everything sent each way;
            // Sync2Way stores it as the map.
            livecontacts.AddRange(toHandy);

            // The token refresh runs only when something was added to Google.
            if(toGoogle.Count > 0)
                gserver.RefreshSyncToken_PAPI(toGoogle.Count, 20);


            //**** USER OBJECT ****
            PercentDone = 99;

            
            return livecontacts;


        }




        /// <summary>
        /// Overwrites Handy with Google: reads all Google contacts and groups, deletes all Handy
        /// contacts and categories, writes categories before contacts, then saves a map built from
        /// the Google list.
        /// </summary>
        public void SyncG2H()
        {

            GoogleServer mygoogle = new GoogleServer(Username, Password);

            List<CommonContact> glist = mygoogle.GetAllContacts_PAPI(55);

            //**** USER OBJECT ****
            PercentDone = 55;


            List<String> gcatlist = mygoogle.GetAllCategories();

            //**** USER OBJECT ****
            PercentDone = 70;



            HandyServer myhandy = new HandyServer();

            // Google data has been read in full before anything on Handy is deleted, so a failed
            // read leaves Handy untouched.
            myhandy.DeleteAllContacts();

            //**** USER OBJECT ****
            PercentDone = 80;

            myhandy.DeleteAllCategories();


            //**** USER OBJECT ****
            PercentDone = 85;

            myhandy.AddCategories(gcatlist);

            //**** USER OBJECT ****
            PercentDone = 86;


            myhandy.AddContacts(glist);

            //**** USER OBJECT ****
            PercentDone = 95;




            //store mapping data for future syncs
            IDMapper mymapper = new IDMapper();
            // The map is built from glist after AddContacts, using whatever IDs the contact
            // objects hold at that point.
            mymapper.StoreMap(glist, mygoogle);

            //**** USER OBJECT ****
            PercentDone = 100;


        }



        /// <summary>
        /// Overwrites Google with Handy: reads all Handy contacts and categories, deletes all
        /// Google contacts and groups, recreates the groups, adds the contacts, refreshes the sync
        /// token and saves a map built from the Handy list.
        /// </summary>
        public void SyncH2G()
        {

            HandyServer myhandy = new HandyServer();

            List<CommonContact> hlist = myhandy.GetAllContacts();

            //**** USER OBJECT ****
            PercentDone = 5;


            List<String> hcatlist = myhandy.GetAllCategories();

            //**** USER OBJECT ****
            PercentDone = 10;




            GoogleServer mygoogle = new GoogleServer(Username, Password);

            // Handy data has been read in full before anything on Google is deleted, so a failed
            // read leaves Google untouched.
            mygoogle.DeleteAllContacts_PAPI();

            //**** USER OBJECT ****
            PercentDone = 20;


            //delete all groups - removing even the "my contacts" group which we will create again
            //groups can have the same name in google and can contain nothing so this should be fine
            mygoogle.DeleteAllGroups_PAPI();

            //**** USER OBJECT ****
            PercentDone = 30;


            mygoogle.AddGroups_PAPI(hcatlist);
            
            //**** USER OBJECT ****
            PercentDone = 40;


            mygoogle.AddContacts_PAPI(hlist, 35);

            //**** USER OBJECT ****
            PercentDone = 75;

            // Skipped when Handy had no contacts, since nothing was added to Google.
            if (hlist.Count > 0)
                mygoogle.RefreshSyncToken_PAPI(hlist.Count, 24);


            //**** USER OBJECT ****
            PercentDone = 99;


            //store mapping data for future syncs
            IDMapper mymapper = new IDMapper();
            mymapper.StoreMap(hlist, mygoogle);

            //**** USER OBJECT ****
            PercentDone = 100;


        }



        #endregion

        #region properties and accessors


        /// <summary>
        /// Guarded by stopLock on top of the volatile field; written by AbortSync and read on every
        /// Status and PercentDone write and once in StartSync.
        /// </summary>
        public static bool ShouldStop
        {
            get
            {
                lock (stopLock)
                {
                    return m_bShouldStop;
                }
            }
            set
            {
                lock (stopLock)
                {
                    m_bShouldStop = value;
                }
            }
        }

        /// <summary>
        /// Setting Status logs the text at Detailed level when a logger exists, then throws
        /// UserCancelledException if a stop was requested; the new text is stored even on the write
        /// that cancels.
        /// </summary>
        public static string Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
                
                m_strStatus = value;
                if (OurLogger != null)
                    OurLogger.Log(m_strStatus, LogLevels.Detailed);

                if (ShouldStop)
                    throw new UserCancelledException("");
            }
        }

        public static int PercentDone
        {
            get
            {
                return m_nPercentDone;
            }
            set
            {
                // Clamped to 0..100, e.g. 120 stores 100 and -5 stores 0; like Status, the write
                // throws once a stop was requested, after the value is stored.
                m_nPercentDone = Math.Max(Math.Min(100, value), 0);
                if (ShouldStop)
                    throw new UserCancelledException("");
            }
        }

        /// <summary>
        /// Set from the first command-file line; StartSync accepts only 3.
        /// </summary>
        public static int TalkVersion
        {
            get
            {
                return m_talkversion;
            }
            set
            {
                m_talkversion = value;
            }
        }

        public static RunTypes RunType
        {
            get
            {
                return m_runtype;
            }
            set
            {
                m_runtype = value;
            }
        }

        public static string Syncbookdesc
        {
            get
            {
                return m_syncbookdesc;
            }
            set
            {
                m_syncbookdesc = value;
            }
        }


        public static string Username
        {
            get
            {
                return m_username;
            }
            set
            {
                m_username = value;
            }
        }

        public static string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }

        public static string Accesscode
        {
            get
            {
                return m_accesscode;
            }
            set
            {
                m_accesscode = value;
            }
        }

        private static SyncTypes SyncType
        {
            get
            {
                return m_synctype;
            }
            set
            {
                m_synctype = value;
            }
        }

        public static bool SyncOnlyMyContacts
        {
            get
            {
                return m_synconlymycontacts;
            }
            set
            {
                m_synconlymycontacts = value;
            }
        }



        public static Logger OurLogger
        {
            get
            {
                return m_ourlogger;
            }
            set
            {
                m_ourlogger = value;
            }
        }

        /// <summary>
        /// Read after the sync ends; see the result codes on m_nRetValue.
        /// </summary>
        public int RetValue
        {
            get
            {
                return m_nRetValue;
            }
            set
            {
                m_nRetValue = value;
            }
        }


        //return the version of the app in the format major.minor
        public static String Version
        {
            get
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return String.Format("{0}.{1}", info.ProductMajorPart, info.ProductMinorPart);
            }
        }

        #endregion


        /// <summary>
        /// Starts at -1 so a sync that returns early on a stop request reports the same code as a
        /// cancel.
        /// </summary>
        public SyncWorker()
        {
            //****USER OBJECT ****
            RetValue = -1;
        }

        /// <summary>
        /// Runs the whole sync on the calling thread and lets no exception escape: every failure is
        /// logged, shown in a message box and reduced to a RetValue code, and the finally block
        /// always marks the sync finished.
        /// </summary>
        public void StartSync()
        {







            try
            {

                //do Program Setup

                string ourappdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // Each path starts from the user's roaming application data folder and then gets a
                // fixed subfolder and file name joined on.
                Program.HABGSyncFile = ourappdata;
                Program.HABGSyncFile2 = ourappdata;
                Program.HABGSyncMap = ourappdata;
                Program.HABGSyncLog = ourappdata;
                Program.HABGSyncOAuth2 = ourappdata;
                Program.HABGSyncAppendLog = ourappdata;

                Program.HABGSyncFile = Path.Combine(Program.HABGSyncFile, "Handy Address Book\\GSync\\HABGsync.txt");
                Program.HABGSyncFile2 = Path.Combine(Program.HABGSyncFile2, "Handy Address Book\\GSync\\HABGsync2.txt");
                Program.HABGSyncMap = Path.Combine(Program.HABGSyncMap, "Handy Address Book\\GSync\\IDMap.txt");
                Program.HABGSyncLog = Path.Combine(Program.HABGSyncLog, "Handy Address Book\\GSync\\GSyncLog.txt");
                Program.HABGSyncOAuth2 = Path.Combine(Program.HABGSyncOAuth2, "Handy Address Book\\GSync\\OAuth2.txt");
                Program.HABGSyncAppendLog = Path.Combine(Program.HABGSyncAppendLog, "Handy Address Book\\GSync\\LogAppend.txt");




                #region load parameters from command file
                //load parameters from file
                OurLogger = new Logger();
                OurLogger.Log("Started sync: " + DateTime.Now, LogLevels.Standard);



                String[] cmds;
                try
                {
                    // Only a missing file gets the named message with code -2; other read errors,
                    // such as a missing folder, reach the generic handler as code -4.
                    cmds = File.ReadAllLines(Program.HABGSyncFile);
                }
                catch (FileNotFoundException e)
                {
                    throw new ApplicationException("Missing " + Program.HABGSyncFile, e);
                }

                // The version check comes before the line-count check, so a file with another
                // version fails on version even if its line count is also wrong; an empty file
                // leaves TalkVersion unchanged.
                if (cmds.Length >= 1)
                    TalkVersion = int.Parse(cmds[0]);



                //make sure we are talking the right protocol version
                if (TalkVersion != 3)
                    throw new ApplicationException(String.Format("Un-supported Google sync communication version.  Make sure you have the latest version of {0} installed.", Constants.szGSyncAppName));

                //check that the commands are properly formatted for the version requested
                if (cmds.Length != 8)
                    throw new ApplicationException(String.Format("Badly formatted command file {0}", cmds.Length));




                // The eight lines are: version, book description, sync type, only-my-contacts
                // flag, log level, username, password, run type. A numeric line that is not a
                // number makes int.Parse throw FormatException, reported as code -4.
                Syncbookdesc = cmds[1];
                // An out-of-range number still casts to the enum; e.g. 7 matches no case in the
                // switch below, so no sync runs and RetValue becomes 1.
                SyncType = (SyncTypes)int.Parse(cmds[2]);
                SyncOnlyMyContacts = int.Parse(cmds[3]) != 0;
                //we only do My Contacts
                if (SyncOnlyMyContacts == false)
                    throw new ApplicationException("Invalid option for Sync Only My Contacts");


                OurLogger.LogLevel = (LogLevels)int.Parse(cmds[4]);

                Username = cmds[5];
                Password = cmds[6];

                RunType = (RunTypes)int.Parse(cmds[7]);
                #endregion







                string authtype = "OAuth2";


                //check to see if the cancel button was pressed during initialization
                if (ShouldStop)
                    return;

                //can't do an empty email address
                if (Username.Length <= 0)
                {
                    throw new ApplicationException("Empty Email not allowed");
                }

                OurLogger.Log(String.Format("Syncing book: {0}\nGoogle Account: {1}\nAuthentication: {2}\nSync Type: {3}\nVersion: {4}",
                    Syncbookdesc,
                    Username,
                    authtype,
                    Enum.GetName(typeof(SyncTypes), SyncType),
                    Version
                    ), LogLevels.Detailed);


                // Each sync method runs to completion or throws; a cancel arrives as
                // UserCancelledException from a Status or PercentDone write.
                switch (SyncType)
                {
                    case SyncTypes.GSYNC_2WAY:
                        this.Sync2Way();
                        break;

                    case SyncTypes.GSYNC_G2H:
                        this.SyncG2H();
                        break;

                    case SyncTypes.GSYNC_H2G:
                        this.SyncH2G();
                        break;

                }





                //**** USER OBJECT ****
                RetValue = 1;

                OurLogger.Log("Finished sync: " + DateTime.Now, LogLevels.Standard);


            }



            catch (UserCancelledException)
            {
                // This handler has to stay above the ApplicationException one, because
                // UserCancelledException derives from it and C# rejects a catch already covered by
                // an earlier one.
                OurLogger.Log("User cancelled sync", LogLevels.Standard);
                RetValue = -1;

            }

            catch (ApplicationException e)
            {
                string s = String.Format("Application Error Message: {0}\n\nError Details:{1}", e.Message, e);
                OurLogger.Log(s, LogLevels.Standard);
                // A message starting with "BRIEF:" is shown without that prefix and without the
                // details, e.g. "BRIEF:No network" shows "No network"; the log still gets the full
                // text.
                if (e.Message.Length > 6 && e.Message.IndexOf("BRIEF:") == 0)
                {
                    s = e.Message.Substring(6);
                }
                MessageBox.Show(s, Constants.szGSyncAppName);
                RetValue = -2;
            }
            catch (Google.GoogleApiException e)
            {
                // The status code appears twice, formatted once directly and once through
                // Enum.GetName, before the Google error message.
                string s = String.Format("Google API Error ({0}-{1}): {2}", e.HttpStatusCode, Enum.GetName(typeof(HttpStatusCode), e.HttpStatusCode), e.Message);
                OurLogger.Log(s, LogLevels.Standard);
                OurLogger.Log(String.Format("Error Details:{0}", e), LogLevels.Standard);
                MessageBox.Show(s, Constants.szGSyncAppName);
                RetValue = -3;
            }

                
                
            
            catch (Exception e)
            {
                string s = String.Format("Unexpected exception caught\n\nError Details:{0}", e);
                OurLogger.Log(s, LogLevels.Standard);
                MessageBox.Show(s, Constants.szGSyncAppName);
                RetValue = -4;
            }
            finally
            {
                // Supplemental log lines are added between marker lines; any failure reading that
                // file, including its absence, is swallowed so it cannot change RetValue.
                if (OurLogger != null)
                {
                    try
                    {
                        string[] logappend = File.ReadAllLines(Program.HABGSyncAppendLog);

                        if (logappend.Length >= 1)
                        {
                            OurLogger.Log("=== Supplemental Log Start ===", LogLevels.Standard);
                            foreach (string log in logappend)
                                OurLogger.Log(log, LogLevels.Standard);
                            OurLogger.Log("=== Supplemental Log End ===", LogLevels.Standard);
                        }
                    }
                    catch
                    {
                    }

                    OurLogger.Dispose();
                }
                OurLogger = null;

                // Set last, after the logger is released and RetValue is final, so a caller that
                // sees IsSyncDone return true can read the result.
                m_SyncFinished = true;
            }
        }

        /// <summary>
        /// Only requests a stop; the running sync notices it at its next Status or PercentDone
        /// write, or at the check in StartSync, and unwinds through UserCancelledException.
        /// </summary>
        public void AbortSync()
        {
            ShouldStop = true;
        }

        public bool IsSyncDone()
        {
            return m_SyncFinished;
        }
    }
}
