/*
 * Maps the JSON fields fileName and error onto two string properties through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace KKMCommon.Messages
{
    public class UploadResopnse
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
