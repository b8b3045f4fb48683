/*
 * Turns stored game JSON text into a GameJsonClass, upgrading the older layout when needed.
 * converJsonStringToClass is the entry point: it pulls json_version out of the raw text with
 * getJsonVersion, deserializes directly when that matches the caller's current version, and
 * otherwise hands off to convertJsonToCurrentVersion. That method treats a missing or "0.0"
 * version as the GameJsonClass00 layout and rebuilds it through convertGameJson00ToCurrentVersion;
 * any other version is deserialized straight into GameJsonClass. Failures are not thrown but
 * reported through the ref errorCode and errorMessage pair with a null result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace launcherUpdate
{
    class JsonConvertion
    {


        /// <summary>
        /// Finds json_version by plain text search rather than by parsing, so the first occurrence
        /// of the quoted key anywhere in the text is used, at any nesting depth. The value is the
        /// text between the next two double quotes, so it must be a JSON string. When the key or
        /// either quote is missing, the result is empty. The result is always lowercase, and
        /// callers compare it by exact equality.
        /// </summary>
        private static string getJsonVersion(string jsonString)
        {
            string result = "";
            int idx1, idx2, posList;
            string jsonVersionParam = "\"json_version\"";

            string strToCompare = jsonString.ToLower();
            posList = strToCompare.IndexOf(jsonVersionParam);
            if (posList >= 0)
            {
                // Starting one character past the key skips the colon. Example: for
                // {"json_version": "1.2"} the key starts at 1 and is 14 characters long, so the
                // search starts at 16. It finds the opening quote at 17 and the closing quote at
                // 21, and Substring(18, 3) gives "1.2".
                idx1 = strToCompare.IndexOf("\"", posList + jsonVersionParam.Length + 1);
                if (idx1 >= 0)
                {
                    idx2 = strToCompare.IndexOf("\"", idx1 + 1);
                    if (idx2 >= 0)
                    {
                        result = strToCompare.Substring(idx1 + 1, idx2 - (idx1 + 1));

                    }
                }


            }

            return result;

        }
        /// <summary>
        /// Reached when the file's version differs from currentVersion. Both ref parameters are
        /// reset first. On any deserialization or copy failure, errorCode becomes 8, errorMessage
        /// holds the full exception text including its stack trace, and null is returned.
        /// </summary>
        public static GameJsonClass convertJsonToCurrentVersion(string jsonString, string jsonVersion, string currentVersion, ref int errorCode, ref string errorMessage)
        {
            errorCode = 0;
            errorMessage = "";
            // getJsonVersion returns an empty string when the key is absent, and that case is
            // treated as the old "0.0" layout.
            if (jsonVersion == "" || jsonVersion == null)
            {
                jsonVersion = "0.0";
            }

            if (jsonVersion == "0.0")
            {
                // MissingMemberHandling.Ignore skips JSON properties that have no matching member.
                // NullValueHandling.Ignore skips null values so they leave defaults in place; for
                // example, a null last_played keeps the constructor's DateTime.Now instead of
                // failing to fit a non-nullable DateTime.
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                settings.NullValueHandling = NullValueHandling.Ignore;
                try
                {
                    // If the JSON text is the literal null, deserialization returns null and the
                    // copy throws a NullReferenceException. The catch below turns that into error
                    // code 8 like any other failure.
                    return convertGameJson00ToCurrentVersion(JsonConvert.DeserializeObject<GameJsonClass00>(jsonString, settings), currentVersion);
                }
                catch (Exception ex)
                {
                    errorCode = 8;
                    errorMessage = ex.ToString();
                    return null;
                }
            }

            // To convert old json files too
            
            try
            {
                // Any other version is read as-is into the current class. Unlike the 0.0 path,
                // json_version keeps the file's value and is not set to currentVersion.
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                settings.NullValueHandling = NullValueHandling.Ignore;
                return JsonConvert.DeserializeObject<GameJsonClass>(jsonString, settings);
            }
            catch (Exception ex)
            {
                errorCode = 8;
                errorMessage = ex.ToString();
            }
           
            return null;
        }
        /// <summary>
        /// Builds a new GameJsonClass from an old-layout object field by field, because the two
        /// classes' nested types are distinct. gameJson00 must not be null. Lists and nested
        /// objects are recreated as new instances, so edits to the result do not reach the source,
        /// while string values are shared by reference. A null list or section in the source stays
        /// null in the result rather than becoming empty.
        /// </summary>
        public static GameJsonClass convertGameJson00ToCurrentVersion(GameJsonClass00 gameJson00, string currentVersion)
        {
            GameJsonClass gameJson = new GameJsonClass();
            // The result carries currentVersion, although the old layout had no version of its
            // own.
            gameJson.json_version = currentVersion;
            gameJson.big_file_part_size = gameJson00.big_file_part_size;
            gameJson.createShortcut = gameJson00.createShortcut;
            gameJson.game = gameJson00.game;
            gameJson.game_id = gameJson00.game_id;
            gameJson.game_seo = gameJson00.game_seo;
            gameJson.id = gameJson00.id;
            gameJson.install_directory = gameJson00.install_directory;
            // Replaces the DateTime.Now set by the GameJsonClass constructor with the source's
            // value, which is itself Now when the old JSON had no last_played.
            gameJson.last_played = gameJson00.last_played;

            gameJson.release = gameJson00.release;
            if (gameJson00.release_content != null)
            {
                // b0, b32 and b64 are each copied the same way: the Actions object is created only
                // when present, then dlls, redist, register and uncommon each go into a new list.
                // For example, a source b32 with dlls ["a.dll"] and a null register gives a target
                // b32 with a one-item dlls list and a null register.
                gameJson.release_content = new GameJsonClass.ReleaseContent();
                if (gameJson00.release_content.b0 != null)
                {
                    gameJson.release_content.b0 = new GameJsonClass.Actions();
                    if (gameJson00.release_content.b0.dlls != null)
                    {
                        gameJson.release_content.b0.dlls = new List<string>();
                        gameJson00.release_content.b0.dlls.ForEach(item => { gameJson.release_content.b0.dlls.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b0.dlls = null;
                    }

                    if (gameJson00.release_content.b0.redist != null)
                    {
                        gameJson.release_content.b0.redist = new List<string>();
                        gameJson00.release_content.b0.redist.ForEach(item => { gameJson.release_content.b0.redist.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b0.redist = null;
                    }
                    if (gameJson00.release_content.b0.register != null)
                    {
                        gameJson.release_content.b0.register = new List<GameJsonClass.RegistryValue>();
                        // Each entry is copied into a new GameJsonClass.RegistryValue with all
                        // four members, and ForEach keeps the list order.
                        gameJson00.release_content.b0.register.ForEach(item =>
                        {
                            GameJsonClass.RegistryValue regValue = new GameJsonClass.RegistryValue();
                            regValue.name = item.name;
                            regValue.path = item.path;
                            regValue.type = item.type;
                            regValue.value = item.value;
                            gameJson.release_content.b0.register.Add(regValue);
                        });
                    }
                    else
                    {
                        gameJson.release_content.b0.register = null;
                    }
                    if (gameJson00.release_content.b0.uncommon != null)
                    {
                        gameJson.release_content.b0.uncommon = new List<string>();
                        gameJson00.release_content.b0.uncommon.ForEach(item => { gameJson.release_content.b0.uncommon.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b0.uncommon = null;
                    }


                }
                else
                {
                    gameJson.release_content.b0 = null;
                }
                if (gameJson00.release_content.b32 != null)
                {
                    gameJson.release_content.b32 = new GameJsonClass.Actions();
                    if (gameJson00.release_content.b32.dlls != null)
                    {
                        gameJson.release_content.b32.dlls = new List<string>();
                        gameJson00.release_content.b32.dlls.ForEach(item => { gameJson.release_content.b32.dlls.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b32.dlls = null;
                    }

                    if (gameJson00.release_content.b32.redist != null)
                    {
                        gameJson.release_content.b32.redist = new List<string>();
                        gameJson00.release_content.b32.redist.ForEach(item => { gameJson.release_content.b32.redist.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b32.redist = null;
                    }
                    if (gameJson00.release_content.b32.register != null)
                    {
                        gameJson.release_content.b32.register = new List<GameJsonClass.RegistryValue>();
                        gameJson00.release_content.b32.register.ForEach(item =>
                        {
                            GameJsonClass.RegistryValue regValue = new GameJsonClass.RegistryValue();
                            regValue.name = item.name;
                            regValue.path = item.path;
                            regValue.type = item.type;
                            regValue.value = item.value;
                            gameJson.release_content.b32.register.Add(regValue);
                        });
                    }
                    else
                    {
                        gameJson.release_content.b32.register = null;
                    }
                    if (gameJson00.release_content.b32.uncommon != null)
                    {
                        gameJson.release_content.b32.uncommon = new List<string>();
                        gameJson00.release_content.b32.uncommon.ForEach(item => { gameJson.release_content.b32.uncommon.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b32.uncommon = null;
                    }


                }
                else
                {
                    gameJson.release_content.b32 = null;
                }
                if (gameJson00.release_content.b64 != null)
                {
                    gameJson.release_content.b64 = new GameJsonClass.Actions();
                    if (gameJson00.release_content.b64.dlls != null)
                    {
                        gameJson.release_content.b64.dlls = new List<string>();
                        gameJson00.release_content.b64.dlls.ForEach(item => { gameJson.release_content.b64.dlls.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b64.dlls = null;
                    }

                    if (gameJson00.release_content.b64.redist != null)
                    {
                        gameJson.release_content.b64.redist = new List<string>();
                        gameJson00.release_content.b64.redist.ForEach(item => { gameJson.release_content.b64.redist.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b64.redist = null;
                    }
                    if (gameJson00.release_content.b64.register != null)
                    {
                        gameJson.release_content.b64.register = new List<GameJsonClass.RegistryValue>();
                        gameJson00.release_content.b64.register.ForEach(item =>
                        {
                            GameJsonClass.RegistryValue regValue = new GameJsonClass.RegistryValue();
                            regValue.name = item.name;
                            regValue.path = item.path;
                            regValue.type = item.type;
                            regValue.value = item.value;
                            gameJson.release_content.b64.register.Add(regValue);
                        });
                    }
                    else
                    {
                        gameJson.release_content.b64.register = null;
                    }
                    if (gameJson00.release_content.b64.uncommon != null)
                    {
                        gameJson.release_content.b64.uncommon = new List<string>();
                        gameJson00.release_content.b64.uncommon.ForEach(item => { gameJson.release_content.b64.uncommon.Add(item); });
                    }
                    else
                    {
                        gameJson.release_content.b64.uncommon = null;
                    }


                }
                else
                {
                    gameJson.release_content.b64 = null;
                }

            }
            else
            {
                gameJson.release_content = null;
            }

            gameJson.release_date = gameJson00.release_date;
            gameJson.release_exe = gameJson00.release_exe;
            // Each file entry is rebuilt as a GameJsonClass.ReleaseFile with all five members,
            // keeping the list order.
            if (gameJson00.release_files != null)
            {
                gameJson.release_files = new List<GameJsonClass.ReleaseFile>();
                gameJson00.release_files.ForEach(item =>
                {
                    GameJsonClass.ReleaseFile releaseFile = new GameJsonClass.ReleaseFile();
                    releaseFile.from = item.from;
                    releaseFile.incremental = item.incremental;
                    releaseFile.lastmod = item.lastmod;
                    releaseFile.size = item.size;
                    releaseFile.to = item.to;
                    gameJson.release_files.Add(releaseFile);
                });
            }
            else
            {
                gameJson.release_files = null;
            }
            gameJson.release_ico = gameJson00.release_ico;
            gameJson.release_id = gameJson00.release_id;
            gameJson.release_path = gameJson00.release_path;
            gameJson.release_replace = gameJson00.release_replace;
            gameJson.release_size = gameJson00.release_size;
            gameJson.release_splash = gameJson00.release_splash;
            // The old release_uncommon is a flat list, while the current one is grouped under b0,
            // b32 and b64. No mapping is made between them, so this is null even when the source
            // list has entries.
            gameJson.release_uncommon = null;
            gameJson.state = gameJson00.state;

            return gameJson;
        }

        
        /// <summary>
        /// Returns null for an empty string and leaves errorCode at 0. A null string is not checked
        /// here, so getJsonVersion throws when it calls ToLower.
        /// </summary>
        public static GameJsonClass converJsonStringToClass(string jsonString, string currentVersion, ref int errorCode, ref string errorMessage)
        {
            errorCode = 0;
            errorMessage = "";
            GameJsonClass gameJson = null;
            
            if (jsonString == "")
            {
                return null;
            }
            // The extracted version is lowercase, so the test below matches only a lowercase
            // currentVersion. A file without json_version gives "", which matches only an empty
            // currentVersion and otherwise goes to the 0.0 conversion.
            string jsonVersion = getJsonVersion(jsonString);

            //Check similar version
            if (jsonVersion == currentVersion)
            {
                // Same-version text is deserialized without conversion. A failure here sets
                // errorCode 1, not the 8 used on the conversion path, and leaves gameJson null.
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                settings.NullValueHandling = NullValueHandling.Ignore;
                try
                {
                    gameJson = JsonConvert.DeserializeObject<GameJsonClass>(jsonString, settings);
                }
                catch (Exception ex)
                {
                    gameJson = null;
                    errorCode = 1;
                    errorMessage = ex.ToString();
                }
                    
            }
            else
            {
                // Any other version, including a missing one, goes through conversion, which
                // resets and fills errorCode and errorMessage itself.
                gameJson = convertJsonToCurrentVersion(jsonString, jsonVersion, currentVersion, ref errorCode, ref errorMessage);
            }

            return gameJson;
        }

    }
}
