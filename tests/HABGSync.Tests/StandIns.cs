using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HABGSync.Tests
{
    /// <summary>
    /// One test's world: a folder of its own for the GSync files, the People API stand-in, the
    /// sign-in stand-in's token, and the Handy stand-in while it is meant to run.
    /// </summary>
    class StandIns : IDisposable
    {
        public const string Account = "me@example.com";
        public const string Caption = "Handy Address Book Sync to Google";
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HABGSync.exe");

        public readonly string Home = Path.Combine(Path.GetTempPath(), "habgsync-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        public readonly string GSync;
        public readonly string PeopleUri;
        private readonly Process m_people;
        private Process m_handy;
        private readonly HttpClient m_http = new HttpClient();

        public StandIns(bool handy = true)
        {
            GSync = Path.Combine(Home, "config", "Handy Address Book", "GSync");
            Directory.CreateDirectory(GSync);
            Directory.CreateDirectory(Path.Combine(Home, "bin"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("HANDY_SOCKET", Path.Combine(Home, "handy.sock"));
            m_people = Python("people.py");
            PeopleUri = m_people.StandardOutput.ReadLine();
            Python("signin.py", Account).WaitForExit();
            m_http.DefaultRequestHeaders.Add("Authorization", "Bearer test");
            Properties.Settings.Default["PeopleApiBaseUri"] = PeopleUri;
            SyncWorker.ShouldStop = false;
            if (handy)
                StartHandy();
        }

        public string File(string name)
        {
            return Path.Combine(GSync, name);
        }

        private void StartHandy()
        {
            m_handy = Python("handy.py", "serve");
            for (int i = 0; i < 100 && !System.IO.File.Exists(Path.Combine(Home, "handy.sock")); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            foreach (Process p in new[] { m_people, m_handy })
            {
                if (p != null && !p.HasExited)
                    p.Kill();
            }
            SyncWorker.ShouldStop = false;
        }

        private static Process Python(string script, params string[] args)
        {
            return Start("python3", new[] { Path.Combine(Stubs, script) }.Concat(args).ToArray());
        }

        private static Process Start(string program, string[] args)
        {
            var psi = new ProcessStartInfo(program, string.Join(" ", args.Select(Quote)));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            return Process.Start(psi);
        }

        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>Runs the Handy stand-in's command line on its book; returns what it printed.</summary>
        public string Handy(params string[] args)
        {
            Process p = Python("handy.py", args);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        /// <summary>The Handy book's live contacts, one JSON object each.</summary>
        public List<JObject> HandyContacts()
        {
            return Handy("list").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }

        /// <summary>Calls the People API stand-in as a user of Google's side would.</summary>
        public JObject Google(string method, string path, string json = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), PeopleUri + "v1/" + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = m_http.SendAsync(request).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return JObject.Parse(body);
        }

        public List<JToken> GooglePeople()
        {
            return Google("GET", "people/me/connections?personFields=names,phoneNumbers,memberships,metadata")["connections"].ToList();
        }

        /// <summary>The resource name of the Google person of the given first name.</summary>
        public string GoogleID(string given)
        {
            return (string)GooglePeople().Single(p => (string)p["names"][0]["givenName"] == given)["resourceName"];
        }

        public List<string> GoogleGroups()
        {
            return Google("GET", "contactGroups?pageSize=100")["contactGroups"].Select(g => (string)g["name"]).ToList();
        }

        public string AddGooglePerson(string given, string family, string extra = "")
        {
            JObject r = Google("POST", "people:batchCreateContacts", "{\"contacts\":[{\"contactPerson\":{\"names\":[{\"givenName\":\"" + given + "\",\"familyName\":\"" + family + "\"}]" + extra + "}}]}");
            return (string)r["createdPeople"][0]["person"]["resourceName"];
        }

        public void WriteCommandFile(params object[] lines)
        {
            System.IO.File.WriteAllLines(File("HABGsync.txt"), lines.Select(l => l.ToString()).ToArray());
        }

        /// <summary>
        /// Runs one sync in this process, as Form1 does, from a command file for the given type;
        /// a message box it shows is closed, and counted.
        /// </summary>
        public int Sync(int synctype, int loglevel = 1, string book = "Book")
        {
            WriteCommandFile(3, book, synctype, 1, loglevel, Account, "", 0);
            return StartSync();
        }

        public int Boxes;

        public int StartSync()
        {
            SyncWorker worker = new SyncWorker();
            using (new Timer(_ => CloseBoxes(), null, 500, 500))
            {
                worker.StartSync();
            }
            return worker.RetValue;
        }

        /// <summary>Closes the message boxes on the screen, counting them first.</summary>
        private void CloseBoxes()
        {
            foreach (string w in VisibleWindows())
            {
                Interlocked.Increment(ref Boxes);
                Run("xdotool", "key", "--window", w, "Return");
            }
        }

        /// <summary>The program's windows on the screen: its own, and its message boxes.</summary>
        private static string[] VisibleWindows()
        {
            return Run("xdotool", "search", "--onlyvisible", "--name", "Handy Address Book").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Run(string program, params string[] args)
        {
            Process p = Start(program, args);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// Starts HABGSync.exe as Handy does and waits for its end. The visible windows of the sync's
        /// caption are counted; a message box is closed after it has been seen. onWindow may act on
        /// the first window seen.
        /// </summary>
        public int RunExe(string arg, out int windows, Action<string> onWindow = null)
        {
            // The program's setting points it at this test's People API stand-in.
            var config = System.Xml.Linq.XDocument.Load(Exe + ".config");
            config.Descendants("setting").Single(e => (string)e.Attribute("name") == "PeopleApiBaseUri").Element("value").Value = PeopleUri;
            config.Save(Exe + ".config");
            var psi = new ProcessStartInfo("mono", Quote(Exe) + (arg == null ? "" : " " + arg));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["PATH"] = Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            Process p = Process.Start(psi);
            var seen = new HashSet<string>();
            string first = null;
            while (!p.WaitForExit(200))
            {
                foreach (string w in VisibleWindows())
                {
                    if (seen.Add(w) && first == null)
                    {
                        first = w;
                        if (onWindow != null)
                            onWindow(w);
                    }
                    // Shown by 972, the first window of the sync's caption is the sync window;
                    // every other one is a message box, closed once seen.
                    if (arg != "972" || w != first || Run("xdotool", "getwindowname", w).Trim() != Caption)
                        Run("xdotool", "key", "--window", w, "Return");
                }
            }
            windows = seen.Count;
            return p.ExitCode > 127 ? p.ExitCode - 256 : p.ExitCode;
        }

        public string Log()
        {
            return System.IO.File.ReadAllText(File("GSyncLog.txt"));
        }
    }
}
