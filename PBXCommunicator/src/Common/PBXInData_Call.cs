/*
 * Deserialization target for an incoming call event. Newtonsoft.Json maps its lowercase keys onto
 * these properties, with the caller's name and number nested under "from" and the pop-up data
 * under "callpop".
 */
using Newtonsoft.Json;

namespace Common
{
    public class PBXInData_Call
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("callin")]
        public string Number { get; set; }

        [JsonProperty("from")]
        public PBXInDataFrom From { get; set; }

        /// <summary>
        /// Required.Default lets "callpop" be missing or null, so CallPop can be null and must be
        /// checked before use.
        /// </summary>
        [JsonProperty("callpop", Required = Required.Default)]
        public PBXInDataCallPop CallPop { get; set; }

        [JsonProperty("to")]
        public string To { get; set; }

        public class PBXInDataFrom
        {
            [JsonProperty("calleridname")]
            public string CallerIdName { get; set; }

            [JsonProperty("calleridnum")]
            public string CallerIdNum { get; set; }
        }

        public class PBXInDataCallPop
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("url")] 
            public string Url { get; set; }
        }
    }
}
