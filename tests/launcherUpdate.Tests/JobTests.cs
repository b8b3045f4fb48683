/*
 * Each test builds a Sandbox, sets up what the portal serves and what is already installed, runs
 * launcherUpdate.exe under Mono, and then checks the launcher folder, the LauncherApp record in
 * gamedata.db, the portal's request log and the launcher's log. Most tests call RunUpdater, which
 * waits for the updater to exit. Tests that expect the updater to stay open, or whose outcome they
 * poll for, use StartUpdater with Sandbox.Wait instead. The using block matters: disposing the
 * Sandbox kills the processes it started and deletes its folder.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace launcherUpdate.Tests
{
    // The program's jobs, run as launcherUpdate.exe against the portal and launcher stand-ins
    public class JobTests
    {
        /// <summary>
        /// With release 1.0 both served and installed there is nothing to update: the launcher must
        /// start once, no file under /files/ may be requested, and no Downloads folder may appear.
        /// </summary>
        [Fact]
        public void NoUpdateStartsTheInstalledLauncher()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");
                sandbox.InstallRelease("1.0");

                sandbox.RunUpdater();

                sandbox.AssertLauncherLog("started");
                Assert.DoesNotContain(sandbox.PortalLog, line => line.Contains("/files/"));
                Assert.False(Directory.Exists(Path.Combine(sandbox.LauncherFolder, "Downloads")));
            }
        }

        [Fact]
        public void UpdateFromAnOldFormatJsonClosesTheLauncherInstallsAndStartsTheNewOne()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");
                sandbox.InstallRelease("1.0");
                sandbox.MakeRelease("2.0");
                // Dropping json_version and release_uncommon from launcher-2.0.json gives the
                // updater a release description in the older format, which it has to convert
                // before installing.
                JObject json = JObject.Parse(File.ReadAllText(sandbox.ReleaseJsonPath("2.0")));
                json.Remove("json_version");
                json.Remove("release_uncommon");
                File.WriteAllText(sandbox.ReleaseJsonPath("2.0"), json.ToString());
                // The launcher is started before the update so the test can see the updater close
                // it, which is why its log must read started, close, started.
                Process running = sandbox.StartLauncher();

                sandbox.RunUpdater();

                // The launcher started before the update must have exited within 10 seconds of the
                // updater finishing.
                Assert.True(running.WaitForExit(10000));
                sandbox.AssertInstalled("2.0");
                // The record keeps json_version 1.0 even though the served file had none, which
                // shows the converted form was stored.
                Assert.Equal("1.0", sandbox.InstalledRecord().json_version);
                sandbox.AssertLauncherLog("started", "close", "started");
            }
        }

        /// <summary>
        /// With no launcher folder and no gamedata.db anywhere, the run is a first install.
        /// </summary>
        [Fact]
        public void FirstInstallWithoutGamedataInstallsAndStartsTheLauncher()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");

                sandbox.RunUpdater();

                sandbox.AssertInstalled("1.0");
                sandbox.AssertLauncherLog("started");
            }
        }

        [Fact]
        public void DownloadErrorInstallsNothingAndRetryFinishes()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");
                // Moving data/settings.txt aside makes the portal answer its request with a 404,
                // logged with a byte count of 0.
                string settings = Path.Combine(sandbox.Www, "files", "1.0", "data", "settings.txt");
                File.Move(settings, settings + ".away");

                Process updater = sandbox.StartUpdater();
                // After the 404 the test waits two more seconds before checking that the updater
                // has not exited, has written no record or files, and has not started the
                // launcher.
                Assert.True(Sandbox.Wait(() => sandbox.PortalLog.Contains("GET /files/1.0/data/settings.txt - 404 0")));
                System.Threading.Thread.Sleep(2000);
                Assert.False(updater.HasExited);
                Assert.Null(sandbox.InstalledRecord());
                Assert.False(File.Exists(Path.Combine(sandbox.LauncherFolder, "readme.txt")));
                Assert.Empty(sandbox.LauncherLog());

                // The log length taken here lets the last assertion look only at requests made
                // after the retry.
                int requestsBeforeRetry = sandbox.PortalLog.Length;
                File.Move(settings + ".away", settings);
                sandbox.ClickRetry();

                // Retry must now run the whole install through to starting the launcher and
                // closing the window.
                Assert.True(updater.WaitForExit(120000), "the updater's window did not close");
                sandbox.AssertInstalled("1.0");
                sandbox.AssertLauncherLog("started");
                // a file already whole is not fetched again
                Assert.DoesNotContain(sandbox.PortalLog.Skip(requestsBeforeRetry), line => line.StartsWith("GET /files/1.0/GarnoRo.exe "));
            }
        }

        [Fact]
        public void InstalledGamesUninstallKeyMovesFromLocalMachineToCurrentUser()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");
                sandbox.InstallRelease("1.0");
                // the game's own key, listed in its data, goes with the uninstall key
                GameJsonClass.RegistryValue gameKey = new GameJsonClass.RegistryValue { path = @"Software\SomeCo", name = "SomeGame", type = "KEY" };
                // The game's b0 actions register Software\SomeCo\SomeGame, so the updater has two
                // keys to move.
                addInstalledGame(sandbox, new GameJsonClass.ReleaseContent { b0 = new GameJsonClass.Actions { register = new List<GameJsonClass.RegistryValue> { gameKey } } });
                // Mono's registry store: a folder a key, its values in values.xml
                string uninstall = Path.Combine("software", "microsoft", "windows", "currentversion", "uninstall", "somegame");
                string own = Path.Combine("software", "someco", "somegame");
                foreach (string key in new[] { uninstall, own })
                {
                    // Each key is seeded as a folder under Machine/LocalMachine, which
                    // MONO_REGISTRY_PATH points at, holding a DisplayName value.
                    Directory.CreateDirectory(Path.Combine(sandbox.Machine, "LocalMachine", key));
                    File.WriteAllText(Path.Combine(sandbox.Machine, "LocalMachine", key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">Some Game</value></values>");
                }

                sandbox.RunUpdater();

                foreach (string key in new[] { uninstall, own })
                {
                    // After the run each key must be gone from LocalMachine and present under
                    // HOME's .mono/registry/CurrentUser with its value intact.
                    Assert.False(Directory.Exists(Path.Combine(sandbox.Machine, "LocalMachine", key)), key);
                    Assert.Contains(">Some Game<", File.ReadAllText(Path.Combine(sandbox.Home, ".mono", "registry", "CurrentUser", key, "values.xml")));
                }
                sandbox.AssertLauncherLog("started");
            }
        }

        [Fact]
        public void InstallationBesideTheUpdaterMovesItsTopFoldersToTheUserFolder()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.MakeRelease("1.0");
                GameJsonClass installed = sandbox.Release("1.0");
                // The nested file is put first in release_files so that the first folder moved is
                // data with a subfolder inside it.
                installed.release_files.Insert(0, new GameJsonClass.ReleaseFile { from = "/data/sub/deep.txt", to = "/data/sub/deep.txt" });
                Directory.CreateDirectory(Path.Combine(sandbox.App, "data", "sub"));
                File.WriteAllText(Path.Combine(sandbox.App, "data", "sub", "deep.txt"), "deep");
                File.WriteAllText(Path.Combine(sandbox.App, "data", "settings.txt"), "settings");
                using (LiteDB.LiteDatabase db = new LiteDB.LiteDatabase(Path.Combine(sandbox.App, "gamedata.db")))
                {
                    // Writing the record to the gamedata.db in App makes this look like an
                    // installation beside the updater.
                    db.GetCollection<GameJsonClass>("LauncherApp").Insert(installed);
                }

                // under Mono the move stops at the first file's ACL (see the README), after the first folder
                sandbox.StartUpdater();

                // Only the data folder is checked, both its files in the launcher folder and its
                // absence from App, because the move halts after it.
                Assert.True(Sandbox.Wait(() => File.Exists(Path.Combine(sandbox.LauncherFolder, "data", "settings.txt"))), "data was not moved");
                Assert.True(File.Exists(Path.Combine(sandbox.LauncherFolder, "data", "sub", "deep.txt")));
                Assert.False(Directory.Exists(Path.Combine(sandbox.App, "data")));
            }
        }

        [Fact]
        public void UnhandledErrorIsReportedEncryptedToThePortal()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // a game without release_content makes the registry move fail
                addInstalledGame(sandbox, null);
                string report = Path.Combine(sandbox.Www, "launcherinfo.log");

                sandbox.StartUpdater();

                Assert.True(Sandbox.Wait(() => File.Exists(report)), "no error report reached the portal");
                string clearText;
                // The single report line is Base64 text, decrypted here with AES using the same
                // key string padded with '\0' to 32 bytes and the same IV.
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes("YOUR_SECRET_KEY".PadRight(32, '\0'));
                    aes.IV = Encoding.UTF8.GetBytes("YOUR_INIT_VECTOR");
                    byte[] cipherText = Convert.FromBase64String(File.ReadAllLines(report).Single());
                    clearText = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipherText, 0, cipherText.Length));
                }
                // The report is pipe-separated fields, with GAMEID and USERID at 0 and an ERROR
                // field naming the unhandled exception type.
                Assert.StartsWith("LAUNCHERUPDATEERROR|GAMEID=0|USERID=0|OS=", clearText);
                Assert.Contains("|ERROR=UNHANDLED System.NullReferenceException", clearText);
            }
        }

        // A game in installedGames of the gamedata.db beside launcherUpdate.exe
        private static void addInstalledGame(Sandbox sandbox, GameJsonClass.ReleaseContent releaseContent)
        {
            // App is created here because the database must exist before StartUpdater copies the
            // updater in, and that copy does not clear App.
            Directory.CreateDirectory(sandbox.App);
            using (LiteDB.LiteDatabase db = new LiteDB.LiteDatabase(Path.Combine(sandbox.App, "gamedata.db")))
            {
                // Game id 7 named SomeGame is inserted with whatever release content is given,
                // null included.
                db.GetCollection<GameJsonClass>("installedGames").Insert(new GameJsonClass { game_id = 7, game = "SomeGame", release_content = releaseContent });
            }
        }
    }
}
