/*
 * Holds an incoming SMS as four JSON strings; "timestamp" stays as text and is never parsed into a
 * date.
 */
using Newtonsoft.Json;

namespace Common
{
    public class PBXInData_Sms
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("timestamp")] 
        public string Timestamp { get; set; }
    }
}
