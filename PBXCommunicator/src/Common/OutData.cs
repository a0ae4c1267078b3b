/*
 * Outgoing call, SMS and fax requests held as plain settable properties with no checks, so null or
 * empty values pass through as given; the fax request also carries a file list that raises change
 * notifications.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace Common
{
    public class OutCallData
    {
        public string RecipientPhoneNumber { get; set; }
    }

    public class OutSmsData
    {
        public string RecipientPhoneNumber { get; set; }
        public string MyPhoneNumber { get; set; }
        public string Message { get; set; }
    }

    public class OutFaxData
    {
        public string RecipientPhoneNumber { get; set; }
        public string RecipientName { get; set; }
        public string Message { get; set; }
        public string MyName { get; set; }
        public string MyEmail { get; set; }
        public string MyPhoneNumber { get; set; }
        public ObservableCollection<FileInfo> Files { get; set; }
    }
}
