/*
 * Drives a separate Handy address-book program from this process. Each request is a Win32 message
 * sent to the Handy main window, found by its window class. Bulk input is written beforehand to
 * the HABGSyncFile2 file, and the reply is read back from the HABGSyncFile file in code page 1252.
 * Reads return categories or contacts, which File2CommonContacts turns into CommonContact objects;
 * writes go the other way through CommonContact2File, and text fields pass through
 * encode_handyfield and decode_handyfield, which share a backslash escape scheme. Every call that
 * writes a request file closes it before SendHandyMessage runs, and each reply must echo the
 * command in its header and end with ENDRESPONSE.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace HABGSync
{
    /// <summary>
    /// Wraps the file-and-message protocol with the Handy program. The only state it keeps is the
    /// recorded sync time, so each public call is a complete request-reply round trip of its own.
    /// </summary>
    class HandyServer
    {
        #region DateTime Manipulation
        /// <summary>
        /// UTC instant captured by GetAllContacts, GetModDelContacts or an AddContacts call made
        /// before any time was set; it means nothing until m_setsynctime is true.
        /// </summary>
        private DateTime m_synctime;
        /// <summary>
        /// Becomes true on the first assignment to SyncTime and is never cleared within this class,
        /// so once set, the getter always succeeds.
        /// </summary>
        private bool m_setsynctime;
        /// <summary>
        /// The getter throws ApplicationException until a value has been assigned, so code that may
        /// run before any fetch should test IsSyncTimeSet first.
        /// </summary>
        public DateTime SyncTime
        {
            get
            {
                if (!m_setsynctime)
                {
                    throw new ApplicationException("Attempted to get current Handy sync time, without setting it.");
                }
                return m_synctime;
            }
            set
            {
                m_setsynctime = true;
                m_synctime = value;
            }
        }
        /// <summary>
        /// Lets callers, and AddContacts, test for a recorded time without triggering the getter's
        /// exception.
        /// </summary>
        public bool IsSyncTimeSet
        {
            get { return m_setsynctime; }
        }
        #endregion


        #region low-level operations
        /// <summary>
        /// Performs one round trip with Handy: it sends the command code as wParam and the argument
        /// as lParam, then reads the whole reply file as lines. The returned array still holds the
        /// STARTRESPONSE header at index 0 and ENDRESPONSE at the end, so callers read the payload
        /// from index 1 to Length - 2. For example, a reply carrying two categories has four lines,
        /// and the names sit at indices 1 and 2.
        /// </summary>
        private string[] SendHandyMessage(HandyCommands command, IntPtr argument)
        {
            // FindWindow is given the Handy name as the window class and no title. If no such
            // window exists, the call fails here, before any message is sent or any file is read.
            IntPtr ptrHandyWnd = Win32APIs.FindWindow(Constants.szHandyClientAppName, null);
            if (ptrHandyWnd == IntPtr.Zero)
            {
                throw new ApplicationException(String.Format("We could not find the main {0} window", Constants.szHandyClientAppName));
            }
            // The Handy main window recognizes this user-defined message. SendMessage does not
            // return until the Handy window has handled the message. That is why the reply file can
            // be read straight after, with no waiting or polling.
            Win32APIs.SendMessage(ptrHandyWnd, Constants.WM_HANDYGETDATA, (IntPtr)(int)command, argument);

            string[] response;
            try
            {
                // The reply is decoded as Windows code page 1252, the same encoding used to write
                // contact and category request files. A missing reply file becomes an
                // ApplicationException that keeps the original as its inner exception.
                response = File.ReadAllLines(Program.HABGSyncFile, Encoding.GetEncoding(1252));
            }
            catch (FileNotFoundException e)
            {
                throw new ApplicationException("Missing " + Program.HABGSyncFile, e);
            }

            // Checks the envelope: at least two lines, a header whose command and argument match
            // this request, and ENDRESPONSE as the last line. Both header values print as decimal
            // integers, so a zero argument appears as 0. A reply file left over from a different
            // command fails the header test.
            if (response.Length < 2 || response[0] != String.Format("STARTRESPONSE:{0},{1}", (IntPtr)(int)command, argument) || response[response.Length - 1] != "ENDRESPONSE")
            {
                throw new ApplicationException(String.Format("Received invalid response to {0} ({1}-{2}) query", Constants.szHandyClientAppName, (IntPtr)(int)command, argument));
            }
            return response;
        }


        /// <summary>
        /// Asks Handy for its category list. Each payload line is one escaped category name,
        /// decoded in reply order. A reply holding only the header and trailer gives an empty list.
        /// </summary>
        public List<string> GetAllCategories()
        {
            SyncWorker.Status = "Getting All Categories from Handy";
            List<string> allcategories = new List<string>();
            allcategories.Clear();
            string[] response = SendHandyMessage(HandyCommands.GetCategories, IntPtr.Zero);
            // Indices 1 to Length - 2 skip the header and the trailer.
            for (int i = 1; i < response.Length - 1; i++)
            {
                allcategories.Add(decode_handyfield(response[i]));
            }
            return allcategories;
        }
        /// <summary>
        /// Parses contact blocks from lines[nStartLine] up to, but not including, lines[nEndLine].
        /// A block opens with STARTCONTACT, closes with ENDCONTACT and holds KEY:value lines in
        /// between; each closed block is logged and appended in order. A field line outside a
        /// block, a line without a colon or an unknown key throws ApplicationException, and a bad
        /// integer throws from Int32.Parse. Any of these aborts the whole parse and returns
        /// nothing.
        /// </summary>
        private List<CommonContact> File2CommonContacts(string[] lines, int nStartLine, int nEndLine)
        {
            List<CommonContact> handycontacts = new List<CommonContact>();
            CommonContact handycontact = null;
            string[] split = null;
            for (int i = nStartLine; i < nEndLine; i++)
            {
                // The opening marker creates a fresh contact object, which the following field
                // lines fill in.
                if (lines[i] == "STARTCONTACT")
                {
                    handycontact = new CommonContact();
                    continue;
                }
                // A closing marker with no open contact is ignored rather than treated as an
                // error.
                if (lines[i] == "ENDCONTACT")
                {
                    if (handycontact != null)
                    {
                        handycontacts.Add(handycontact);
                        SyncWorker.OurLogger.LogCommonContact(handycontact, LogLevels.Detailed);
                    }
                    handycontact = null;
                    continue;
                }
                // Field lines are only valid inside a STARTCONTACT/ENDCONTACT pair.
                if (handycontact == null)
                {
                    throw new ApplicationException(String.Format("Badly formatted response (a) to query:\n{0}", lines[i]));
                }

                // Splits on the first colon only, so a value may itself contain colons; for
                // example, NOTES:see 10:30 gives the key NOTES and the value 'see 10:30'. A line
                // with no colon yields a single part and is rejected.
                split = lines[i].Split(new char[] { ':' }, 2);
                if (split.Length != 2)
                {
                    throw new ApplicationException(String.Format("Badly formatted response to query:\n{0}", lines[i]));
                }

                // Keys match exactly and case-sensitively. ID, DELETED and the PRIMARY values are
                // plain integers and are not unescaped; the text fields go through
                // decode_handyfield.
                if (split[0] == "ID")
                {
                    handycontact.HandyID = Int32.Parse(split[1]);
                    continue;
                }
                if (split[0] == "DELETED")
                {
                    // Only the value 1 marks the contact deleted; 0 or any other integer leaves
                    // Deleted at its default.
                    if (Int32.Parse(split[1]) == 1)
                    {
                        handycontact.Deleted = true;
                    }
                    continue;
                }
                if (split[0] == "FIRSTNAME")
                {
                    handycontact.FirstName = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "MIDDLENAME")
                {
                    handycontact.MiddleName = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "LASTNAME")
                {
                    handycontact.LastName = decode_handyfield(split[1]);
                    continue;
                }
                // Email values are trimmed after decoding. The other text fields keep any
                // surrounding spaces.
                if (split[0] == "HOMEEMAIL")
                {
                    handycontact.EmailHome = decode_handyfield(split[1]);
                    handycontact.EmailHome = handycontact.EmailHome.Trim();
                    continue;
                }
                if (split[0] == "WORKEMAIL")
                {
                    handycontact.EmailWork = decode_handyfield(split[1]);
                    handycontact.EmailWork = handycontact.EmailWork.Trim();
                    continue;
                }
                if (split[0] == "OTHEREMAIL")
                {
                    handycontact.EmailOther = decode_handyfield(split[1]);
                    handycontact.EmailOther = handycontact.EmailOther.Trim();
                    continue;
                }
                if (split[0] == "PRIMARYEMAIL")
                {
                    // The integer is cast straight to EmailTypes without a range check, so a
                    // number that matches no member is kept as it is.
                    handycontact.PrimaryEmail = (EmailTypes)Int32.Parse(split[1]);
                    continue;
                }
                if (split[0] == "HOMESTREET")
                {
                    // The address arrays use index 0 for home, 1 for work and 2 for other, the
                    // same slots CommonContact2File reads when it writes.
                    handycontact.StreetAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKSTREET")
                {
                    handycontact.StreetAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERSTREET")
                {
                    handycontact.StreetAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMECITY")
                {
                    handycontact.CityAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKCITY")
                {
                    handycontact.CityAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERCITY")
                {
                    handycontact.CityAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMESTATE")
                {
                    handycontact.StateAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKSTATE")
                {
                    handycontact.StateAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERSTATE")
                {
                    handycontact.StateAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMEZIP")
                {
                    handycontact.ZipCodeAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKZIP")
                {
                    handycontact.ZipCodeAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERZIP")
                {
                    handycontact.ZipCodeAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMECOUNTRY")
                {
                    handycontact.CountryAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKCOUNTRY")
                {
                    handycontact.CountryAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERCOUNTRY")
                {
                    handycontact.CountryAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMEFORMATTEDADDRESS")
                {
                    handycontact.FormattedAddress[0] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKFORMATTEDADDRESS")
                {
                    handycontact.FormattedAddress[1] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERFORMATTEDADDRESS")
                {
                    handycontact.FormattedAddress[2] = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "PRIMARYADDRESS")
                {
                    handycontact.PrimaryAddress = (PostalAddressTypes)Int32.Parse(split[1]);
                    continue;
                }
                if (split[0] == "HOMEPHONE")
                {
                    handycontact.PhoneHome = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKPHONE")
                {
                    handycontact.PhoneWork = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "MOBILEPHONE")
                {
                    handycontact.PhoneMobile = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "HOMEFAXPHONE")
                {
                    handycontact.PhoneHomeFax = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WORKFAXPHONE")
                {
                    handycontact.PhoneWorkFax = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "PAGERPHONE")
                {
                    handycontact.PhonePager = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "OTHERPHONE")
                {
                    handycontact.PhoneOther = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "GVOICEPHONE")
                {
                    handycontact.PhoneGoogleVoice = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "MAINPHONE")
                {
                    handycontact.PhoneMain = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "PRIMARYPHONE")
                {
                    handycontact.PrimaryPhone = (PhoneTypes)Int32.Parse(split[1]);
                    continue;
                }
                if (split[0] == "NOTES")
                {
                    handycontact.Notes = decode_handyfield(split[1]);
                    continue;
                }
                // CATEGORIES holds one decoded line of comma-separated names, and each name is
                // trimmed; for example, 'Work, Golf ' becomes Work and Golf.
                if (split[0] == "CATEGORIES")
                {
                    string cats = decode_handyfield(split[1]);
                    cats = cats.Trim();
                    // Without this check, splitting an empty string would add one empty category
                    // name.
                    if (cats.Length > 0)
                    {
                        foreach (string category in cats.Split(new char[] { ',' }))
                        {
                            handycontact.Categories.Add(category.Trim());
                        }
                    }
                    continue;
                }
                if (split[0] == "AIM")
                {
                    handycontact.AIM = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "ICQ")
                {
                    handycontact.ICQ = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "COMPANY")
                {
                    handycontact.Company = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "TITLE")
                {
                    handycontact.JobTitle = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "DEPARTMENT")
                {
                    handycontact.Department = decode_handyfield(split[1]);
                    continue;
                }
                if (split[0] == "WEBSITE")
                {
                    handycontact.Website = decode_handyfield(split[1]);
                    continue;
                }
                // PHOTO has three forms: an empty value means no photo, the literal NOPHOTOSUPPORT
                // means Handy cannot store photos, and anything else is Base64 image data.
                // PhotoState is set to NoPhoto first, so the two other branches only overwrite it.
                if (split[0] == "PHOTO")
                {
                    handycontact.PhotoState = PhotoStates.NoPhoto;
                    if (split[1].Length > 0)
                    {
                        if (split[1] == "NOPHOTOSUPPORT")
                        {
                            handycontact.PhotoState = PhotoStates.PhotosNotSupported;
                        }
                        else
                        {
                            // The decoded bytes go into a MemoryStream that is left open, because
                            // Image.FromStream needs its stream to stay open for as long as the
                            // image is used. Invalid Base64 or unreadable image data throws and
                            // ends the parse.
                            Stream jpegdata = new MemoryStream(Convert.FromBase64String(split[1]));
                            handycontact.PhotoImage = Image.FromStream(jpegdata);
                            handycontact.PhotoState = PhotoStates.JPEGPhoto;
                        }
                    }
                    continue;
                }
                // A key not matched above stops the parse instead of being skipped, so any new
                // field Handy sends needs its own branch here before such replies can be read.
                throw new ApplicationException(String.Format("Unknown field in {0} contact description:\n{1}", Constants.szHandyClientAppName, lines[i]));
            }
            return handycontacts;
        }


        /// <summary>
        /// Fetches Handy's full contact list. The payload is every line between the reply header
        /// and the trailer.
        /// </summary>
        public List<CommonContact> GetAllContacts()
        {
            SyncWorker.Status = "Getting All Contacts from Handy";
            // The time is taken before the request is sent, so the recorded SyncTime is never
            // later than the moment Handy answers the request.
            SyncTime = DateTime.UtcNow;
            string[] response = SendHandyMessage(HandyCommands.GetAll, IntPtr.Zero);
            return File2CommonContacts(response, 1, response.Length - 1);
        }
        /// <summary>
        /// Reverses encode_handyfield, scanning left to right: a doubled backslash becomes one
        /// backslash, and backslash-n becomes a line feed. For example, the six characters a,
        /// backslash, backslash, b, backslash, n become a, backslash, b, line feed. Any other
        /// character after a backslash throws; a backslash as the very last character is left in
        /// place.
        /// </summary>
        private string decode_handyfield(string input)
        {
            int nTemp = 0;
            // nTemp points just past the last replacement, so a backslash left by collapsing a
            // pair is never read again as the start of a new escape.
            while (nTemp < input.Length)
            {
                int itemp = input.IndexOf('\\', nTemp);
                if (itemp == -1 || itemp + 1 >= input.Length)
                {
                    break;
                }
                else if (input[itemp + 1] == '\\')
                {
                    // Removing one of the pair leaves a single backslash at itemp, and the scan
                    // resumes just past it.
                    input = input.Remove(itemp, 1);
                    nTemp = itemp + 1;
                }
                else if (input[itemp + 1] == 'n')
                {
                    // The two-character escape is replaced by a single line feed, so every later
                    // position shifts left by one.
                    input = input.Remove(itemp, 2);
                    input = input.Insert(itemp, "\n");
                    nTemp = itemp + 1;
                }
                else
                {
                    throw new ApplicationException(String.Format("Unexpected escape sequence in Handy data: {0}", input));
                }
            }
            // Handy may still give us some non-printable control characters
            // we replace them with a question mark to avoid confusing Google
            char[] charsToReplace = new[] {  '\x1','\x1','\x2','\x3','\x4','\x5','\x6','\x7','\x8','\xB','\xC','\xE',
                                             '\xF','\x10','\x11','\x12','\x13','\x14','\x15','\x16','\x17','\x18','\x19','\x1A',
                                             '\x1B','\x1C','\x1D','\x1E','\x1F'};
            int index;
            // The list covers control codes 1 to 31 except tab, line feed and carriage return, so
            // newlines produced by the unescape loop survive. Each hit is replaced in place, which
            // keeps the string length unchanged.
            while ((index = input.IndexOfAny(charsToReplace)) != -1)
            {
                input = input.Remove(index, 1);
                input = input.Insert(index, "?");
            }
            return input;
        }
        /// <summary>
        /// Escapes a field so its value fits on one line of a request file: backslashes are
        /// doubled, then each CRLF, lone CR or lone LF becomes backslash-n. Null and empty strings
        /// are returned unchanged, and a null passed to a format string prints as nothing.
        /// </summary>
        private string encode_handyfield(string input)
        {
            if (!String.IsNullOrEmpty(input))
            {
                // Backslashes must be doubled first. If this ran after the newline step, the
                // backslash in each new backslash-n would be doubled too and would decode back as
                // a backslash followed by n.
                input = input.Replace("\\", "\\\\");
                // CRLF is replaced before lone CR and LF, so a Windows line break becomes one
                // escape, not two. Decoding always yields LF, so a CRLF round-trips as a single
                // LF.
                input = input.Replace("\r\n", "\\n");
                input = input.Replace("\r", "\\n");
                input = input.Replace("\n", "\\n");
            }
            return input;
        }


        /// <summary>
        /// Asks Handy to remove every contact. No request file is written, because the command code
        /// alone is the request; the reply must carry SUCCESS on its first payload line.
        /// </summary>
        public void DeleteAllContacts()
        {
            SyncWorker.Status = "Clearing All Handy Contacts";
            string[] response = SendHandyMessage(HandyCommands.DeleteAll, IntPtr.Zero);
            if (response.Length < 2 || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error deleting all contacts in {0}", Constants.szHandyClientAppName));
            }
        }


        /// <summary>
        /// Follows the same pattern as DeleteAllContacts, applied to the category list, and
        /// likewise writes no request file.
        /// </summary>
        public void DeleteAllCategories()
        {
            SyncWorker.Status = "Clearing All Handy Contacts";
            SyncWorker.Status = "Clearing All Handy Categories";
            string[] response = SendHandyMessage(HandyCommands.DeleteAllCategories, IntPtr.Zero);
            if (response.Length < 2 || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error deleting all categories in {0}", Constants.szHandyClientAppName));
            }
        }


        /// <summary>
        /// Sends Handy the given category names, minus a fixed set of Google system group names.
        /// The comparison is ordinal and case-insensitive, so 'Friends' and 'FRIENDS' are both
        /// dropped. If nothing remains, the method returns without writing a file or contacting
        /// Handy.
        /// </summary>
        public void AddCategories(List<string> googlecategories)
        {
            // Remove Google system categories which cannot be added to Handy as yet
            List<string> Googlecustomcategories = new List<string>();
            foreach (string cat in googlecategories)
            {
                if (0 == String.Compare(cat, "all", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "blocked", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "chatBuddies", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "coworkers", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "family", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "friends", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (0 == String.Compare(cat, "starred", StringComparison.OrdinalIgnoreCase)) { continue; }
                Googlecustomcategories.Add(cat);
            }
            SyncWorker.Status = String.Format("Adding {0} Categories to Handy", Googlecustomcategories.Count);
            // The status shows the filtered count, so it can read 0 just before this early return.
            if (Googlecustomcategories.Count == 0)
            {
                return;
            }
            StreamWriter sw = null;
            try
            {
                Encoding handyencoding = Encoding.GetEncoding(1252);
                sw = new StreamWriter(Program.HABGSyncFile2, false, handyencoding);
                sw.WriteLine("STARTDATA:{0},{1}", (int)HandyCommands.AddCategories, IntPtr.Zero);
                sw.WriteLine("1");
                // The count is written ahead of the items and equals the number of lines the loop
                // below writes.
                sw.WriteLine("{0}", Googlecustomcategories.Count);
                foreach (string category in Googlecustomcategories)
                {
                    // Category names are escaped like every other Handy field.
                    sw.WriteLine(encode_handyfield(category));
                }
                sw.WriteLine("ENDDATA");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncFile2), e);
            }
            finally
            {
                // Closing in finally flushes the buffered text, so the file is complete on disk
                // before SendHandyMessage makes Handy read it. Exceptions other than the two
                // caught above still propagate after the close.
                if (sw != null) sw.Close();
            }
            // Only the first payload line is checked; anything after SUCCESS is ignored.
            string[] response = SendHandyMessage(HandyCommands.AddCategories, IntPtr.Zero);
            if (response.Length < 2 || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error adding categories in {0}", Constants.szHandyClientAppName));
            }
        }
        /// <summary>
        /// Creates each contact in Handy, then stores the new Handy ID on each CommonContact passed
        /// in, matching IDs to contacts by position. SyncTime is recorded only when nothing has set
        /// it yet, and this happens even when the list is empty.
        /// </summary>
        public void AddContacts(List<CommonContact> googlecontacts)
        {
            SyncWorker.Status = String.Format("Adding {0} Contacts to Handy", googlecontacts.Count);
            if (!IsSyncTimeSet)
            {
                SyncTime = DateTime.UtcNow;
            }
            // An empty list returns here, before the request file or Handy are touched.
            if (googlecontacts.Count == 0)
            {
                return;
            }
            StreamWriter sw = null;
            try
            {
                Encoding handyencoding = Encoding.GetEncoding(1252);
                // Code page 1252 is used for contact and category requests, matching the encoding
                // SendHandyMessage uses to read replies.
                sw = new StreamWriter(Program.HABGSyncFile2, false, handyencoding);
                sw.WriteLine("STARTDATA:{0},{1}", (int)HandyCommands.AddContacts, IntPtr.Zero);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googlecontacts.Count);
                foreach (CommonContact googlecontact in googlecontacts)
                {
                    // Each contact is written as a full STARTCONTACT to ENDCONTACT block,
                    // including its current HandyID.
                    CommonContact2File(googlecontact, sw);
                }
                sw.WriteLine("ENDDATA");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncFile2), e);
            }
            finally
            {
                if (sw != null) sw.Close();
            }
            string[] response = SendHandyMessage(HandyCommands.AddContacts, IntPtr.Zero);
            // A good reply is the header, SUCCESS, one ID per contact in the order sent, and the
            // trailer, so three contacts need exactly six lines. Any other line count throws
            // before any ID is assigned.
            if (response.Length != 3 + googlecontacts.Count || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error adding contacts in {0}", Constants.szHandyClientAppName));
            }

            //  Associate successfully Added contacts with their handyids, so we can update them later if changed on Google
            for (int i = 0; i < googlecontacts.Count; i++)
            {
                // The ID for contact i sits at response[i + 2], past the header and the SUCCESS
                // line; with two contacts, the IDs are at indices 2 and 3. A non-numeric ID throws
                // from Int32.Parse after the earlier contacts have already been given their IDs.
                googlecontacts[i].HandyID = Int32.Parse(response[i + 2]);
            }
        }


        /// <summary>
        /// Writes one contact as a block that File2CommonContacts can read back, using the same
        /// keys: integers for ID, DELETED and the three PRIMARY values, escaped text for everything
        /// else. A null text field comes out as an empty value after its key.
        /// </summary>
        private void CommonContact2File(CommonContact cc, StreamWriter sw)
        {
            SyncWorker.OurLogger.LogCommonContact(cc, LogLevels.Detailed);

            sw.WriteLine("STARTCONTACT");
            sw.WriteLine("ID:{0}", cc.HandyID);
            // DELETED is written as 1 or 0, matching the parser, which sets Deleted only for 1.
            sw.WriteLine("DELETED:{0}", cc.Deleted ? "1" : "0");
            sw.WriteLine("FIRSTNAME:{0}", encode_handyfield(cc.FirstName));
            sw.WriteLine("MIDDLENAME:{0}", encode_handyfield(cc.MiddleName));
            sw.WriteLine("LASTNAME:{0}", encode_handyfield(cc.LastName));
            sw.WriteLine("HOMEEMAIL:{0}", encode_handyfield(cc.EmailHome));
            sw.WriteLine("WORKEMAIL:{0}", encode_handyfield(cc.EmailWork));
            sw.WriteLine("OTHEREMAIL:{0}", encode_handyfield(cc.EmailOther));
            // Enum values are written as their integer codes, and the parser casts them back.
            sw.WriteLine("PRIMARYEMAIL:{0}", (Int32)cc.PrimaryEmail);
            sw.WriteLine("HOMESTREET:{0}", encode_handyfield(cc.StreetAddress[0]));
            sw.WriteLine("WORKSTREET:{0}", encode_handyfield(cc.StreetAddress[1]));
            sw.WriteLine("OTHERSTREET:{0}", encode_handyfield(cc.StreetAddress[2]));
            sw.WriteLine("HOMECITY:{0}", encode_handyfield(cc.CityAddress[0]));
            sw.WriteLine("WORKCITY:{0}", encode_handyfield(cc.CityAddress[1]));
            sw.WriteLine("OTHERCITY:{0}", encode_handyfield(cc.CityAddress[2]));
            sw.WriteLine("HOMESTATE:{0}", encode_handyfield(cc.StateAddress[0]));
            sw.WriteLine("WORKSTATE:{0}", encode_handyfield(cc.StateAddress[1]));
            sw.WriteLine("OTHERSTATE:{0}", encode_handyfield(cc.StateAddress[2]));
            sw.WriteLine("HOMEZIP:{0}", encode_handyfield(cc.ZipCodeAddress[0]));
            sw.WriteLine("WORKZIP:{0}", encode_handyfield(cc.ZipCodeAddress[1]));
            sw.WriteLine("OTHERZIP:{0}", encode_handyfield(cc.ZipCodeAddress[2]));
            sw.WriteLine("HOMECOUNTRY:{0}", encode_handyfield(cc.CountryAddress[0]));
            sw.WriteLine("WORKCOUNTRY:{0}", encode_handyfield(cc.CountryAddress[1]));
            sw.WriteLine("OTHERCOUNTRY:{0}", encode_handyfield(cc.CountryAddress[2]));
            sw.WriteLine("HOMEFORMATTEDADDRESS:{0}", encode_handyfield(cc.FormattedAddress[0]));
            sw.WriteLine("WORKFORMATTEDADDRESS:{0}", encode_handyfield(cc.FormattedAddress[1]));
            sw.WriteLine("OTHERFORMATTEDADDRESS:{0}", encode_handyfield(cc.FormattedAddress[2]));
            sw.WriteLine("PRIMARYADDRESS:{0}", (Int32)cc.PrimaryAddress);
            sw.WriteLine("HOMEPHONE:{0}", encode_handyfield(cc.PhoneHome));
            sw.WriteLine("WORKPHONE:{0}", encode_handyfield(cc.PhoneWork));
            sw.WriteLine("MOBILEPHONE:{0}", encode_handyfield(cc.PhoneMobile));
            sw.WriteLine("HOMEFAXPHONE:{0}", encode_handyfield(cc.PhoneHomeFax));
            sw.WriteLine("WORKFAXPHONE:{0}", encode_handyfield(cc.PhoneWorkFax));
            sw.WriteLine("PAGERPHONE:{0}", encode_handyfield(cc.PhonePager));
            sw.WriteLine("OTHERPHONE:{0}", encode_handyfield(cc.PhoneOther));
            sw.WriteLine("GVOICEPHONE:{0}", encode_handyfield(cc.PhoneGoogleVoice));
            sw.WriteLine("MAINPHONE:{0}", encode_handyfield(cc.PhoneMain));
            sw.WriteLine("PRIMARYPHONE:{0}", (Int32)cc.PrimaryPhone);
            sw.WriteLine("NOTES:{0}", encode_handyfield(cc.Notes));
            // All categories share one line, joined by comma and space; the parser splits on
            // commas and trims each part to recover the names.
            sw.Write("CATEGORIES:");
            for (int i = 0; i < cc.Categories.Count; i++)
            {
                if (i > 0) sw.Write(", ");
                sw.Write(encode_handyfield(cc.Categories[i]));
            }
            sw.WriteLine();

            sw.WriteLine("AIM:{0}", encode_handyfield(cc.AIM));
            sw.WriteLine("ICQ:{0}", encode_handyfield(cc.ICQ));

            sw.WriteLine("COMPANY:{0}", encode_handyfield(cc.Company));
            sw.WriteLine("TITLE:{0}", encode_handyfield(cc.JobTitle));
            sw.WriteLine("DEPARTMENT:{0}", encode_handyfield(cc.Department));
            sw.WriteLine("WEBSITE:{0}", encode_handyfield(cc.Website));
            // NOPHOTOSUPPORT is the fallback. It is sent for any PhotoState other than NoPhoto and
            // JPEGPhoto, and for JPEGPhoto when PhotoImage is null.
            string photodetails = "NOPHOTOSUPPORT";
            if (cc.PhotoState == PhotoStates.NoPhoto)
            {
                photodetails = "";
            }
            else if (cc.PhotoState == PhotoStates.JPEGPhoto)
            {
                if (cc.PhotoImage != null)
                {
                    MemoryStream stream = new MemoryStream();
                    // The image is re-encoded as JPEG whatever format it was loaded from, then
                    // Base64-encoded onto the single PHOTO line.
                    cc.PhotoImage.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    photodetails = Convert.ToBase64String(stream.ToArray());
                }
            }
            sw.WriteLine("PHOTO:{0}", photodetails);

            sw.WriteLine("ENDCONTACT");
        }


        /// <summary>
        /// Asks Handy for contacts changed or deleted after lastsynctime, and parses the reply the
        /// same way as a full fetch. SyncTime is recorded before the request is sent, as in
        /// GetAllContacts.
        /// </summary>
        internal List<CommonContact> GetModDelContacts(DateTime lastsynctime)
        {
            SyncWorker.Status = "Getting Changed Contacts from Handy";
            SyncWorker.OurLogger.Log(String.Format("Requesting changes since: {0} (UTC Time Zone)", lastsynctime), LogLevels.Detailed);
            SyncTime = DateTime.UtcNow;
            // The time line has one-second resolution and drops fractions. For example, a last
            // sync at 9:05:59.4 plus one second becomes hour 9, minute 6, second 0, written as
            // 9-6-0 at the end of the line with no zero padding.
            DateTime OneSecondPastLastSync = lastsynctime.AddSeconds(1);
            StreamWriter sw = null;
            try
            {
                // ASCII is enough here, because the file holds only the header, digits and dashes.
                sw = new StreamWriter(Program.HABGSyncFile2, false, Encoding.ASCII);
                sw.WriteLine("STARTDATA:{0},{1}", (int)HandyCommands.GetModDel, IntPtr.Zero);
                sw.WriteLine("1");
                sw.WriteLine("{0}-{1}-{2}-{3}-{4}-{5}", OneSecondPastLastSync.Month, OneSecondPastLastSync.Day, OneSecondPastLastSync.Year,
                                                         OneSecondPastLastSync.Hour, OneSecondPastLastSync.Minute, OneSecondPastLastSync.Second);
                sw.WriteLine("ENDDATA");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncFile2), e);
            }
            finally
            {
                if (sw != null) sw.Close();
            }

            // The request file is already closed at this point, so Handy reads the complete
            // timestamp.
            string[] response = SendHandyMessage(HandyCommands.GetModDel, IntPtr.Zero);
            return File2CommonContacts(response, 1, response.Length - 1);
        }


        /// <summary>
        /// Removes contacts from Handy by their HandyID alone; no other field is sent. An empty
        /// list returns before any file is written or message sent.
        /// </summary>
        internal void DeleteContacts(List<CommonContact> googlecontacts)
        {
            SyncWorker.Status = String.Format("Deleting {0} Contacts from Handy", googlecontacts.Count);
            if (googlecontacts.Count == 0)
            {
                return;
            }
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(Program.HABGSyncFile2, false, Encoding.ASCII);
                sw.WriteLine("STARTDATA:{0},{1}", (int)HandyCommands.DeleteContacts, IntPtr.Zero);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googlecontacts.Count);
                foreach (CommonContact googlecontact in googlecontacts)
                {
                    // One ID per line, in list order, after the count line.
                    sw.WriteLine("{0}", googlecontact.HandyID);
                }
                sw.WriteLine("ENDDATA");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncFile2), e);
            }
            finally
            {
                if (sw != null) sw.Close();
            }

            string[] response = SendHandyMessage(HandyCommands.DeleteContacts, IntPtr.Zero);
            // Unlike AddContacts, this reply carries no per-contact data: it must be exactly the
            // header, SUCCESS and the trailer.
            if (response.Length != 3 || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error deletings contacts in {0}", Constants.szHandyClientAppName));
            }
        }


        /// <summary>
        /// Sends changed contact data to Handy using the same block format as AddContacts, with
        /// each block carrying its HandyID line. An empty list returns before any file is written.
        /// </summary>
        internal void UpdateContacts(List<CommonContact> googlecontacts)
        {
            SyncWorker.Status = String.Format("Updating {0} Contacts in Handy", googlecontacts.Count);
            if (googlecontacts.Count == 0)
            {
                return;
            }
            StreamWriter sw = null;
            try
            {
                Encoding handyencoding = Encoding.GetEncoding(1252);
                sw = new StreamWriter(Program.HABGSyncFile2, false, handyencoding);
                sw.WriteLine("STARTDATA:{0},{1}", (int)HandyCommands.UpdateContacts, IntPtr.Zero);
                sw.WriteLine("1");
                sw.WriteLine("{0}", googlecontacts.Count);
                foreach (CommonContact googlecontact in googlecontacts)
                {
                    CommonContact2File(googlecontact, sw);
                }
                sw.WriteLine("ENDDATA");
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncFile2), e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncFile2), e);
            }
            finally
            {
                if (sw != null) sw.Close();
            }

            string[] response = SendHandyMessage(HandyCommands.UpdateContacts, IntPtr.Zero);
            // Success is exactly three lines (header, SUCCESS and trailer), and no IDs come back.
            if (response.Length != 3 || response[1] != "SUCCESS")
            {
                throw new ApplicationException(String.Format("Error updating contacts in {0}", Constants.szHandyClientAppName));
            }
        }
        #endregion
    }
}
