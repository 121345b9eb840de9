/*
 * Writes sync diagnostics to a text file at Program.HABGSyncLog, adding to any existing content,
 * and opens that file on the first write that passes the level filter. Log and LogCommonContact
 * both filter by LogLevel first and then call checkInitialized, which opens the shared
 * StreamWriter once and refuses writes after Dispose. LogCommonContact writes one contact as a
 * delimited block of labeled lines and skips empty fields. Dispose flushes and closes the writer,
 * and any later write at an accepted level throws.
 */
using System;
using System.IO;
using System.Text;


namespace HABGSync
{
    class Logger : IDisposable
    {
        /// <summary>
        /// Set by Dispose and checked before every write, so a closed logger fails loudly instead
        /// of quietly reopening the file.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Created on the first accepted write rather than in the constructor, so a run that logs
        /// nothing at the chosen level never opens or creates the log file.
        /// </summary>
        private StreamWriter sw = null;

        /// <summary>
        /// Threshold for both write methods: a message is written only when its level does not
        /// order after this value in the LogLevels enum.
        /// </summary>
        LogLevels m_loglevel;
        public LogLevels LogLevel { get { return m_loglevel; } set { m_loglevel = value; } }



        public virtual void Dispose()
        {
            // This guard makes repeated Dispose calls harmless.
            if (!this.disposed)
            {
                try
                {
                    // sw is still null when nothing was ever logged, so there is nothing to flush
                    // or close.
                    if (sw != null)
                    {
                        sw.Flush();
                        sw.Close();
                    }
                    sw = null;
                }
                finally
                {
                    // Runs even if Flush or Close throws, so the logger counts as closed and a
                    // second Dispose does not retry.
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Opens the writer on demand and reports whether writing can go ahead. It throws instead
        /// of returning false when the logger is disposed or the file cannot be opened, and it
        /// turns access and permission failures into ApplicationException naming the path.
        /// </summary>
        private bool checkInitialized()
        {
            if (disposed)
            {
                throw new ApplicationException("Attempted to write to closed log file");
            }

            if (sw == null)
            {
                try
                {
                    Encoding encLocal = Encoding.GetEncoding(1252);         //byte per character code page
                    // The true argument appends, so each run adds to the log instead of replacing
                    // it. AutoFlush sends each write through to the file as it happens.
                    sw = new StreamWriter(Program.HABGSyncLog, true, encLocal);
                    sw.AutoFlush = true;
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new ApplicationException(String.Format("Access denied when writing {0}", Program.HABGSyncLog), e);
                }
                catch (System.Security.SecurityException e)
                {
                    throw new ApplicationException(String.Format("Insuffient permissions to write to file: {0}", Program.HABGSyncLog), e);
                }
            }
            if (sw == null)
                return false;
            else
                return true;
        }

        //conditionally writes a string to the log file
        internal void Log(string p, LogLevels level)
        {
            // For example, a Detailed message is dropped when LogLevel is a value that orders
            // before Detailed. Because this filter runs before checkInitialized, a filtered call
            // after Dispose returns quietly instead of throwing.
            if (level > LogLevel)
                return;     //if it doesn't fit the filter chain, don't log it

            if (!checkInitialized())
                return;

            // The === prefix lets detailed lines be told apart from standard ones when reading the
            // file.
            if (level == LogLevels.Detailed)
            {
                sw.Write("===");
            }
            sw.WriteLine(p);
            sw.Flush();
        }

        //conditionally writes a contact's parameters to the log file
        internal void LogCommonContact(CommonContact c, LogLevels level)
        {
            if (level > LogLevel)
                return;     //if it doesn't fit the filter chain, don't log it

            if (!checkInitialized())
                return;

            sw.WriteLine("   ---------- contact start ----------");
            sw.WriteLine("Google ID: {0}", c.GoogleID);
            sw.WriteLine("Handy ID: {0}", c.HandyID);
            sw.WriteLine("Deleted: {0}", c.Deleted);

            // A deleted contact is logged with its IDs only; the CRC and all other fields are left
            // out.
            if (c.Deleted)
            {
                sw.WriteLine("   ---------- contact end   ----------");
                return;
            }

            // Recomputes the checksum from the contact's current fields with the same function
            // StoreMap uses for the map's third column, so the logged value can be compared with
            // what the map holds.
            sw.WriteLine("CRC: {0}", CommonContact.CommonContact2CRC(c));

            if (!String.IsNullOrEmpty(c.FirstName))
            { sw.WriteLine("First Name: {0}", c.FirstName); }

            if (!String.IsNullOrEmpty(c.MiddleName))
            { sw.WriteLine("Middle Name: {0}", c.MiddleName); }

            if (!String.IsNullOrEmpty(c.LastName))
            { sw.WriteLine("Last Name: {0}", c.LastName); }

            if (!String.IsNullOrEmpty(c.EmailHome))
            { sw.WriteLine("Email Home: {0}", c.EmailHome); }

            if (!String.IsNullOrEmpty(c.EmailWork))
            { sw.WriteLine("Email Work: {0}", c.EmailWork); }

            if (!String.IsNullOrEmpty(c.EmailOther))
            { sw.WriteLine("Email Other: {0}", c.EmailOther); }
            
            // Primary selectors are written even when unset; Enum.GetName returns null for a value
            // with no named member, which prints as a blank.
            sw.WriteLine("Primary Email: {0}", Enum.GetName(typeof(EmailTypes), c.PrimaryEmail));

            string strptype;

            // Address arrays are indexed by PostalAddressTypes value: slot i is labeled with the
            // name of the member whose value is i, so the loop expects three slots at indexes 0 to
            // 2.
            for (int i = 0; i < 3; i++)
            {
                strptype = Enum.GetName(typeof(PostalAddressTypes), (PostalAddressTypes)i);
                if (!String.IsNullOrEmpty(c.StreetAddress[i]))
                { sw.WriteLine("{0} Street: {1}", strptype, c.StreetAddress[i]); }

                if (!String.IsNullOrEmpty(c.CityAddress[i]))
                { sw.WriteLine("{0} City: {1}", strptype, c.CityAddress[i]); }

                if (!String.IsNullOrEmpty(c.StateAddress[i]))
                { sw.WriteLine("{0} State: {1}", strptype, c.StateAddress[i]); }

                if (!String.IsNullOrEmpty(c.ZipCodeAddress[i]))
                { sw.WriteLine("{0} Zip Code: {1}", strptype, c.ZipCodeAddress[i]); }

                if (!String.IsNullOrEmpty(c.CountryAddress[i]))
                { sw.WriteLine("{0} Country: {1}", strptype, c.CountryAddress[i]); }

                if (!String.IsNullOrEmpty(c.FormattedAddress[i]))
                { sw.WriteLine("{0} Formatted Address: {1}", strptype, c.FormattedAddress[i]); }
            }

            sw.WriteLine("Primary Address: {0}", Enum.GetName(typeof(PostalAddressTypes), c.PrimaryAddress));

            if (!String.IsNullOrEmpty(c.PhoneHome))
            { sw.WriteLine("Phone Home: {0}", c.PhoneHome); }

            if (!String.IsNullOrEmpty(c.PhoneWork))
            { sw.WriteLine("Phone Work: {0}", c.PhoneWork); }

            if (!String.IsNullOrEmpty(c.PhoneMobile))
            { sw.WriteLine("Phone Mobile: {0}", c.PhoneMobile); }

            if (!String.IsNullOrEmpty(c.PhoneHomeFax))
            { sw.WriteLine("Phone HomeFax: {0}", c.PhoneHomeFax); }

            if (!String.IsNullOrEmpty(c.PhoneWorkFax))
            { sw.WriteLine("Phone WorkFax: {0}", c.PhoneWorkFax); }

            if (!String.IsNullOrEmpty(c.PhonePager))
            { sw.WriteLine("Phone Pager: {0}", c.PhonePager); }

            if (!String.IsNullOrEmpty(c.PhoneOther))
            { sw.WriteLine("Phone Other: {0}", c.PhoneOther); }

            if (!String.IsNullOrEmpty(c.PhoneGoogleVoice))
            { sw.WriteLine("Phone GoogleVoice: {0}", c.PhoneGoogleVoice); }

            if (!String.IsNullOrEmpty(c.PhoneMain))
            { sw.WriteLine("Phone Main: {0}", c.PhoneMain); }

            sw.WriteLine("Primary Phone: {0}", Enum.GetName(typeof(PhoneTypes), c.PrimaryPhone));

            if (!String.IsNullOrEmpty(c.Notes))
            { sw.WriteLine("Notes: {0}", c.Notes); }

            // Categories is read without a null check, so it must be non-null for any contact that
            // is not deleted; each category gets its own line.
            foreach (string cat in c.Categories)
            {
                sw.WriteLine("Category: {0}", cat);
            }

            if (!String.IsNullOrEmpty(c.AIM))
            { sw.WriteLine("IM Address: {0}", c.AIM); }

            if (!String.IsNullOrEmpty(c.ICQ))
            { sw.WriteLine("Skype: {0}", c.ICQ); }

            if (!String.IsNullOrEmpty(c.Company))
            { sw.WriteLine("Company: {0}", c.Company); }

            if (!String.IsNullOrEmpty(c.JobTitle))
            { sw.WriteLine("Job Title: {0}", c.JobTitle); }

            if (!String.IsNullOrEmpty(c.Department))
            { sw.WriteLine("Department: {0}", c.Department); }

            if (!String.IsNullOrEmpty(c.Website))
            { sw.WriteLine("Website: {0}", c.Website); }

            string photoname = Enum.GetName(typeof(PhotoStates), c.PhotoState);
            string info = "";

            // Image dimensions are read only for JPEGPhoto, where PhotoImage is expected to hold
            // an image; any other state is logged by its name alone.
            if (c.PhotoState == PhotoStates.JPEGPhoto)
            {
                info = String.Format(" ({0} x {1})", c.PhotoImage.Width, c.PhotoImage.Height);
            }
            sw.WriteLine("Photo: {0}{1}", photoname, info);

            if (!String.IsNullOrEmpty(c.GooglePersonUpdateTime))
            {
                sw.WriteLine("Google Update Time: {0}", c.GooglePersonUpdateTime);
            }

            sw.WriteLine("   ---------- contact end   ----------");
            sw.Flush();
        }
    }
}
