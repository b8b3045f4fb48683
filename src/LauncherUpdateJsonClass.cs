/*
 * Holds a launcher update's version string and file reference as plain settable properties.
 */
namespace launcherUpdate
{
    class LauncherUpdateJsonClass
    {
        public string version { get; set; }
        public string file { get; set; }
    }
}
