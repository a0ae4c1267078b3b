/*
 * Type strings for the "type" field, matching the values the PBXTypedCommand constructors
 * hard-code, such as "smsdids" for PBXCommand_SmsGetAllDids.
 */
namespace PBXCommunicator
{
    public class PBXCommandType
    {
        public const string PresenceStates = "presencestates";
        public const string Presence = "presence";
        public const string Call = "call";
        public const string SmsDids = "smsdids";
        public const string Sms = "sms";
        public const string Fax = "fax";
        public const string Ping = "ping";
        public const string Config = "config";
    }
}
