/*
 * Runs the sync through the StandIns harness with bad inputs and checks the exit code, that a
 * message box appeared, and what the log says. A broken or absent command file and a missing Handy
 * window return -2 as application errors, a request Google refuses returns -3 as a Google API
 * error, and a clean sync returns 1. The last test compares the log at two levels and checks where
 * the appended text lands.
 */
using System.IO;
using Xunit;

namespace HABGSync.Tests
{
    /// <summary>
    /// What a failed start shows and returns, and what the log holds.
    /// </summary>
    public class ErrorAndLogTests
    {
        [Fact]
        public void BadCommandFilesAreReportedAsApplicationErrors()
        {
            // A null first element writes no command file; each other case differs from the valid
            // command file (3, "Book", 1, 1, 0, account, "", 0) in one field, or in having one
            // field fewer.
            var cases = new[]
            {
                new object[] { null, "Missing " },
                new object[] { new object[] { 2, "Book", 1, 1, 0, StandIns.Account, "", 0 }, "Un-supported Google sync communication version" },
                new object[] { new object[] { 3, "Book", 1, 1, 0, StandIns.Account, "" }, "Badly formatted command file 7" },
                new object[] { new object[] { 3, "Book", 1, 0, 0, StandIns.Account, "", 0 }, "Invalid option for Sync Only My Contacts" },
                new object[] { new object[] { 3, "Book", 1, 1, 0, "", "", 0 }, "Empty Email not allowed" },
            };
            foreach (object[] c in cases)
            {
                // Each case gets a fresh harness, disposed before the next case starts.
                using (var s = new StandIns())
                {
                    if (c[0] != null)
                        s.WriteCommandFile((object[])c[0]);
                    Assert.Equal(-2, s.StartSync());
                    Assert.True(s.Boxes > 0);
                    Assert.Contains("Application Error Message: " + c[1], s.Log());
                }
            }
        }

        [Fact]
        public void HandyNotRunningIsAnApplicationError()
        {
            using (var s = new StandIns(false))
            {
                Assert.Equal(-2, s.Sync(1));
                Assert.True(s.Boxes > 0);
                Assert.Contains("We could not find the main Handy Address Book window", s.Log());
            }
        }

        [Fact]
        public void GoogleRefusalIsAGoogleApiError()
        {
            using (var s = new StandIns())
            {
                // Google refuses a second group of a name it has.
                s.Handy("add-category", "Golf");
                s.Handy("add-category", "Golf");
                Assert.Equal(-3, s.Sync(1));
                Assert.True(s.Boxes > 0);
                Assert.Contains("Google API Error (Conflict", s.Log());
                Assert.Contains("Contact group name already exists: Golf", s.Log());
            }
        }

        [Fact]
        public void LogLevelDecidesDetailAndTheAppendLogGoesAtTheEnd()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                File.WriteAllLines(s.File("LogAppend.txt"), new[] { "from Handy" });
                Assert.Equal(1, s.Sync(1, 0));
                string[] standard = File.ReadAllLines(s.File("GSyncLog.txt"));
                // At level 0 the only lines that open with === are the supplemental markers, and
                // no per-contact lines are written.
                Assert.DoesNotContain(standard, l => l.StartsWith("===") && !l.Contains("Supplemental"));
                Assert.DoesNotContain(standard, l => l.Contains("contact start"));
                // The text of LogAppend.txt sits between the two markers, as the log's last three
                // lines.
                Assert.Equal(new[] { "=== Supplemental Log Start ===", "from Handy", "=== Supplemental Log End ===" },
                    new[] { standard[standard.Length - 3], standard[standard.Length - 2], standard[standard.Length - 1] });

                File.Delete(s.File("GSyncLog.txt"));
                Assert.Equal(1, s.Sync(1, 1));
                string detailed = s.Log();
                Assert.Contains("===Getting All Contacts from Handy", detailed);
                Assert.Contains("   ---------- contact start ----------", detailed);
            }
        }
    }
}
