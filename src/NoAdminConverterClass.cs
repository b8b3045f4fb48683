/*
 * Relocates launcher files from the updater's own folder into a folder under the user's
 * LocalApplicationData and grants the current Windows user full control of each relocated file.
 * One entry method relocates only gamedata.db. The other reads the LauncherApp record for game id
 * 0 from the installed gamedata.db, sorts its release file targets into whole top-level
 * directories and single files, and relocates them. Both do nothing once gamedata.db exists in the
 * local folder, which is what keeps them from running twice. They share the folder, file path and
 * connection string fields, and the "#path#" placeholder is filled only by the first call on an
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using LiteDB;
using System.Security.AccessControl;
using System.Security.Principal;

namespace launcherUpdate
{
    class NoAdminConverterClass
    {
        /// <summary>
        /// Set by each entry method to the per-user target folder; the copy and move helpers do not
        /// read it.
        /// </summary>
        private string launcherFilesFolder = "";
        private string liteDBLocalUserFilePath = "";
        /// <summary>
        /// The placeholder is replaced by whichever entry method runs first; a second call finds
        /// nothing to replace and keeps the first folder.
        /// </summary>
        private string dbConnectionString = "filename=#path#gamedata.db;upgrade=true";

        /// <summary>
        /// Writes "number&gt;data" to the console with no newline; raiseError(1, "") prints
        /// "1&gt;".
        /// </summary>
        private void raiseError(int errorNumber, string data)
        {
            Console.Write(errorNumber.ToString() + ">" + data);
        }


        /// <summary>
        /// GetFolderPath returns an empty string when the folder is missing, and
        /// Directory.Exists("") is false, so both cases give false.
        /// </summary>
        private bool isLocalUserFolderAvailable()
        {
            bool result = false;
            if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Strips one leading backslash, then compares exactly and case-sensitively against a fixed
        /// list: "\lib\LiteDB.dll" matches, "\LITEDB.dll" does not. Matching files are copied
        /// rather than moved, which leaves the libraries where Program's assembly resolver looks
        /// for them, under the startup folder's lib directory.
        /// </summary>
        private bool isRestrictedFile(string fileName)
        {
            if(fileName.Substring(0, 1) == @"\")
            {
                fileName = fileName.Substring(1);
            }
            if (fileName == @"LiteDB.dll")
            {
                return true;
            }
            if (fileName == @"LiteDB.xml")
            {
                return true;
            }
            if (fileName == @"Newtonsoft.Json.dll")
            {
                return true;
            }
            if (fileName == @"Newtonsoft.Json.xml")
            {
                return true;
            }
            if (fileName == @"lib\LiteDB.dll")
            {
                return true;
            }
            if (fileName == @"lib\LiteDB.xml")
            {
                return true;
            }
            if (fileName == @"lib\Newtonsoft.Json.dll")
            {
                return true;
            }
            if (fileName == @"lib\Newtonsoft.Json.xml")
            {
                return true;
            }
            if (fileName == @"gamedata.db")
            {
                return true;
            }
            if (fileName == @"gamedata00.db")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads from the database named by dbConnectionString, so the placeholder must already be
        /// filled. Returns null when the LauncherApp collection is empty, when no record matches,
        /// or after an exception, which is reported as 1 for access denial and 2 for anything else.
        /// </summary>
        private GameJsonClass database_GetLauncherInfo(int gameid, int retryCount)
        {
            GameJsonClass target = null;
            try
            {
                using (var db = new LiteDatabase(dbConnectionString))
                {
                    var data = db.GetCollection<GameJsonClass>("LauncherApp");
                    if (data.Count() == 0)
                    {
                        // Returning inside the using block still disposes the database.
                        return null;
                    }
                    target = data.FindOne(item => item.game_id == gameid);
                }

            }
            catch (UnauthorizedAccessException)
            {
                raiseError(1, "");
            }
            catch (Exception)
            {
                raiseError(2, "");
            }
            return target;
        }

        /// <summary>
        /// Gives the entry assembly's folder without a trailing backslash; callers add one before
        /// using it in the connection string.
        /// </summary>
        private string getLauncherUpdaterFolder()
        {
            return	Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Turns on inheritance protection and discards the inherited rules (false means they are
        /// not kept as explicit ones). It then adds a FullControl allow rule for user; explicit
        /// rules already on the file remain.
        /// </summary>
        public void SetFileSecurity(string filePath, string user)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            FileSecurity fSecurity = fileInfo.GetAccessControl();

            // remove inherited ACEs
            fSecurity.SetAccessRuleProtection(true, false);

            // add new ACEs
            fSecurity.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));

            File.SetAccessControl(filePath, fSecurity);
        }

        /// <summary>
        /// Lists every file in all subdirectories; throws when directoryPath does not exist.
        /// </summary>
        public List<string> getDirectoryFiles(string directoryPath)
        {
            return Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories).ToList();
        }


        /// <summary>
        /// Only file ACLs change; the directories keep their own security, and a missing directory
        /// throws from getDirectoryFiles.
        /// </summary>
        public void addUserPermissionDirectory(string directoryPath, string userName)
        {
            List<string> files = getDirectoryFiles(directoryPath);
            foreach (string file in files)
            {
                addUserPermissionFile(file, userName);
            }
        }

        /// <summary>
        /// A missing file is skipped without error.
        /// </summary>
        public void addUserPermissionFile(string filePath, string userName)
        {
            if (File.Exists(filePath))
            {
                SetFileSecurity(filePath, userName);
            }
        }

        /// <summary>
        /// Relocates only gamedata.db from the updater folder to the per-user folder and grants the
        /// current user full control of it.
        /// </summary>
        public void moveGamedataToLocalUserFolder()
        {
            string installationFolder = "";
            string currentUser = WindowsIdentity.GetCurrent().Name;

            if (isLocalUserFolderAvailable() == true)
            {
                //create folder
                launcherFilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoRo");
                
                // Creation failures are swallowed; the existence check below decides whether to
                // continue.
                if (Directory.Exists(launcherFilesFolder) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(launcherFilesFolder);
                    }
                    catch (Exception)
                    {

                    }
                }

                if (Directory.Exists(launcherFilesFolder) == true)
                {


                    liteDBLocalUserFilePath = Path.Combine(launcherFilesFolder, "gamedata.db");
                    // Once the per-user gamedata.db exists, the method does nothing, so repeated
                    // runs are harmless.
                    if (File.Exists(liteDBLocalUserFilePath) == false)
                    {
                        installationFolder = getLauncherUpdaterFolder();
                        if (installationFolder.Substring(installationFolder.Length - 1, 1) != @"\")
                        {
                            installationFolder = installationFolder + @"\";
                        }
                        this.dbConnectionString = this.dbConnectionString.Replace("#path#", installationFolder);

                        //move
                        string filename = "gamedata.db";
                        string installationLauncherPathFull = Path.Combine(installationFolder, filename);
                        string localUserPathFull = Path.Combine(launcherFilesFolder, filename);

                        // moveFile does nothing when the source is absent, and
                        // addUserPermissionFile then also skips the missing target.
                        moveFile(installationLauncherPathFull, localUserPathFull);
                        addUserPermissionFile(localUserPathFull, currentUser);
                    }
                }
            }
        }

        /// <summary>
        /// Relocates the launcher's release files, architecture-specific files and fixed extra
        /// folders into the per-user folder, then grants the current user full control of them.
        /// </summary>
        public void moveRenraTorFilesToLocalUserFolder()
        {
            string installationFolder = "";
            string currentUser = WindowsIdentity.GetCurrent().Name;

            if (isLocalUserFolderAvailable() == true)
            {
                //create folder
                launcherFilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoRo");
                
                if (Directory.Exists(launcherFilesFolder) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(launcherFilesFolder);
                    }
                    catch(Exception)
                    {

                    }
                }

                if (Directory.Exists(launcherFilesFolder) == true)
                {
                    

                    liteDBLocalUserFilePath = Path.Combine(launcherFilesFolder, "gamedata.db");
                    if (File.Exists(liteDBLocalUserFilePath) == false)
                    {
                        GameJsonClass target = null;

                        installationFolder = getLauncherUpdaterFolder();
                        if (installationFolder.Substring(installationFolder.Length - 1, 1) != @"\")
                        {
                            installationFolder = installationFolder + @"\";
                        }
                        this.dbConnectionString = this.dbConnectionString.Replace("#path#", installationFolder);
                        //read files to move
                        target = database_GetLauncherInfo(0,0);
                        if (target != null)
                        {
                            List<string> gamefilesToMove = new List<string>();
                            List<string> commonfilesToMove = new List<string>();

                            // A target with no slash after its first character, anything under
                            // "/lib/", or the named resources file counts as a single file. Any
                            // other target contributes its top-level directory, moved as a whole:
                            // "/launcher.exe" becomes file "\launcher.exe", while
                            // "/data/img/a.png" adds directory "\data".
                            foreach (var item in target.release_files)
                            {
                                if (item.to.Substring(1).IndexOf('/') < 0
                                    || item.to.StartsWith("/lib/")
                                    || item.to.Contains("launcherUpdate.resources.dll")
                                    )
                                {
                                    commonfilesToMove.Add(item.to.Replace("/", @"\"));
                                }
                                else
                                {
                                    // IndexOf("/", 1) finds the second slash: in "/data/img/a.png"
                                    // it is at 5, giving "/data".
                                    string directory = item.to.Substring(0, item.to.IndexOf("/", 1)).Replace("/", @"\");
                                    // FirstOrDefault yields null when the directory is not listed
                                    // yet, so each directory is added only once.
                                    string value = gamefilesToMove.FirstOrDefault(x => x == directory);
                                    if (value == null)
                                    { 
                                        gamefilesToMove.Add(directory);
                                    }
                                }
                            }

                            // The choice follows the Windows bitness, not the process bitness.
                            if (Environment.Is64BitOperatingSystem == true)
                            {
                                foreach (var item in target.release_uncommon.b64.files)
                                {
                                    if (item.to.Substring(1).IndexOf('/') < 0
                                        || item.to.StartsWith("/lib/")
                                        || item.to.Contains("MideVia.resources.dll")
                                        )
                                    {
                                        commonfilesToMove.Add(item.to.Replace("/", @"\"));
                                    }
                                    else
                                    {
                                        string directory = item.to.Substring(0, item.to.IndexOf("/", 1)).Replace("/", @"\");
                                        string value = gamefilesToMove.FirstOrDefault(x => x == directory);
                                        if (value == null)
                                        { 
                                            gamefilesToMove.Add(directory);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (var item in target.release_uncommon.b32.files)
                                {
                                    if (item.to.Substring(1).IndexOf('/') < 0
                                        || item.to.StartsWith("/lib/")
                                        || item.to.Contains("MideVia.resources.dll")
                                        )
                                    {
                                        commonfilesToMove.Add(item.to.Replace("/", @"\"));
                                    }
                                    else
                                    {
                                        string directory = item.to.Substring(0, item.to.IndexOf("/", 1));
                                        string value = gamefilesToMove.FirstOrDefault(x => x == directory);
                                        if (value == null)
                                        { 
                                            gamefilesToMove.Add(directory);
                                        }
                                    }
                                }
                            }

                            // gamedata.db is on the restricted list, so it is copied, and the
                            // local copy then blocks later runs through the existence check above.
                            commonfilesToMove.Add(@"\gamedata.db");
                            // These folders are always attempted; moveDirectory ignores any that
                            // do not exist.
                            gamefilesToMove.Add(@"\Downloads");
                            gamefilesToMove.Add(@"\Chat");
                            gamefilesToMove.Add(@"\CefSharp");

                            foreach (string item in gamefilesToMove)
                            {
                                // Substring(1) drops the leading backslash, because Path.Combine
                                // returns a rooted second argument unchanged and would discard the
                                // base folder.
                                string localUserPathFull = Path.Combine(launcherFilesFolder, item.Substring(1));
                                string installationLauncherPathFull = Path.Combine(installationFolder, item.Substring(1));

                                moveDirectory(installationLauncherPathFull, localUserPathFull);
                                addUserPermissionDirectory(localUserPathFull, currentUser);
                            }

                            foreach (string item in commonfilesToMove)
                            {
                                string installationLauncherPathFull = Path.Combine(installationFolder, item.Substring(1));
                                string localUserPathFull = Path.Combine(launcherFilesFolder, item.Substring(1));

                                // Restricted files stay in the install folder as copies; every
                                // other file is moved.
                                if (isRestrictedFile(item) == true)
                                {
                                    copyFile(installationLauncherPathFull, localUserPathFull);
                                    addUserPermissionFile(localUserPathFull, currentUser);
                                }
                                else
                                {
                                    moveFile(installationLauncherPathFull, localUserPathFull);
                                    addUserPermissionFile(localUserPathFull, currentUser);
                                } 
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the source is missing. It deletes an existing target first because
        /// File.Copy without the overwrite flag throws when the target exists.
        /// </summary>
        public void copyFile(string sourceFile, string destinationFile)
        {
            if (File.Exists(sourceFile) == true)
            {
                string destinationFolder = Path.GetDirectoryName(destinationFile);
                if (DirectoryExistsOrCreated(destinationFolder) == true)
                {
                    if (File.Exists(destinationFile) == true)
                    {
                        File.Delete(destinationFile);
                    }

                    File.Copy(sourceFile, destinationFile);
                }
            }
        }

        /// <summary>
        /// Moves only when the source exists and the target does not; an existing target leaves the
        /// source in place. Directory.Move throws IOException across volumes.
        /// </summary>
        public void moveDirectory(string sourceFolder, string destinationFolder)
        {
            if (Directory.Exists(sourceFolder) == true)
            {
                if (Directory.Exists(destinationFolder) == false)
                {
                    Directory.Move(sourceFolder, destinationFolder);
                }
            }
        }

        /// <summary>
        /// Does nothing when the source is missing. It deletes an existing target first because
        /// File.Move throws when the target exists.
        /// </summary>
        public void moveFile(string sourceFile, string destinationFile)
        {
            if (File.Exists(sourceFile) == true)
            {
                string destinationFolder = Path.GetDirectoryName(destinationFile);
                if (DirectoryExistsOrCreated(destinationFolder) == true)
                {
                    if (File.Exists(destinationFile) == true)
                    {
                        File.Delete(destinationFile);
                    }
                    File.Move(sourceFile, destinationFile);
                }
            }
        }

        /// <summary>
        /// CreateDirectory builds any missing parent folders and throws on failure; the re-check
        /// returns whether the folder now exists.
        /// </summary>
        public bool DirectoryExistsOrCreated(string directory)
        {
            if (Directory.Exists(directory) == false)
            {
                Directory.CreateDirectory(directory);
            }
            if (Directory.Exists(directory) == true)
            {
                return true;
            }
            return false;
        }
    }
}
