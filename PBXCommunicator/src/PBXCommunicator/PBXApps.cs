/*
 * Fixed names for the call, SMS and fax apps, spelled the same as the matching command type
 * strings.
 */
namespace PBXCommunicator
{
    public class PBXApps
    {
        public const string Call = "call";
        public const string Sms = "sms";
        public const string Fax = "fax";
    }
}
