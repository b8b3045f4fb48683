/*
 * Data holder pairing a Guid id with a name string and a value string.
 */
using System;

namespace launcherUpdate
{
    class ConfigParamsClass
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }
}
