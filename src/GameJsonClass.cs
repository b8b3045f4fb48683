/*
 * Holds one game's release record in the current JSON layout, the type that JsonConvertion either
 * deserializes into directly or builds from the older GameJsonClass00. Top-level strings and flags
 * describe the release and its install, release_content groups Actions lists under b0, b32 and
 * b64, and release_files and release_uncommon hold ReleaseFile entries. The nested types are
 * declared inside this class, so the same names in GameJsonClass00 are separate types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace launcherUpdate
{
    public class GameJsonClass
    {
        public Guid id { get; set; }
        /// <summary>
        /// getJsonVersion reads this key from the raw text before deserialization, so the value
        /// must be a quoted string for the version to be found.
        /// </summary>
        public string json_version { get; set; }
        public int game_id { get; set; }
        public string game { get; set; }
        public int state { get; set; }
        public string game_seo { get; set; }
        public string release { get; set; }
        public string release_id { get; set; }
        public string release_date { get; set; }
        public bool release_replace { get; set; }
        public string release_size { get; set; }
        public string release_path { get; set; }
        public string release_exe { get; set; }
        public string release_splash { get; set; }
        public string release_ico { get; set; }

        public ReleaseContent release_content { get; set; }
        public List<ReleaseFile> release_files { get; set; }
        public ReleaseUncommon release_uncommon { get; set; }

        public double big_file_part_size { get; set; }
        public string install_directory { get; set; }
        public bool createShortcut { get; set; }
        public DateTime last_played { get; set; }
        /// <summary>
        /// Newtonsoft runs this constructor before it assigns properties, so DateTime.Now remains
        /// only when the JSON has no usable last_played value.
        /// </summary>
        public GameJsonClass()
        {
            this.last_played = DateTime.Now;
        }

        public class Actions
        {
            public List<RegistryValue> register { get; set; }
            public List<string> dlls { get; set; }
            public List<string> redist { get; set; }
            public List<string> uncommon { get; set; }
        }

        public class RegistryValue
        {
            public string path { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string value { get; set; }
        }
        public class ListExes
        {
            public List<ExecutableFiles> listExes { get; set; }
        }

        public class ExecutableFiles
        {
            public string exe { get; set; }
            public string path { get; set; }
        }
        public class ReleaseContent
        {
            public Actions b0 { get; set; }
            public Actions b32 { get; set; }
            public Actions b64 { get; set; }
           
        }

        public class ReleaseFile
        {
            public string from { get; set; }
            public string to { get; set; }
            public double size { get; set; }
            public string lastmod { get; set; }
            public bool incremental { get; set; }

        }
        /// <summary>
        /// Holds UncommonFilesStructureClass values under the same b0, b32 and b64 names as
        /// ReleaseContent; objects converted from the old layout have null here.
        /// </summary>
        public class ReleaseUncommon
        {
            public UncommonFilesStructureClass b0 { get; set; }
            public UncommonFilesStructureClass b32 { get; set; }
            public UncommonFilesStructureClass b64 { get; set; }
        }
        public class UncommonFilesStructureClass
        {
            public List<ReleaseFile> es { get; set; }
            public List<ReleaseFile> en { get; set; }
            public List<ReleaseFile> de { get; set; }
            public List<ReleaseFile> fr { get; set; }
            public List<ReleaseFile> tr { get; set; }
            public List<ReleaseFile> it { get; set; }
            public List<ReleaseFile> pl { get; set; }
            public List<ReleaseFile> files { get; set; }
        }

    }
}
