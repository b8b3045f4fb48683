/*
 * Tests for JsonConvertion.converJsonStringToClass, the function that turns a release description
 * in JSON into a GameJsonClass. The first test feeds it the older GameJsonClass00 format and
 * checks that every field survives the conversion. The second test feeds it JSON that cannot be
 * read and checks the error code for each json_version path.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Xunit;

namespace launcherUpdate.Tests
{
    public class JsonConvertionTests
    {
        /// <summary>
        /// Each entry carries the given name, so lists that were swapped between b0, b32 and b64
        /// would show up as a difference.
        /// </summary>
        private static GameJsonClass00.Actions actions(string name)
        {
            return new GameJsonClass00.Actions
            {
                register = new List<GameJsonClass00.RegistryValue> { new GameJsonClass00.RegistryValue { path = name + "Path", name = name + "Name", type = "KEY", value = name + "Value" } },
                dlls = new List<string> { name + ".dll" },
                redist = new List<string> { name + "Redist" },
                uncommon = new List<string> { name + "Uncommon" }
            };
        }

        [Fact]
        public void OldFormatConversionKeepsEveryActionListAndReleaseFile()
        {
            GameJsonClass00 old = new GameJsonClass00
            {
                release = "0.9",
                release_content = new GameJsonClass00.ReleaseContent { b0 = actions("b0"), b32 = actions("b32"), b64 = actions("b64") },
                release_files = new List<GameJsonClass00.ReleaseFile>
                {
                    new GameJsonClass00.ReleaseFile { from = "/a", to = "/a", size = 1, lastmod = "x", incremental = true },
                    new GameJsonClass00.ReleaseFile { from = "/b", to = "/c/b", size = 2 }
                }
            };
            // The starting values differ from the expected ones, so the assertions prove that the
            // method wrote them.
            int errorCode = -1;
            string errorMessage = null;

            // The second argument is the json_version that the converted object is stamped with.
            GameJsonClass converted = JsonConvertion.converJsonStringToClass(JsonConvert.SerializeObject(old), "1.0", ref errorCode, ref errorMessage);

            Assert.Equal(0, errorCode);
            Assert.Equal("1.0", converted.json_version);
            Assert.Equal("0.9", converted.release);
            // Comparing the serialized JSON checks every nested list and field in one assertion.
            Assert.Equal(JsonConvert.SerializeObject(old.release_content), JsonConvert.SerializeObject(converted.release_content));
            Assert.Equal(JsonConvert.SerializeObject(old.release_files), JsonConvert.SerializeObject(converted.release_files));
        }

        /// <summary>
        /// A game_id of "not a number" cannot be read as a number, so each case fails. The test
        /// then checks the code for the path taken: json_version 1.0 gives code 1, while 2.0 or an
        /// empty version gives code 8.
        /// </summary>
        [Theory]
        [InlineData("1.0", 1)]
        [InlineData("2.0", 8)]
        [InlineData("", 8)]
        public void UnreadableJsonGivesNoReleaseAndTheErrorCodeOfItsPath(string jsonVersion, int expectedErrorCode)
        {
            int errorCode = 0;
            string errorMessage = "";

            GameJsonClass converted = JsonConvertion.converJsonStringToClass("{ \"json_version\": \"" + jsonVersion + "\", \"game_id\": \"not a number\" }", "1.0", ref errorCode, ref errorMessage);

            Assert.Null(converted);
            Assert.Equal(expectedErrorCode, errorCode);
            Assert.NotEmpty(errorMessage);
        }
    }
}
