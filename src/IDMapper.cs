using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace HABGSync
{
    /// <summary>
    /// Holds the one-to-one pairing of online and local contact IDs plus each contact's checksum,
    /// kept as four dictionaries that every add and delete must update together.
    /// </summary>
    class IDMapper
    {
        Dictionary<string, string> m_Google2HandyIDs = new Dictionary<string, string>();
        Dictionary<string, string> m_Handy2GoogleIDs = new Dictionary<string, string>();
        Dictionary<string, string> m_HandyID2CRC = new Dictionary<string, string>();
        Dictionary<string, string> m_GoogleID2CRC = new Dictionary<string, string>();

        DateTime m_googlelastsync;
        DateTime m_handylastsync;
        string m_lasttoken;

        public string GetGoogleIDFromHandyID(string handyid)
        {
            string gid = null;
            if (m_Handy2GoogleIDs.TryGetValue(handyid, out gid))
            {
                return gid;
            }
            return null;
        }

        public string GetHandyIDFromGoogleID(string googleid)
        {
            string hid = null;
            if (m_Google2HandyIDs.TryGetValue(googleid, out hid))
            {
                return hid;
            }
            return null;
        }

        public string GetCRCFromGoogleID(string googleid)
        {
            string crc = null;
            if (m_GoogleID2CRC.TryGetValue(googleid, out crc))
            {
                return crc;
            }
            return null;
        }

        public string GetCRCFromHandyID(string handyid)
        {
            string crc = null;
            if (m_HandyID2CRC.TryGetValue(handyid, out crc))
            {
                return crc;
            }
            return null;
        }

        public Dictionary<string, string> GoogleID2CRC { get { return m_GoogleID2CRC; } }
        public DateTime GoogleLastSync { get { return m_googlelastsync; } set { m_googlelastsync = value; } }
        public DateTime HandyLastSync { get { return m_handylastsync; } set { m_handylastsync = value; } }
        public String LastToken { get { return m_lasttoken; } set { m_lasttoken = value; } }

        /// <summary>
        /// Loads ID map file into memory into hash tables
        /// </summary>
        /// <returns>True if contacts were previously synchronized</returns>

        public bool LoadMap()
        {
            m_Google2HandyIDs.Clear();
            m_Handy2GoogleIDs.Clear();
            m_HandyID2CRC.Clear();
            m_GoogleID2CRC.Clear();

            String[] lines;
            try
            {
                lines = File.ReadAllLines(Program.HABGSyncMap);
            }
            catch (FileNotFoundException)
            {
                return false;
            }

            // The header alone must be STARTMAP, a version line and ENDMAP, so a file shorter than
            // 3 lines, or with either marker wrong, is rejected before any field is read.
            if (lines.Length < 3 || lines[0] != "STARTMAP" || lines[lines.Length - 1] != "ENDMAP")
            {
                throw new ApplicationException(
                    String.Format("Invalid format of ID mapping file: {0}", Program.HABGSyncMap)
                    );
            }

            // The version line decides the layout: formats 1 and 2 have no token line, so their
            // entries start one line earlier and the count check expects 9 fixed lines instead of
            // 10.
            int fileformat = int.Parse(lines[1]);
            if (!(fileformat == 1 || fileformat == 2 || fileformat == 3))
            {
                // Returning false here and below makes the caller treat the contacts as never
                // synchronized, so the whole map is discarded rather than reused against a
                // different book, user or filter setting.
                return false;
            }
            if (lines[2] != SyncWorker.Syncbookdesc)
            {
                return false;
            }
            if (lines[3] != SyncWorker.Username)
            {
                return false;
            }
            if (bool.Parse(lines[4]) != SyncWorker.SyncOnlyMyContacts)
            {
                return false;
            }

            int linecountoffset;
            if (fileformat < 3)
            {
                // Formats 1 and 2 stored times in this US-style pattern, which is first tried with
                // the invariant culture and then with the current culture if that parse fails.
                string format = "M/d/yyyy h:mm:ss tt";
                bool parsedok = false;
                try
                {
                    GoogleLastSync = DateTime.ParseExact(lines[5], format, CultureInfo.InvariantCulture);
                    // Only the online time is converted to UTC; the local address book time is
                    // kept as parsed.
                    GoogleLastSync = GoogleLastSync.ToUniversalTime();
                    HandyLastSync = DateTime.ParseExact(lines[6], format, CultureInfo.InvariantCulture);
                    parsedok = true;
                }
                catch (System.FormatException)
                {
                    parsedok = false;
                }
                if (!parsedok)
                {
                    GoogleLastSync = DateTime.ParseExact(lines[5], format, null).ToUniversalTime();
                    HandyLastSync = DateTime.ParseExact(lines[6], format, null);
                }
                LastToken = "";
            }
            else
            {
                // RoundtripKind keeps the UTC kind written by the "o" format in StoreMap, so the
                // times come back unchanged.
                GoogleLastSync = DateTime.Parse(lines[5], null, DateTimeStyles.RoundtripKind);
                HandyLastSync = DateTime.Parse(lines[6], null, DateTimeStyles.RoundtripKind);
                LastToken = lines[7];
            }

            int count = int.Parse(lines[lines.Length - 2]);
            // Version 3 example: 2 entries give STARTMAP, version, book, user, filter flag, two
            // sync times, token, 2 entries, count and ENDMAP, which is 10 + 2 = 12 lines.
            linecountoffset = (fileformat < 3) ? 9 : 10;
            if (count + linecountoffset != lines.Length)
            {
                throw new ApplicationException(string.Format("Badly formatted ID mapping file: {0}", Program.HABGSyncMap));
            }

            string[] tokens = null;
            string gid;
            string handyversiongid;
            int offset;
            // Entries begin after the fixed header and stop before the count and ENDMAP lines.
            for (int i = (fileformat< 3) ? 7 : 8; i < (lines.Length - 2); ++i)
            {
                tokens = lines[i].Split('\t');
                if (tokens.Length != 3)
                {
                    throw new ApplicationException(
                        string.Format("Badly formatted ID mapping file: {0}\nBad line: {1}",
                            Program.HABGSyncMap, lines[i]));
                }

                if (fileformat < 3)
                {
                    /* for v1 and v2 files, adjust the ID retrieved to the V3 format */
                    handyversiongid = tokens[0];
                    offset = handyversiongid.IndexOf("://");
                    if (offset >= 0)
                    {
                        gid = handyversiongid.Substring(offset);
                    }
                    else
                    {
                        gid = handyversiongid;
                    }
                    if (gid == null)
                    {
                        throw new ApplicationException(
                            string.Format("Badly-2 formatted ID mapping file: {0}\nBad line: {1}",
                                Program.HABGSyncMap, lines[i]));
                    }
                    // Older entries carry a URL whose last path segment is a hexadecimal number;
                    // it is converted to decimal and given the "people/c" prefix, so "…/1f"
                    // becomes "people/c31".
                    string v2id = tokens[0];
                    int IDloc = v2id.LastIndexOf("/");
                    if (IDloc < 0)
                    {
                        throw new ApplicationException(
                            string.Format("Badly-3 PreV3 formatted ID mapping file: {0}\nBad line: {1}",
                                Program.HABGSyncMap, lines[i]));
                    }
                    Int64 googleid = Int64.Parse(v2id.Substring(IDloc + 1), NumberStyles.HexNumber);
                    gid = "people/c" + googleid.ToString();
                }
                else
                {
                    gid = tokens[0];
                }
                //create tables with google ID and handy ID as the keys
                m_Google2HandyIDs.Add(gid, tokens[1]);
                m_Handy2GoogleIDs.Add(tokens[1], gid);
                m_HandyID2CRC.Add(tokens[1], tokens[2]);
                m_GoogleID2CRC.Add(gid, tokens[2]);
            }
            return true;
        }

        /// <summary>
        /// Stores the map file from memory onto disk.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">Thrown when file could not be accessed</exception>
        /// <exception cref="System.Security.SecurityException">Thrown when no permissions to write to file</exception>

        public void StoreMap(GoogleServer gserver)
        {
            SyncWorker.Status = "Storing Sync Data";

            if (!gserver.IsSyncTimeSet)
            {
                gserver.SyncTime = DateTime.UtcNow;           //use current UTC time if none was set : unlikely to happen
                SyncWorker.OurLogger.Log(String.Format("Google sync time was not set during sync.  Setting to current time."), LogLevels.Standard);
            }
            SyncWorker.OurLogger.Log(String.Format("Last Google sync time written to map: {0}", gserver.SyncTime.ToString("o")), LogLevels.Detailed);
            SyncWorker.OurLogger.Log(String.Format("Google sync token written to map: {0}", gserver.SyncToken), LogLevels.Detailed);
            DateTime currenttime = DateTime.UtcNow;
            string crc;
            StringWriter docwriter = null;
            try
            {
                int count = 0;
                // The map is built in memory and replaces the file only once it is complete, so a
                // failure midway leaves the existing map as it was.
                docwriter = new StringWriter();

                docwriter.WriteLine("STARTMAP");
                docwriter.WriteLine("3");           //file format version
                docwriter.WriteLine(SyncWorker.Syncbookdesc);
                docwriter.WriteLine(SyncWorker.Username);
                docwriter.WriteLine(SyncWorker.SyncOnlyMyContacts);
                docwriter.WriteLine(gserver.SyncTime.ToString("o"));      //write last sync time of Google Contacts
                // The local sync time is always the moment of writing, while the online time comes
                // from the server object.
                docwriter.WriteLine(currenttime.ToString("o"));           //write last sync time of Handyaddressbook
                // A token is always written so the file matches version 3, which LoadMap reads as
                // line 7.
                docwriter.WriteLine(gserver.SyncToken);

                // Writes from the in-memory tables; every local ID must also have a checksum,
                // otherwise the file is not written.
                foreach (KeyValuePair<string, string> entry in m_Google2HandyIDs)
                {
                    if (!m_HandyID2CRC.TryGetValue(entry.Value, out crc))
                    {
                        throw new ApplicationException(String.Format("Map table did not have a CRC value for Handy ID: {0}", entry.Value));
                    }
                    docwriter.WriteLine("{0}\t{1}\t{2}", entry.Key, entry.Value, crc);
                    count++;
                }
                // The entry count written here is what LoadMap checks against the total line
                // count.
                docwriter.WriteLine("{0}", count);
                docwriter.WriteLine("ENDMAP");
                File.WriteAllText(Program.HABGSyncMap, docwriter.ToString());
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncMap), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncMap), e);
            }
            finally
            {
                if (docwriter != null)
                    docwriter.Close();
            }
        }

        /// <summary>
        /// Stores the map file from memory onto disk.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">Thrown when file could not be accessed</exception>
        /// <exception cref="System.Security.SecurityException">Thrown when no permissions to write to file</exception>

        public void StoreMap(List<CommonContact> contacts, GoogleServer gserver)
        {
            SyncWorker.Status = "Storing Sync Data";
            if (!gserver.IsSyncTimeSet)
            {
                gserver.SyncTime = DateTime.UtcNow;           //use current UTC time if none was set : unlikely to happen
                SyncWorker.OurLogger.Log(String.Format("Google sync time was not set during sync.  Setting to current time."), LogLevels.Standard);
            }
            SyncWorker.OurLogger.Log(String.Format("Last Google sync time written to map: {0}", gserver.SyncTime.ToString("o")), LogLevels.Detailed);
            SyncWorker.OurLogger.Log(String.Format("Google sync token written to map: {0}", gserver.SyncToken), LogLevels.Detailed);
            DateTime currenttime = DateTime.UtcNow;
            string crc;
            StringWriter docwriter = null;

            try
            {
                int count = 0;
                docwriter = new StringWriter();

                docwriter.WriteLine("STARTMAP");
                docwriter.WriteLine("3");           //file format version
                docwriter.WriteLine(SyncWorker.Syncbookdesc);
                docwriter.WriteLine(SyncWorker.Username);
                docwriter.WriteLine(SyncWorker.SyncOnlyMyContacts);
                docwriter.WriteLine(gserver.SyncTime.ToString("o"));      //write last sync time of Google Contacts
                docwriter.WriteLine(currenttime.ToString("o"));           //write last sync time of Handyaddressbook
                docwriter.WriteLine(gserver.SyncToken);

                foreach (CommonContact curc in contacts)
                {
                    if (curc.IsGoogleIDSet && curc.IsHandyIDSet)
                    {
                        crc = CommonContact.CommonContact2CRC(curc);
                        docwriter.WriteLine("{0}\t{1}\t{2}", curc.GoogleID, curc.HandyID, crc);
                        count++;
                    }
                    else
                    {
                        throw new ApplicationException(String.Format("Missing id on a contact: \"{0}\"", CommonContact.CContactDisplayString(curc)));
                    }
                }
                docwriter.WriteLine("{0}", count);
                docwriter.WriteLine("ENDMAP");
                File.WriteAllText(Program.HABGSyncMap, docwriter.ToString());
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncMap), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncMap), e);
            }
            finally
            {
                if (docwriter != null)
                    docwriter.Close();
            }
        }

        /// <summary>
        /// Removes an ID and CRC from hash tables
        /// </summary>
        /// <param name="gid">Google Entry ID of the contact to remove</param>
        /// <exception cref="ApplicationException">If the ID was not in the data structure</exception>

        internal void DeleteByGoogleID(string gid)
        {
            string handyid;
            // Removes all four entries for the pair so the tables stay consistent with each other.
            if (m_Google2HandyIDs.TryGetValue(gid, out handyid))
            {
                m_Google2HandyIDs.Remove(gid);
                m_Handy2GoogleIDs.Remove(handyid);
                m_GoogleID2CRC.Remove(gid);
                m_HandyID2CRC.Remove(handyid);
            }
            else
            {
                throw new ApplicationException(string.Format(
                                "Attempted to delete google ID from mapping table that does not exist: {0}", gid));
            }
        }

        /// <summary>
        /// Removes an ID and CRC from hash tables
        /// </summary>
        /// <param name="hid">Handy Entry ID of the contact to remove</param>
        /// <exception cref="ApplicationException">If the ID was not in the data structure</exception>

        internal void DeleteByHandyID(int hid)
        {
            string gid;
            // Local IDs are stored as decimal strings, so the integer is converted to the same
            // form before lookup.
            string hids = hid.ToString();
            if (m_Handy2GoogleIDs.TryGetValue(hids, out gid))
            {
                m_Handy2GoogleIDs.Remove(hids);
                m_Google2HandyIDs.Remove(gid);
                m_GoogleID2CRC.Remove(gid);
                m_HandyID2CRC.Remove(hids);
            }
            else
            {
                throw new ApplicationException(string.Format(
                                "Attempted to delete Handy ID from mapping table that does not exist: {0}", hids));
            }
        }

        /// <summary>
        /// Adds an ID and CRC to mapping table
        /// </summary>
        /// <param name="gid">Google Entry ID of the contact to add</param>
        /// <param name="hid">Handy Entry ID of the contact to add</param>
        /// <param name="crc">CRC hash to add for contact</param>
        /// <exception cref="ApplicationException">if the ID is already present</exception>

        internal void AddToMap(string gid, int hid, string crc)
        {
            string value;
            string hids = hid.ToString();
            // An ID already on either side is rejected, keeping the mapping strictly one-to-one.
            if (m_Google2HandyIDs.TryGetValue(gid, out value) || m_Handy2GoogleIDs.TryGetValue(hids, out value))
            {
                throw new ApplicationException(string.Format(
                                "Attempted to add ID to mapping table when it is already there: {0}-{1}", gid, hids));
            }
            // Checked after the duplicate test, so a null gid makes TryGetValue throw before this
            // message can be reached.
            if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(hids) || string.IsNullOrEmpty(crc))
            {
                throw new ApplicationException(string.Format(
                                "Attempted to add null value to mapping table: {0}-{1}-{2}", gid, hids, crc));
            }
            m_Google2HandyIDs.Add(gid, hids);
            m_Handy2GoogleIDs.Add(hids, gid);
            m_GoogleID2CRC.Add(gid, crc);
            m_HandyID2CRC.Add(hids, crc);
        }


        /// <summary>
        /// Replaces the CRC of a contact in the mapping table
        /// </summary>
        /// <param name="googleid">Google Entry ID of the contact to change</param>
        /// <param name="hid">Handy Entry ID of the contact to change</param>
        /// <param name="newcrc">new CRC hash to for contact</param>

        internal void UpdateMapCRC(string googleid, int hid, string newcrc)
        {
            string hids = hid.ToString();
            string oldgid;

            // A Google ID that Google changed on the update takes the place of the old one in the
            // pair. Remove then Add lets this work whether or not the ID is already present.
            if (m_Handy2GoogleIDs.TryGetValue(hids, out oldgid) && oldgid != googleid)
            {
                DeleteByHandyID(hid);
                AddToMap(googleid, hid, newcrc);
            }
            m_GoogleID2CRC.Remove(googleid);
            m_GoogleID2CRC.Add(googleid, newcrc);
            m_HandyID2CRC.Remove(hids);
            m_HandyID2CRC.Add(hids, newcrc);
        }
    }
}
