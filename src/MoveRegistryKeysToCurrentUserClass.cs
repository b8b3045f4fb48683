/*
 * Copies the registry keys recorded for installed games from the local machine hive into the
 * current user hive, checking the 64-bit view (on 64-bit Windows) and then the 32-bit view. Game
 * records come from the LiteDB file gamedata.db, collection "installedGames", in the updater
 * folder. The constructor fills the connection string's folder placeholder, so it must run before
 * any database read. moveGamesKeys walks every stored game id through moveGameKeys, which adds the
 * game's uninstall key to its register list and then moves each listed key. Access or security
 * exceptions stop the loop and are returned as -1.
 */
using LiteDB;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace launcherUpdate
{
    class MoveRegistryKeysToCurrentUserClass
    {
        /// <summary>
        /// "#path#" is replaced by the updater folder in the constructor; upgrade=true lets LiteDB
        /// open an older-format data file by upgrading it.
        /// </summary>
        private string dbConnectionString = "filename=#path#gamedata.db;upgrade=true";

        public event EventHandler noAccessRightsErrorFound;
        /// <summary>
        /// Copies the delegate to a local first, so a subscriber removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void OnNoAccessRightsErrorFound(EventArgs e)
        {
            EventHandler handler = noAccessRightsErrorFound;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Running as launcherUpdate.exe means the database sits beside the entry assembly; any
        /// other host falls back to a fixed subfolder of Program Files (the x86 one for a 32-bit
        /// process on 64-bit Windows).
        /// </summary>
        private string getLauncherUpdaterFolder()
        {
            string toReturn = "";
            if (AppDomain.CurrentDomain.FriendlyName == "launcherUpdate.exe")
            {
                toReturn = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
            else
            {
                toReturn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenraTor");
            }

            return toReturn;
        }

        /// <summary>
        /// Adds a trailing backslash before substituting, because the template glues the folder
        /// straight onto "gamedata.db": "C:\App" becomes "C:\App\gamedata.db".
        /// </summary>
        public MoveRegistryKeysToCurrentUserClass()
        {
            string installationFolder = getLauncherUpdaterFolder();
            if (installationFolder.Substring(installationFolder.Length - 1, 1) != @"\")
            {
                installationFolder = installationFolder + @"\";
            }
            this.dbConnectionString = this.dbConnectionString.Replace("#path#", installationFolder);
        }

        /// <summary>
        /// Returns the first installedGames record whose game_id matches, or null when gamedata.db
        /// is absent or nothing matches.
        /// </summary>
        private GameJsonClass database_GetGameJson(int gameID, bool getInstallationFiles)
        {
            GameJsonClass rkItem = null;
            bool fileReaded = true;

            // Checks for the file first because opening LiteDB on a missing path would create a
            // new empty database there.
            if (System.IO.File.Exists(System.IO.Path.Combine(getLauncherUpdaterFolder(), "gamedata.db")) == false)
            {
                fileReaded = false;
            }

            if (fileReaded)
            {
                // Disposing the database releases the file before the record is returned.
                using (var db = new LiteDatabase(dbConnectionString))
                {
                    //parse installed games
                    var gamesData = db.GetCollection<GameJsonClass>("installedGames");
                    rkItem = gamesData.FindOne(x => x.game_id == gameID);
                }
            }
            return rkItem;
        }

        /// <summary>
        /// Collects the game_id of every installedGames record in stored order, keeping duplicates;
        /// returns an empty list when gamedata.db is absent.
        /// </summary>
        private List<int> database_GetGamesList()
        {
            List<int> gamesList = new List<int>();
            bool fileReaded = true;

            if (System.IO.File.Exists(System.IO.Path.Combine(getLauncherUpdaterFolder(), "gamedata.db")) == false)
            {
                fileReaded = false;
            }

            if (fileReaded)
            {
                using (var db = new LiteDatabase(dbConnectionString))
                {
                    var games = db.GetCollection<GameJsonClass>("installedGames").FindAll();
                    foreach (var item in games)
                    {
                        gamesList.Add(item.game_id);
                    }
                }
            }

            return gamesList;
        }

        /// <summary>
        /// Runs the same lookup as database_GetGameJson: the first matching record, or null on a
        /// missing file or no match.
        /// </summary>
        private GameJsonClass database_GetGamesJson(int gameID, bool getInstallationFiles)
        {
            GameJsonClass rkItem = null ;
            bool fileReaded = true;

            if (System.IO.File.Exists(System.IO.Path.Combine(getLauncherUpdaterFolder(), "gamedata.db")) == false)
            {
                fileReaded = false;
            }

            if (fileReaded)
            {
                using (var db = new LiteDatabase(dbConnectionString))
                {
                    //parse installed games
                    var gamesData = db.GetCollection<GameJsonClass>("installedGames");
                    rkItem = gamesData.FindOne(x => x.game_id == gameID);
                }
            }
            return rkItem;
        }

        /// <summary>
        /// Entries are identified by the pair name plus path: a new pair is appended, while an
        /// existing pair has its first match's value overwritten with newKey.value.
        /// </summary>
        private bool insertKeyInKeyList(GameJsonClass.RegistryValue newKey, List<GameJsonClass.RegistryValue> keyList, bool replaceIfExists)
        {
            bool replaced = false;

            if (keyList.Exists(item => item.name == newKey.name && item.path == newKey.path) == false)
            {
                keyList.Add(newKey);
            }
            else
            {
                keyList.Find(item => item.name == newKey.name && item.path == newKey.path).value = newKey.value;
            }
            return replaced;
        }

        /// <summary>
        /// Returns the same fixed icon file name whatever path is passed.
        /// </summary>
        private string getIconFileName(string path)
        {
            return "icono.ico";
        }
        
        /// <summary>
        /// Builds a one-entry list naming the game's own subkey under the Uninstall key; for game
        /// "Foo" the entry has path "Software\Microsoft\Windows\CurrentVersion\Uninstall\", name
        /// "Foo" and type KEY.
        /// </summary>
        private List<GameJsonClass.RegistryValue> getInstallationRegistryKeys(GameJsonClass gameJson)
        {
            string keyPath;
            string valueData;

            keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            valueData = keyPath + gameJson.game;

            List<GameJsonClass.RegistryValue> rkList = new List<GameJsonClass.RegistryValue>();

            GameJsonClass.RegistryValue rk = new GameJsonClass.RegistryValue();
            rk.path = keyPath;
            rk.type = "KEY"; //KEY or VALUE
            rk.name = gameJson.game;

            insertKeyInKeyList(rk, rkList, false);

            return rkList;
        }

        /// <summary>
        /// Returns an empty string for every game id.
        /// </summary>
        private string generateUninstallString(int gameId)
        {
            return "";
        }

        /// <summary>
        /// Merges only KEY-type entries from installationRegistryKeys into gameRegistryKeys in
        /// place, matching on path plus name, so the caller must pass the list it will read
        /// afterwards.
        /// </summary>
        private void mixRegistriesKeys(List<GameJsonClass.RegistryValue> gameRegistryKeys, List<GameJsonClass.RegistryValue> installationRegistryKeys)
        {
            if (gameRegistryKeys == null)
            {
                gameRegistryKeys = new List<GameJsonClass.RegistryValue>();
            }
            installationRegistryKeys.ForEach(delegate (GameJsonClass.RegistryValue installationrk)
            {
                if (installationrk.type == "KEY")
                {
                    if (!gameRegistryKeys.Exists(gamerk => gamerk.path == installationrk.path && gamerk.name == installationrk.name))
                    {
                        gameRegistryKeys.Add(installationrk);
                    }
                    else
                    {
                        // Updates the last matching entry, unlike insertKeyInKeyList, which
                        // updates the first.
                        int keyIndex = gameRegistryKeys.FindLastIndex(gamerk => gamerk.path == installationrk.path && gamerk.name == installationrk.name);
                        gameRegistryKeys[keyIndex].value = installationrk.value;
                    }
                }
            });
        }


        /// <summary>
        /// Moves entries in list order; an exception from one entry stops the remaining ones and
        /// propagates to the caller.
        /// </summary>
        private void moveKeyListToCurrentUser(List<GameJsonClass.RegistryValue> rkList)
        {
            rkList.ForEach(delegate (GameJsonClass.RegistryValue item)
            {
                moveKeyToCurrentUser(item);
            });
        }

        /// <summary>
        /// An explicit view makes the same path reach the 32-bit half of HKLM whatever the process
        /// bitness.
        /// </summary>
        private RegistryKey getRegistryx32LocalMachineStoreKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        /// <summary>
        /// The 64-bit view reaches the native HKLM keys even from a 32-bit process.
        /// </summary>
        private RegistryKey getRegistryx64LocalMachineStoreKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private RegistryKey getRegistryCurrentUserStoreKey()
        {
            return Registry.CurrentUser;
        }

        /// <summary>
        /// For one entry, copies every value of HKLM\path\name into HKCU\path\name, creating the
        /// key when needed. It deletes the machine key when the first value's text matches in both
        /// places. The 64-bit view is handled first (64-bit Windows only), then the 32-bit view.
        /// </summary>
        private void moveKeyToCurrentUser(GameJsonClass.RegistryValue rk)
        {
            bool valueAlreadyExist = false;
            RegistryKey x32Machine;
            RegistryKey x64Machine;
            RegistryKey originalKey;
            RegistryKey newKey;
            RegistryKey ct;

            //first copy in current user
            x32Machine = getRegistryx32LocalMachineStoreKey();
            // CreateSubKey opens the HKCU parent when it already exists, so repeated runs reuse
            // it.
            ct = getRegistryCurrentUserStoreKey().CreateSubKey(rk.path);
            RegistryKey machineVersionKey;
            if (Environment.Is64BitOperatingSystem == true)
            {
                //copy in x64 version
                x64Machine = getRegistryx64LocalMachineStoreKey();
                // Opening for writing needs write access to HKLM; without it the registry API
                // throws, and moveGamesKeys turns that into -1.
                machineVersionKey = x64Machine.OpenSubKey(rk.path, true);
                // The null-conditional skips the copy when the parent path is missing from this
                // view.
                originalKey = machineVersionKey?.OpenSubKey(rk.name, true);
                if (originalKey != null)
                {
                    newKey = ct.OpenSubKey(rk.name, true);
                    if (newKey == null)
                    {
                        newKey = ct.CreateSubKey(rk.name);
                    }
                    // Values are copied by name and overwrite same-named HKCU values; SetValue
                    // without a kind infers it from the value's .NET type.
                    foreach (var key in originalKey.GetValueNames())
                    {
                        object value = originalKey.GetValue(key);
                        newKey.SetValue(key, value);
                    }
                    // The check uses only the first value name in enumeration order, so a key with
                    // no values is never deleted.
                    if (originalKey.GetValueNames().Count() > 0)
                    {
                        string stringToComprarOld = originalKey.GetValue(originalKey.GetValueNames().ElementAt(0)).ToString();
                        string stringToComprarNew = newKey.GetValue(originalKey.GetValueNames().ElementAt(0)).ToString();

                        if (stringToComprarOld == stringToComprarNew)
                        {
                            valueAlreadyExist = true;
                        }
                    }
                }
                // Only the key's direct values were copied above, but DeleteSubKeyTree removes the
                // whole machine key, including any subkeys.
                if (valueAlreadyExist)
                {
                    machineVersionKey.DeleteSubKeyTree(rk.name);
                }
            }

            //copy in x32 version
            machineVersionKey = x32Machine.OpenSubKey(rk.path, true);
            originalKey = machineVersionKey?.OpenSubKey(rk.name, true);
            if (originalKey != null)
            {
                newKey = ct.OpenSubKey(rk.name, true);
                if (newKey == null)
                {
                    newKey = ct.CreateSubKey(rk.name);
                }
                foreach (var key in originalKey.GetValueNames())
                {
                    object value = originalKey.GetValue(key);
                    newKey.SetValue(key, value);
                }
                if (originalKey.GetValueNames().Count() > 0)
                {
                    string stringToComprarOld = originalKey.GetValue(originalKey.GetValueNames().ElementAt(0)).ToString();
                    string stringToComprarNew = newKey.GetValue(originalKey.GetValueNames().ElementAt(0)).ToString();

                    if (stringToComprarOld == stringToComprarNew)
                    {
                        valueAlreadyExist = true;
                    }
                }
                if (valueAlreadyExist)
                {
                    machineVersionKey.DeleteSubKeyTree(rk.name);
                }
            }
        }

        /// <summary>
        /// Loads the game record, adds its uninstall key to the b0 register list and moves every
        /// listed key. The merged list lives only in the loaded object; nothing here writes it back
        /// to gamedata.db.
        /// </summary>
        public void moveGameKeys(int gameId)
        {
            GameJsonClass gameJson = database_GetGameJson(gameId, false);
            List<GameJsonClass.RegistryValue> installationRegistryKeys = getInstallationRegistryKeys(gameJson);
            // mixRegistriesKeys adds into the list it is given, so an empty list must be attached
            // to the record before merging.
            if (gameJson.release_content.b0.register == null)
            {
                gameJson.release_content.b0.register = new List<GameJsonClass.RegistryValue>();
            }
            mixRegistriesKeys(gameJson.release_content.b0.register, installationRegistryKeys);
            moveKeyListToCurrentUser(gameJson.release_content.b0.register);
        }

        /// <summary>
        /// Returns 0 when every game is processed (or none is stored), and -1 at the first access
        /// or security exception. Games handled before that stay moved and later ones are skipped;
        /// any other exception propagates.
        /// </summary>
        public int moveGamesKeys()
        {
            int result = 0;
            List<int> gamesList = database_GetGamesList();
            foreach (int item in gamesList)
            {
                try
                {
                    moveGameKeys(item);
                }
                catch (UnauthorizedAccessException)
                {
                    return -1;
                }
                catch (System.Security.SecurityException)
                {
                    return -1;
                }
            }
            return result;
        }
    }
}
