/*
 * Runs the four sync types end to end through StandIns.Sync and checks the result on both sides.
 * The type passed is 0 for two-way, 1 for Handy to Google and 2 for Google to Handy. Each test
 * builds contacts and groups with the Handy command line and People API calls, runs one or more
 * syncs that must return 1, and then compares sorted name lists, groups or categories, and lines
 * of the ID map. Between syncs the tests sleep over a second, so their later changes are dated
 * past the window that excludes changes within a second of the last sync. The last test adds a
 * full contact through HandyServer directly and round-trips it through Google.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HABGSync.Tests
{
    /// <summary>
    /// The four syncs through SyncWorker.StartSync, Handy and Google being the stand-ins.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Names are sorted, so lists from the two sides compare without depending on the order
        /// either side returns.
        /// </summary>
        private static List<string> HandyNames(StandIns s)
        {
            return s.HandyContacts().Select(c => c["FIRSTNAME"] + " " + c["LASTNAME"]).OrderBy(n => n).ToList();
        }

        private static List<string> GoogleNames(StandIns s)
        {
            return s.GooglePeople().Select(p => p["names"][0]["givenName"] + " " + p["names"][0]["familyName"]).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Reads the ID map as lines. Tests index the header from the top and the entry count at
        /// Length - 2, the line before the end marker.
        /// </summary>
        private static string[] Map(StandIns s)
        {
            return File.ReadAllLines(s.File("IDMap.txt"));
        }

        [Fact]
        public void FirstTwoWaySyncPairsEqualContactsAndSendsTheRestEachWay()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                // Bob is added the same way on both sides, so the first sync should pair him and
                // not copy him twice.
                s.Handy("add", "FIRSTNAME=Bob", "LASTNAME=Both", "HOMEPHONE=555");
                s.Handy("add-category", "Golf");
                // The extra JSON starts with a comma because it is spliced in after the names
                // array.
                s.AddGooglePerson("Bob", "Both", ",\"phoneNumbers\":[{\"type\":\"home\",\"value\":\"555\"}]");
                s.AddGooglePerson("Cy", "Google");
                s.Google("POST", "contactGroups", "{\"contactGroup\":{\"name\":\"Work\"}}");

                Assert.Equal(1, s.Sync(0));

                var all = new List<string> { "Ann Alpha", "Bob Both", "Cy Google" };
                Assert.Equal(all, GoogleNames(s));
                Assert.Equal(all, HandyNames(s));
                // Handy's category becomes a Google group, and Google's group becomes a Handy
                // category.
                Assert.Contains("Golf", s.GoogleGroups());
                Assert.Contains("Work", s.Handy("categories").Split('\n'));
                string[] map = Map(s);
                // The header records book, account and MyContacts flag, then a sync token at index
                // 7 and an entry count of 3 for three contacts.
                Assert.Equal(new[] { "STARTMAP", "3", "Book", StandIns.Account, "True" }, map.Take(5));
                Assert.StartsWith("st", map[7]);
                Assert.Equal("3", map[map.Length - 2]);
                // The sync token came back with the first pass of RefreshSyncToken_PAPI.
                Assert.DoesNotContain("Taking pass", s.Log());
            }
        }

        [Fact]
        public void NextTwoWaySyncCarriesAdditionsEditsAndDeletionsBothWays()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                s.Handy("add", "FIRSTNAME=Bob", "LASTNAME=Both");
                s.Handy("add", "FIRSTNAME=Cy", "LASTNAME=Gone");
                s.Handy("add", "FIRSTNAME=Dan", "LASTNAME=Gone");
                Assert.Equal(1, s.Sync(0));
                // After this sleep, all later changes on either side count as new.
                Thread.Sleep(1500);   // changes are sought from a second after the last sync on

                // The Handy ID is looked up by name, because Handy's delete command needs it.
                int cy = s.HandyContacts().Single(c => (string)c["FIRSTNAME"] == "Cy")["id"].Value<int>();
                s.Handy("add", "FIRSTNAME=Eve", "LASTNAME=Handy");
                // Handy ID 1 is Ann, the first contact added.
                s.Handy("edit", "1", "HOMEPHONE=111");
                s.Handy("delete", cy.ToString());
                s.AddGooglePerson("Fay", "Google");
                string ann = s.GoogleID("Ann");
                string bob = s.GoogleID("Bob");
                string dan = s.GoogleID("Dan");
                // Google gives Ann a new resource name when her edit from Handy reaches it.
                s.Google("POST", "../control/move?resourceName=" + ann);
                // Sets a mobile number on Google, which must arrive in Handy's MOBILEPHONE field.
                s.Google("PATCH", bob + ":updateContact?updatePersonFields=phoneNumbers", "{\"phoneNumbers\":[{\"type\":\"mobile\",\"value\":\"999\"}]}");
                s.Google("POST", "people:batchDeleteContacts", "{\"resourceNames\":[\"" + dan + "\"]}");

                // In one pass: Eve and Fay are copied across, Cy's Handy delete and Dan's Google
                // delete are carried over, and each side's edit reaches the other.
                Assert.Equal(1, s.Sync(0));

                var all = new List<string> { "Ann Alpha", "Bob Both", "Eve Handy", "Fay Google" };
                Assert.Equal(all, HandyNames(s));
                Assert.Equal(all, GoogleNames(s));
                Assert.Equal("999", (string)s.HandyContacts().Single(c => (string)c["FIRSTNAME"] == "Bob")["MOBILEPHONE"]);
                Assert.Equal("111", (string)s.GooglePeople().Single(p => (string)p["names"][0]["givenName"] == "Ann")["phoneNumbers"][0]["value"]);
                // Four contacts remain mapped: Ann, Bob, Eve and Fay.
                Assert.Equal("4", Map(s)[Map(s).Length - 2]);
                Assert.NotEqual(ann, s.GoogleID("Ann"));
                // The map now keys Ann by her new resource name, still paired with Handy ID 1.
                Assert.Contains(s.GoogleID("Ann") + "\t1\t", File.ReadAllText(s.File("IDMap.txt")));

                // The program's own writes do not come back as changes.
                Thread.Sleep(1500);
                // A third sync with no outside edits must leave both sides as they are.
                Assert.Equal(1, s.Sync(0));
                Assert.Equal(all, HandyNames(s));
                Assert.Equal(all, GoogleNames(s));
            }
        }

        [Fact]
        public void HandyToGoogleReplacesGoogleAndLeavesNothingForTwoWay()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                s.Handy("add-category", "Golf");
                s.AddGooglePerson("Zed", "Old");
                s.Google("POST", "contactGroups", "{\"contactGroup\":{\"name\":\"Work\"}}");

                // Handy to Google makes Google a copy of Handy. Zed and the Work group are
                // removed, Golf becomes a group, and the map holds one entry.
                Assert.Equal(1, s.Sync(1));

                Assert.Equal(new List<string> { "Ann Alpha" }, GoogleNames(s));
                Assert.Contains("Golf", s.GoogleGroups());
                Assert.DoesNotContain("Work", s.GoogleGroups());
                Assert.Equal("1", Map(s)[Map(s).Length - 2]);

                Thread.Sleep(1500);
                // The two-way sync after a one-way sync finds nothing to carry.
                Assert.Equal(1, s.Sync(0));
                Assert.Equal(new List<string> { "Ann Alpha" }, GoogleNames(s));
                Assert.Equal(new List<string> { "Ann Alpha" }, HandyNames(s));
            }
        }

        [Fact]
        public void GoogleToHandyReplacesHandyAndLeavesNothingForTwoWay()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                s.Handy("add-category", "Golf");
                s.AddGooglePerson("Zed", "New");
                s.Google("POST", "contactGroups", "{\"contactGroup\":{\"name\":\"Work\"}}");

                // Google to Handy is the reverse: Ann and the Golf category go, Zed and Work
                // arrive.
                Assert.Equal(1, s.Sync(2));

                Assert.Equal(new List<string> { "Zed New" }, HandyNames(s));
                string[] categories = s.Handy("categories").Split('\n');
                Assert.Contains("Work", categories);
                Assert.DoesNotContain("Golf", categories);
                Assert.Equal("1", Map(s)[Map(s).Length - 2]);

                Thread.Sleep(1500);
                Assert.Equal(1, s.Sync(0));
                Assert.Equal(new List<string> { "Zed New" }, HandyNames(s));
                Assert.Equal(new List<string> { "Zed New" }, GoogleNames(s));
            }
        }

        /// <summary>A contact with every field the two sides map, and a JPEG photo.</summary>
        private static CommonContact FullContact()
        {
            var c = new CommonContact();
            c.FirstName = "Zoë";
            c.MiddleName = "Q";
            c.LastName = "Full";
            c.EmailHome = "home@example.com";
            c.EmailWork = "work@example.com";
            c.EmailOther = "other@example.com";
            c.PrimaryEmail = EmailTypes.Work;
            // Fills all three address slots, so every address type is sent.
            for (int i = 0; i < 3; i++)
            {
                c.StreetAddress[i] = i + " Main St";
                c.CityAddress[i] = "Town" + i;
                c.StateAddress[i] = "ST";
                c.ZipCodeAddress[i] = "1000" + i;
                c.CountryAddress[i] = "Land";
                // The formatted address holds real line breaks.
                c.FormattedAddress[i] = i + " Main St\nTown" + i + " ST 1000" + i + "\nLand";
            }
            c.PrimaryAddress = PostalAddressTypes.Work;
            c.PhoneHome = "1";
            c.PhoneWork = "2";
            c.PhoneMobile = "3";
            c.PhoneHomeFax = "4";
            c.PhoneWorkFax = "5";
            c.PhonePager = "6";
            c.PhoneOther = "7";
            c.PhoneGoogleVoice = "8";
            c.PhoneMain = "9";
            c.PrimaryPhone = PhoneTypes.Mobile;
            // Notes mix literal backslash sequences with one real newline, so any escaping must be
            // undone exactly on the way back.
            c.Notes = "C:\\path\\n not a break: line one\nline two: \\\\ end";
            c.Categories.Add("Golf");
            c.Categories.Add("Work");
            c.AIM = "zaim";
            c.ICQ = "zskype";
            c.Company = "Acme";
            c.JobTitle = "Boss";
            c.Department = "Top";
            c.Website = "http://example.com/z?a=b";
            // A solid red 24 by 16 image lets the pixel check at the end survive JPEG
            // recompression.
            var photo = new Bitmap(24, 16);
            using (Graphics g = Graphics.FromImage(photo))
                g.Clear(Color.Red);
            c.PhotoImage = photo;
            c.PhotoState = PhotoStates.JPEGPhoto;
            return c;
        }

        /// <summary>
        /// Beyond AreEqual, this checks the primary email, address and phone, the notes and the
        /// photo size directly. The message shows the received contact if AreEqual fails.
        /// </summary>
        private static void AssertSameContact(CommonContact expected, CommonContact actual)
        {
            Assert.True(CommonContact.AreEqual(expected, actual), CommonContact.CContactDisplayString(actual));
            Assert.Equal(expected.PrimaryEmail, actual.PrimaryEmail);
            Assert.Equal(expected.PrimaryAddress, actual.PrimaryAddress);
            Assert.Equal(expected.PrimaryPhone, actual.PrimaryPhone);
            Assert.Equal(expected.Notes, actual.Notes);
            Assert.Equal(expected.PhotoImage.Size, actual.PhotoImage.Size);
        }

        [Fact]
        public void EveryMappedFieldAndThePhotoArriveIntactEachWay()
        {
            using (var s = new StandIns())
            {
                // HandyServer is used in this process, so Program's file paths and the logger must
                // point into this test's folder first.
                Program.HABGSyncFile = s.File("HABGsync.txt");
                Program.HABGSyncFile2 = s.File("HABGsync2.txt");
                Program.HABGSyncLog = s.File("GSyncLog.txt");
                SyncWorker.OurLogger = new Logger();
                CommonContact sent = FullContact();
                var handy = new HandyServer();
                handy.AddCategories(new List<string> { "Golf", "Work" });
                handy.AddContacts(new List<CommonContact> { sent });
                // Reads the contact back from Handy before any sync, so a loss on Handy's own side
                // is caught before Google is involved.
                CommonContact stored = handy.GetAllContacts().Single();
                SyncWorker.OurLogger.Dispose();
                AssertSameContact(sent, stored);

                // Up to Google, then Google's copy replaces Handy's.
                Assert.Equal(1, s.Sync(1));
                Assert.Single(s.GooglePeople());
                Assert.Equal(1, s.Sync(2));

                SyncWorker.OurLogger = new Logger();
                CommonContact back = new HandyServer().GetAllContacts().Single();
                SyncWorker.OurLogger.Dispose();
                // The replacement is a new Handy contact, so its Handy ID differs.
                Assert.NotEqual(stored.HandyID, back.HandyID);
                AssertSameContact(sent, back);
                // Samples the centre pixel and masks off alpha and the low four bits of each
                // channel. A decoded (253,2,1) gives 0xF00000, the same as pure red.
                Assert.Equal(Color.Red.ToArgb() & 0xF0F0F0, ((Bitmap)back.PhotoImage).GetPixel(12, 8).ToArgb() & 0xF0F0F0);
            }
        }
    }
}
