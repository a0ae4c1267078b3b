using System;
using System.Collections.Generic;
using System.IO;

namespace Common
{
    /// <summary>
    /// One fax file as the PBX sends it: the content in base64 and its MIME type.
    /// </summary>
    public class FileFaxData_String
    {
        public string Base64 { get; set; }
        public string MimeType { get; set; }
    }

    /// <summary>
    /// One fax file to send, read from its stream.
    /// </summary>
    public class FileFaxData_Stream
    {
        public Stream Stream { get; set; }
        public string MimeType { get; set; }
    }

    /// <summary>
    /// An incoming fax; the tray program queues it for Outlook under its Guid.
    /// </summary>
    public class InFaxData
    {
        public InFaxData()
        {
            Files = new List<FileFaxData_String>();
        }

        public string SenderPhoneNumber { get; set; }
        public string Message { get; set; }
        public Guid Guid { get; set; }
        public List<FileFaxData_String> Files { get; private set; }

        public int FileCount { get { return Files.Count; } }
    }

    /// <summary>
    /// An incoming SMS; the tray program queues it for Outlook under its Guid.
    /// </summary>
    public class InSmsData
    {
        public string PhoneNumber { get; set; }
        public string Message { get; set; }
        public Guid Guid { get; set; }
    }
}
