/*
 * Checks the rules the syncs depend on: CommonContact's checksum and AreEqual, IDMapper's loading,
 * upgrading and storing of the ID map file, how conflicting edits are settled, and which Google
 * changes GetModDelContacts_PAPI returns. Some tests call these classes directly inside a StandIns
 * folder without the Handy process. Others run whole syncs through StandIns.Sync and then read
 * both sides. Program and SyncWorker keep static settings, so each test sets the map path, log
 * path, book, account and logger it needs before the call, and disposes the logger afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HABGSync.Tests
{
    /// <summary>
    /// The rules the syncs rest on: the contact checksum and compare, the ID map's checks, the
    /// sorting of changes, and the time filter on Google's changes.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a bare CommonContact from names and categories, so each checksum or compare case
        /// differs only in what the test passes.
        /// </summary>
        private static CommonContact Contact(string first, string last, params string[] categories)
        {
            var c = new CommonContact();
            c.FirstName = first;
            c.LastName = last;
            c.Categories.AddRange(categories);
            return c;
        }

        [Fact]
        public void ChecksumIgnoresCategoryOrderButNotTextMovedBetweenFieldsOrAnyCharacterChanged()
        {
            // Swapping the category order must leave the checksum unchanged.
            Assert.Equal(CommonContact.CommonContact2CRC(Contact("a", "b", "X", "Y")), CommonContact.CommonContact2CRC(Contact("a", "b", "Y", "X")));
            // "ab"+"" and "a"+"b" must differ, so the fields are not simply run together before
            // hashing.
            Assert.NotEqual(CommonContact.CommonContact2CRC(Contact("ab", "")), CommonContact.CommonContact2CRC(Contact("a", "b")));
            // Characters that differ only in their accent must still change the checksum.
            Assert.NotEqual(CommonContact.CommonContact2CRC(Contact("Zoë", "b")), CommonContact.CommonContact2CRC(Contact("Zoè", "b")));
            // The checksum is always eight lowercase hex digits, which is 32 bits.
            Assert.Matches("^[0-9a-f]{8}$", CommonContact.CommonContact2CRC(Contact("a", "b")));
        }

        [Fact]
        public void CompareTakesNullAsEmptyAndToleratesTheContactsGroup()
        {
            // Differs from the Google copy in three ways that AreEqual must ignore: "" against
            // null middle name, "Golf" against "golf", and the extra MyContacts system group.
            CommonContact handy = Contact("Ann", "Lee", "Golf");
            handy.MiddleName = "";
            CommonContact google = Contact("Ann", "Lee", "golf", GoogleSystemGroups.MyContacts_PAPI);
            google.MiddleName = null;
            Assert.True(CommonContact.AreEqual(handy, google));
            // One extra real category is a difference.
            Assert.False(CommonContact.AreEqual(handy, Contact("Ann", "Lee", "Golf", "Work")));
            // A photo state unlike the Handy copy's default alone makes the two unequal.
            google.PhotoState = PhotoStates.NoPhoto;
            Assert.False(CommonContact.AreEqual(handy, google));
        }

        [Fact]
        public void MapRejectsBrokenFilesIgnoresAnotherBookOrAccountAndOutlastsAFailedStore()
        {
            // false starts no Handy process, because this test only reads and writes the map file.
            using (var s = new StandIns(false))
            {
                // LoadMap compares the file's book and account lines against these settings, so
                // they must be set before the first load.
                Program.HABGSyncMap = s.File("IDMap.txt");
                SyncWorker.Syncbookdesc = "Book";
                SyncWorker.Username = StandIns.Account;
                SyncWorker.SyncOnlyMyContacts = true;
                var mapper = new IDMapper();
                // Each case is written to the map file first, so every check goes through
                // LoadMap's real file parsing.
                Func<string[], bool> load = lines =>
                {
                    File.WriteAllLines(Program.HABGSyncMap, lines);
                    return mapper.LoadMap();
                };
                // Version-3 layout: marker, version, book, account, the MyContacts flag, two
                // timestamps, sync token, one line per entry as "Google ID, tab, Handy ID, tab,
                // checksum", the entry count, and an end marker.
                string[] good = { "STARTMAP", "3", "Book", StandIns.Account, "True", "2026-01-01T00:00:00.0000000Z", "2026-01-01T00:00:00.0000000Z", "st1", "people/c1\t7\tabcd", "1", "ENDMAP" };
                Assert.True(load(good));
                Assert.Equal("7", mapper.GetHandyIDFromGoogleID("people/c1"));
                Assert.Equal("st1", mapper.LastToken);

                // A map for another book, another account or an unknown version is refused with
                // false, so the sync starts without it.
                Assert.False(load(good.Select((l, i) => i == 2 ? "Other book" : l).ToArray()));
                Assert.False(load(good.Select((l, i) => i == 3 ? "other@example.com" : l).ToArray()));
                Assert.False(load(good.Select((l, i) => i == 1 ? "4" : l).ToArray()));
                // A damaged file throws instead: a missing end marker, an entry count that
                // disagrees with the entry lines, or an entry with only two fields.
                Assert.Throws<ApplicationException>(() => load(good.Take(10).ToArray()));
                Assert.Throws<ApplicationException>(() => load(good.Select((l, i) => i == 9 ? "2" : l).ToArray()));
                Assert.Throws<ApplicationException>(() => load(good.Select((l, i) => i == 8 ? "people/c1\t7" : l).ToArray()));

                // A contact without IDs stops the store, and the stored map stays as it was.
                Assert.True(load(good));
                // StoreMap logs, so it needs a log path and logger.
                Program.HABGSyncLog = s.File("GSyncLog.txt");
                SyncWorker.OurLogger = new Logger();
                // A contact with neither ID makes StoreMap throw.
                Assert.Throws<ApplicationException>(() => mapper.StoreMap(new List<CommonContact> { new CommonContact() }, new GoogleServer(StandIns.Account, "")));
                // The logger is disposed before the map file is read back.
                SyncWorker.OurLogger.Dispose();
                Assert.Equal(good, File.ReadAllLines(Program.HABGSyncMap));
            }
        }

        [Fact]
        public void VersionTwoMapIsReadAndWrittenBackAsVersionThree()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                string ann = s.AddGooglePerson("Ann", "Alpha");
                // Takes the number from the resource name; for example, "people/c26" gives 26.
                int number = int.Parse(ann.Substring("people/c".Length));
                string crc = CommonContact.CommonContact2CRC(Contact("Ann", "Alpha"));
                // Written in version 2's date format and set a minute ahead, so both contacts just
                // added fall before the map's sync times.
                string later = DateTime.UtcNow.AddMinutes(1).ToString("M/d/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                // Version 2 has no token line, and its entry keys the old feed URL ending in the
                // number in hex; 26 would end in "/base/1a".
                File.WriteAllLines(s.File("IDMap.txt"), new[] { "STARTMAP", "2", "Book", StandIns.Account, "True", later, later,
                    "http://www.google.com/m8/feeds/contacts/me%40example.com/base/" + number.ToString("x") + "\t1\t" + crc, "1", "ENDMAP" });

                // The test expects 1 from the sync.
                Assert.Equal(1, s.Sync(0));

                string[] map = File.ReadAllLines(s.File("IDMap.txt"));
                Assert.Equal("3", map[1]);
                // The entry must come back under the People API resource name, one line lower than
                // in version 2 because the token line was added.
                Assert.Equal(ann + "\t1\t" + crc, map[8]);
                // One contact on each side shows the old entry paired Ann instead of copying her
                // again.
                Assert.Single(s.GooglePeople());
                Assert.Single(s.HandyContacts());
            }
        }

        [Fact]
        public void ConflictingChangesKeepEveryEdit()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                s.Handy("add", "FIRSTNAME=Bob", "LASTNAME=Both");
                Assert.Equal(1, s.Sync(0));
                // Waits so the edits below carry a time later than the second after the last sync.
                Thread.Sleep(1500);
                string ann = s.GoogleID("Ann");
                string bob = s.GoogleID("Bob");
                // Ann edited on both sides; Bob deleted on Google but edited in Handy.
                s.Handy("edit", "1", "HOMEPHONE=111");
                s.Google("PATCH", ann + ":updateContact?updatePersonFields=phoneNumbers", "{\"phoneNumbers\":[{\"type\":\"home\",\"value\":\"222\"}]}");
                s.Handy("edit", "2", "HOMEPHONE=333");
                s.Google("POST", "people:batchDeleteContacts", "{\"resourceNames\":[\"" + bob + "\"]}");

                Assert.Equal(1, s.Sync(0));

                var handyPhones = s.HandyContacts().Select(c => c["FIRSTNAME"] + ":" + c["HOMEPHONE"]).OrderBy(x => x).ToList();
                var googlePhones = s.GooglePeople().Select(p => p["names"][0]["givenName"] + ":" + p["phoneNumbers"][0]["value"]).OrderBy(x => x).ToList();
                // Ann edited on both sides is kept twice, once with each phone. Bob's Handy edit
                // beats Google's delete, so Bob is sent back to Google.
                var expected = new List<string> { "Ann:111", "Ann:222", "Bob:333" };
                Assert.Equal(expected, handyPhones);
                Assert.Equal(expected, googlePhones);
            }
        }

        [Fact]
        public void GoogleChangesAreKeptOnlyFromASecondAfterTheLastSyncAndMissingOnesCountAsDeleted()
        {
            using (var s = new StandIns(false))
            {
                Program.HABGSyncLog = s.File("GSyncLog.txt");
                SyncWorker.OurLogger = new Logger();
                string old = s.AddGooglePerson("Old", "Change");
                // The update time of the person created first becomes the last-sync time below.
                string stamp = (string)s.GooglePeople().Single()["metadata"]["sources"][0]["updateTime"];
                // Over a second passes, so New's update time falls after the one-second margin.
                Thread.Sleep(1200);
                string fresh = s.AddGooglePerson("New", "Change");
                var mapper = new IDMapper();
                mapper.LastToken = "";
                mapper.GoogleLastSync = DateTime.Parse(stamp, null, System.Globalization.DateTimeStyles.RoundtripKind);
                // The map holds a Google ID that the People API does not have.
                mapper.AddToMap("people/c999", 5, "abcd");

                List<CommonContact> changes = new GoogleServer(StandIns.Account, "").GetModDelContacts_PAPI(mapper, 20);
                SyncWorker.OurLogger.Dispose();

                // New is returned as a change. The mapped ID that no longer exists comes back with
                // Deleted set. Old, updated at the last-sync time itself, is left out by the
                // one-second margin.
                Assert.Equal(new[] { fresh + ":False", "people/c999:True" }, changes.Select(c => c.GoogleID + ":" + c.Deleted).OrderBy(x => x));
                Assert.DoesNotContain(changes, c => c.GoogleID == old);
            }
        }
    }
}
