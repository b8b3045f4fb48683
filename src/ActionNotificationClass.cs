/*
 * Data holder for an id, a state, a data string and an error count.
 */
namespace launcherUpdate
{
    class ActionNotificationClass
    {
        public int id { get; set; }
        public int state { get; set; }
        public string data { get; set; }
        public int errorCount { get; set; }
    }
}
