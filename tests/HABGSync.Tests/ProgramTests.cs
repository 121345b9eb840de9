/*
 * Launches HABGSync.exe through StandIns.RunExe, which gives the exit code and how many windows
 * appeared. A missing or other argument, such as 5 or x, gets a notice and exit 0 with no log.
 * With 972 the sync window appears and the exe returns the sync's result. With 971 the sync runs
 * hidden and, on a fatal error, hands the log to xdg-open. The cancel test presses the window's
 * button mid-sync and expects -1.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace HABGSync.Tests
{
    /// <summary>
    /// HABGSync.exe started as Handy starts it: the launch guard, the sync window, the hidden
    /// sync and the Cancel button.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartedWithoutTheAgreedArgumentShowsTheNoticeAndExitsWithZero()
        {
            using (var s = new StandIns(false))
            {
                foreach (string arg in new[] { null, "5", "x" })
                {
                    int windows;
                    Assert.Equal(0, s.RunExe(arg, out windows));
                    Assert.Equal(1, windows);
                }
                Assert.False(File.Exists(s.File("GSyncLog.txt")));
            }
        }

        [Fact]
        public void SyncWindowRunsTheSyncAndExitsWithItsResult()
        {
            using (var s = new StandIns())
            {
                s.Handy("add", "FIRSTNAME=Ann", "LASTNAME=Alpha");
                s.WriteCommandFile(3, "Book", 1, 1, 0, StandIns.Account, "", 0);
                int windows;
                Assert.Equal(1, s.RunExe("972", out windows));
                Assert.Equal(1, windows);
                Assert.Single(s.GooglePeople());
            }
        }

        [Fact]
        public void HiddenSyncShowsNoWindowAndOpensTheLogOnAFatalError()
        {
            using (var s = new StandIns(false))
            {
                string opened = Path.Combine(s.Home, "opened.txt");
                // A fake xdg-open, placed in the harness's bin folder, records the path it is
                // given instead of opening anything, so the test can read which file the hidden
                // sync opened.
                File.WriteAllText(Path.Combine(s.Home, "bin", "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
                StandIns.Run("chmod", "+x", Path.Combine(s.Home, "bin", "xdg-open"));
                s.WriteCommandFile(3, "Book", 1, 1, 0, StandIns.Account, "", 0);
                int windows;
                // Built with false, the harness has no Handy window, so the hidden sync fails with
                // -2, which is in the range for which Form1.EndSync opens the log.
                Assert.Equal(-2, s.RunExe("971", out windows));
                Assert.Equal(1, windows);   // the message box alone
                Assert.Equal(s.File("GSyncLog.txt"), File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void CancelStopsTheSyncAtItsNextStep()
        {
            using (var s = new StandIns())
            {
                var jpeg = new MemoryStream();
                new Bitmap(8, 8).Save(jpeg, ImageFormat.Jpeg);
                s.Handy("add", "FIRSTNAME=Pia", "LASTNAME=Photo", "PHOTO=" + Convert.ToBase64String(jpeg.ToArray()));
                s.WriteCommandFile(3, "Book", 1, 1, 1, StandIns.Account, "", 0);
                int windows;
                int result = s.RunExe("972", out windows, w =>
                {
                    // The photo makes the sync wait for Google's sync token: cancel then.
                    for (int i = 0; i < 300 && !File.ReadAllText(s.File("GSyncLog.txt")).Contains("Waiting for Updated Sync Token"); i++)
                        Thread.Sleep(100);
                    // Space presses the focused control, and Cancel is the only control in the
                    // window that takes focus.
                    StandIns.Run("xdotool", "key", "--window", w, "space");
                });
                Assert.Equal(-1, result);
                Assert.Contains("User cancelled sync", s.Log());
                Assert.DoesNotContain("Finished sync", s.Log());
            }
        }
    }
}
