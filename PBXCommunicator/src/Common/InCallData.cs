namespace Common
{
    /// <summary>
    /// What an incoming call's link opens. ContactPopup, as the PBX names it, is the Outlook
    /// contact pop-up that the call form opens as OutlookContactId.
    /// </summary>
    public enum InCallType
    {
        None,
        Url,
        ContactPopup,
        OutlookContactId = ContactPopup,
        Local
    }

    /// <summary>
    /// An incoming call as the tray program shows it; Url holds the web address or, for a contact
    /// pop-up, the caller's name.
    /// </summary>
    public class InCallData
    {
        public string Action { get; set; }
        public string PhoneNumber { get; set; }
        public string CallerId { get; set; }
        public InCallType Type { get; set; }
        public string Url { get; set; }
    }
}
