/*
 * Holds an incoming presence event as its "type" and "message" strings.
 */
using Newtonsoft.Json;

namespace Common
{
    public class PBXInData_Presence
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
