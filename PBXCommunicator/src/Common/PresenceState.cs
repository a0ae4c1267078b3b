using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// A presence state of the PBX: its numeric id, its type ("available", "away", ...) and its
    /// message.
    /// </summary>
    public class PresenceState
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// The "user" part of the PBX's config reply.
    /// </summary>
    public class PBXConfigUser
    {
        [JsonProperty("displayname")]
        public string DisplayName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }
    }
}
