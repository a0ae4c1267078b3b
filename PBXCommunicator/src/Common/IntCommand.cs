namespace Common
{
    /// <summary>
    /// Names of the commands on the link between the add-in and the tray program.
    /// </summary>
    public static class IntCommandName
    {
        public const string Config = "Config";
        public const string OutgoingCall = "OutgoingCall";
        public const string OutgoingSms = "OutgoingSms";
        public const string OutgoingFax = "OutgoingFax";
    }

    /// <summary>
    /// A request of the add-in to the tray program.
    /// </summary>
    public class IntCommandFromClient
    {
        public string CommandName { get; set; }
        public string RecipientPhoneNumber { get; set; }
        public string RecipientName { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// An answer of the tray program; Data is itself JSON.
    /// </summary>
    public class IntMessageFromServer
    {
        public string CommandName { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The Config answer: the brand (empty until the tray program knows it) and the enabled
    /// features.
    /// </summary>
    public class ConfigData
    {
        public ConfigData()
        {
            Brand = string.Empty;
        }

        public string Brand { get; set; }
        public bool EnableCall { get; set; }
        public bool EnableSms { get; set; }
        public bool EnableFax { get; set; }
    }

    public class ContactPhoneSetItem
    {
        public string PhoneType { get; set; }
        public string PhoneNumber { get; set; }
    }
}
