/*
 * A Sandbox gives one test its own temporary folder, with the portal started in the constructor
 * and each line of its standard output collected as a request log. MakeRelease publishes a release
 * into Www by running make-release.sh, and InstallRelease imitates an earlier install.
 * StartUpdater copies the build and rewrites its URLs the first time it is called, then starts it.
 * Every process started through mono is tracked, so Dispose can kill those still running, send the
 * launcher a close message and delete the folder. Tests run one at a time because they share one
 * pipe name and one display.
 */
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One portal, one pipe name and one display serve all the tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace launcherUpdate.Tests
{
    // A world of its own for one test, in a temporary folder: the portal stand-in on a free
    // 127.0.0.1 port serving Www, and launcherUpdate.exe copied to App with its settings pointed at
    // that portal and its LocalApplicationData (XDG_DATA_HOME), current user's registry (HOME) and
    // local machine's registry (MONO_REGISTRY_PATH) moved into the folder.
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The trailing '/' is trimmed so that the binTail substring below starts right after the
        /// project folder.
        /// </summary>
        private static readonly string testBin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        public static readonly string Repo = findRepo(testBin);
        // bin/<configuration>/net48, the same for every project
        private static readonly string binTail = testBin.Substring(Path.Combine(Repo, "tests", "launcherUpdate.Tests").Length + 1);

        /// <summary>
        /// A new GUID for each Sandbox keeps the folders of tests that run one after another apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "launcherUpdate.Tests." + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process portal;
        private readonly List<string> portalLog = new List<string>();
        private readonly List<Process> started = new List<Process>();

        public string App { get { return Path.Combine(Root, "app"); } }
        public string Www { get { return Path.Combine(Root, "www"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Machine { get { return Path.Combine(Root, "machine"); } }
        public string LauncherFolder { get { return Path.Combine(Root, "data", "GarnoRo"); } }

        public Sandbox()
        {
            Directory.CreateDirectory(Www);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            // Binding to port 0 lets the OS pick a free port, and the listener is stopped at once
            // so the portal can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            portal = mono(Path.Combine(Repo, "stubs", "portal", binTail, "portal.exe"), Port + " " + Www, Root, true);
            // The handler runs on another thread while the test reads PortalLog, hence the lock.
            portal.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (portalLog) portalLog.Add(e.Data); };
            portal.BeginOutputReadLine();
            // The portal's first output line is taken as the sign that it is listening.
            Assert.True(Wait(() => PortalLog.Length > 0), "the portal stand-in did not start");
        }

        private static string findRepo(string folder)
        {
            // This walks up from the test binaries until it reaches the folder holding
            // stubs/make-release.sh, which is taken as the repository root.
            while (!File.Exists(Path.Combine(folder, "stubs", "make-release.sh")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        public static bool Wait(Func<bool> condition, int seconds = 60)
        {
            // The condition is polled every 100 ms until it holds or the time runs out, and the
            // final call decides the result, so a condition that becomes true at the deadline
            // still passes.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + "/" + path;
        }

        // One line a request: "METHOD PATH RANGE STATUS BYTES"
        public string[] PortalLog
        {
            // A copy is returned under the lock, so callers get a snapshot that output arriving
            // later cannot change.
            get { lock (portalLog) return portalLog.ToArray(); }
        }

        private Process mono(string exe, string arguments, string folder, bool redirect = false)
        {
            // The exe path is quoted for spaces, but the arguments are passed as given.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = redirect;
            // MONO_IOMAP=all makes Mono match paths without regard to case and accept backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
            Process process = Process.Start(info);
            // Tracked so that Dispose can kill it.
            started.Add(process);
            return process;
        }

        public static void Run(string command, string arguments)
        {
            // The command gets two minutes to finish, and a non-zero exit code fails the test.
            Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false });
            Assert.True(process.WaitForExit(120000), command + " " + arguments);
            Assert.Equal(0, process.ExitCode);
        }

        public void MakeRelease(string version)
        {
            // The arguments are joined with spaces and not quoted, so these paths must not contain
            // spaces.
            Run("bash", string.Join(" ", Path.Combine(Repo, "stubs", "make-release.sh"), version, Www, Path.Combine(Repo, "stubs", "launcher", binTail, "GarnoRo.exe")));
        }

        public string ReleaseJsonPath(string version)
        {
            return Path.Combine(Www, "launcher-" + version + ".json");
        }

        public GameJsonClass Release(string version)
        {
            return JsonConvert.DeserializeObject<GameJsonClass>(File.ReadAllText(ReleaseJsonPath(version)));
        }

        // The launcher folder as an earlier run of the updater leaves it: the launcher and its record
        public void InstallRelease(string version)
        {
            Directory.CreateDirectory(LauncherFolder);
            // Only GarnoRo.exe and its record are put in place, not the other release files.
            File.Copy(Path.Combine(Www, "files", version, "GarnoRo.exe"), Path.Combine(LauncherFolder, "GarnoRo.exe"));
            using (LiteDatabase db = new LiteDatabase(Path.Combine(LauncherFolder, "gamedata.db")))
            {
                db.GetCollection<GameJsonClass>("LauncherApp").Insert(Release(version));
            }
        }

        public GameJsonClass InstalledRecord()
        {
            if (!File.Exists(Path.Combine(LauncherFolder, "gamedata.db")))
            {
                return null;
            }
            using (LiteDatabase db = new LiteDatabase(Path.Combine(LauncherFolder, "gamedata.db")))
            {
                // The launcher's own record is the one with game_id 0.
                return db.GetCollection<GameJsonClass>("LauncherApp").FindOne(x => x.game_id == 0);
            }
        }

        // Every file of the release in the launcher folder byte for byte, and its record in gamedata.db
        public void AssertInstalled(string version)
        {
            GameJsonClass release = Release(version);
            List<GameJsonClass.ReleaseFile> files = new List<GameJsonClass.ReleaseFile>(release.release_files);
            // Uncommon files come from b64 or b32 according to the bitness of the test machine's
            // OS.
            if (release.release_uncommon != null)
            {
                files.AddRange((Environment.Is64BitOperatingSystem ? release.release_uncommon.b64 : release.release_uncommon.b32).files);
            }
            foreach (GameJsonClass.ReleaseFile file in files)
            {
                // A served file lives at Www, then release_path, then its from path; the installed
                // copy lives at its to path under LauncherFolder.
                byte[] served = File.ReadAllBytes(Path.Combine(Www, release.release_path, file.from.TrimStart('/')));
                string installed = Path.Combine(LauncherFolder, file.to.TrimStart('/'));
                Assert.True(File.Exists(installed) && served.SequenceEqual(File.ReadAllBytes(installed)), file.to);
            }
            Assert.Equal(version, InstalledRecord().release);
        }

        public Process StartUpdater()
        {
            // The copy happens only the first time in a sandbox, so a later start reuses App, and
            // any gamedata.db already placed there stays.
            if (!File.Exists(Path.Combine(App, "launcherUpdate.exe")))
            {
                Directory.CreateDirectory(App);
                foreach (string file in Directory.GetFiles(Path.Combine(Repo, "src", binTail)).Where(name => name.EndsWith(".exe") || name.EndsWith(".dll")))
                {
                    File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
                }
                string config = File.ReadAllText(Path.Combine(Repo, "src", binTail, "launcherUpdate.exe.config"));
                // Only the values of the infoURL and updateURL keys are replaced, both pointed at
                // this sandbox's portal.
                config = Regex.Replace(config, "key=\"infoURL\" value=\"[^\"]*\"", "key=\"infoURL\" value=\"" + Url("unilogin/launcherinfo.php") + "\"");
                config = Regex.Replace(config, "key=\"updateURL\" value=\"[^\"]*\"", "key=\"updateURL\" value=\"" + Url("launcherUpdate.json") + "\"");
                File.WriteAllText(Path.Combine(App, "launcherUpdate.exe.config"), config);
            }
            return mono(Path.Combine(App, "launcherUpdate.exe"), "", App);
        }

        // Runs the updater until its window closes, as it does once it has started the launcher
        public void RunUpdater()
        {
            Process updater = StartUpdater();
            Assert.True(updater.WaitForExit(120000), "the updater's window did not close");
        }

        public Process StartLauncher()
        {
            Process launcher = mono(Path.Combine(LauncherFolder, "GarnoRo.exe"), "", LauncherFolder);
            // The launcher writes launcher.log when it starts, so an empty log means it is not up
            // yet.
            Assert.True(Wait(() => LauncherLog().Length > 0), "the launcher stand-in did not start");
            return launcher;
        }

        public string[] LauncherLog()
        {
            string log = Path.Combine(LauncherFolder, "launcher.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public void AssertLauncherLog(params string[] expected)
        {
            // Waiting up to 10 seconds lets the launcher catch up, and the assertion that follows
            // shows the difference if the log never matches.
            Wait(() => LauncherLog().SequenceEqual(expected), 10);
            Assert.Equal(expected, LauncherLog());
        }

        // Clicks the updater's retry button with xdotool where the Designer puts its centre
        // (253,207 of a 384x231 client area), scaled as Mono scales the window, until the updater
        // checks launcherUpdate.json again
        public void ClickRetry()
        {
            // A retry counts as taken when a new GET of launcherUpdate.json appears in the portal
            // log.
            Func<int> checks = () => PortalLog.Count(line => line.StartsWith("GET /launcherUpdate.json "));
            int checksBefore = checks();
            // There are at most five clicks, each followed by up to 5 seconds of waiting. For
            // example, in a 768x462 window the click lands at X+506, Y+414.
            for (int click = 0; click < 5 && checks() == checksBefore; click++)
            {
                Run("bash", "-c \"eval $(xdotool search --sync --name '^launcherUpdate$' getwindowgeometry --shell) && xdotool mousemove $((X + 253 * WIDTH / 384)) $((Y + 207 * HEIGHT / 231)) click 1\"");
                Wait(() => checks() > checksBefore, 5);
            }
        }

        public void Dispose()
        {
            // Processes still running are killed first, so none of them holds files in Root.
            foreach (Process process in started.Where(item => !item.HasExited))
            {
                process.Kill();
            }
            // a stand-in launcher that the updater started listens until told to close
            try
            {
                // A TimeoutException means no launcher was listening, so there was nothing to
                // close.
                PipeMessagesClientClass.SendSingleMessageToServer("close");
                Wait(() => LauncherLog().LastOrDefault() == "close", 10);
            }
            catch (TimeoutException)
            {
            }
            try
            {
                // An IOException while deleting leaves the folder behind instead of failing the
                // test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
