/*
 * Json.NET shapes for the PBX protocol: PBXMessage maps a reply's response, actionid and message
 * fields, and PBXCommandName holds the command-name strings that Unsubscribe compares against a
 * command's Command.
 */
using Newtonsoft.Json;

namespace PBXCommunicator
{
    public class PBXMessage
    {
        [JsonProperty("response")]
        public string Response { get; set; }

        [JsonProperty("actionid")]
        public string ActionId { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class PBXCommandName
    {
        public const string Login = "login";
        public const string Pull = "pull";
        public const string Push = "push";
        public const string Subscribe = "subscribe";
        public const string Subscription = "subscription";
        public const string Unsubscribe = "unsubscribe";
    }
}
