/*
 * Holds the application's per-user settings as one shared object. Properties tagged with RegValue
 * are loaded and saved as named values under a fixed HKEY_CURRENT_USER key through the inherited
 * Read and Write, and each falls back to the default in its tag. Get hands out a single lazily
 * created instance. Its constructor only sets the key name, so values stay at type defaults until
 * Read is called. The enable flags, brand and contact fields have no tag and live only in memory.
 */
using System;
using System.Threading;

namespace Configuration
{
    public class General : RegistryKey
    {
        /// <summary>
        /// Shared instance returned by Get, created on its first call.
        /// </summary>
        static General _General;
        const string RegistryKeyName = @"HKEY_CURRENT_USER\Software\Elnedex\Zulu";

        public General() : base(RegistryKeyName) { }

        /// <summary>
        /// Every caller gets the same object, so a Read or Write on it changes what all callers
        /// see.
        /// </summary>
        public static General Get()
        {
            if (_General == null) { _General = new General(); }
            return _General;
        }

        [RegValue("IntegrationSocketPort", 5006, Microsoft.Win32.RegistryValueKind.DWord)]
        public int IntegrationSocketPort { get; set; }
        [RegValue("PBXAddress", "", Microsoft.Win32.RegistryValueKind.String)]
        public string PBXSocketAddr { get; set; }
        [RegValue("PBXPort", 8002, Microsoft.Win32.RegistryValueKind.DWord)]
        public int PBXSocketPort { get; set; }
        [RegValue("PBXUserName", "", Microsoft.Win32.RegistryValueKind.String)]
        public string PBXUserName { get; set; }
        [RegValue("PBXPassword", "", Microsoft.Win32.RegistryValueKind.String)]
        public string PBXPassword { get; set; }
        [RegValue("UIUpdateTimeout", 1000, Microsoft.Win32.RegistryValueKind.DWord)]
        public int UIUpdateTimeout { get; set; }
        [RegValue("DisconnectTimeout", 2000, Microsoft.Win32.RegistryValueKind.DWord)]
        public int DisconnectTimeout { get; set; }
        /// <summary>
        /// Declared long while the default and the DWord data are integers; Read converts them, so
        /// the stored int 16 becomes the long 16 through Convert.ChangeType.
        /// </summary>
        [RegValue("MaxTransferFaxSizeMB", 16, Microsoft.Win32.RegistryValueKind.DWord)]
        public long MaxTransferFaxSizeMB { get; set; }
        /// <summary>
        /// These three carry no RegValue tag, so Read and Write skip them.
        /// </summary>
        public string MyName { get; set; }
        public string MyPhone { get; set; }
        public string MyEmail { get; set; }
        [RegValue("QueueFolder", @"C:\Zulu\Queue", Microsoft.Win32.RegistryValueKind.String)]
        public string QueueFolder { get; set; }
        [RegValue("PBXSocketTimeout", 1000, Microsoft.Win32.RegistryValueKind.DWord)]
        public int PBXSocketTimeout { get; set; }
        [RegValue("PopupTimeout", 5, Microsoft.Win32.RegistryValueKind.DWord)]
        public int PopupTimeout { get; set; }
        [RegValue("AutoPopup", 1, Microsoft.Win32.RegistryValueKind.DWord)]
        public int AutoPopup { get; set; }
        [RegValue("AutoCallOnClick", 0, Microsoft.Win32.RegistryValueKind.DWord)]
        public int AutoCallOnClick { get; set; }
        [RegValue("AutoRun", 0, Microsoft.Win32.RegistryValueKind.DWord)]
        public int AutoRun { get; set; }
        [RegValue("HistorySMSTime", 30, Microsoft.Win32.RegistryValueKind.DWord)]
        public int HistorySMSTime { get; set; }
        [RegValue("HistorySMSSize", 10, Microsoft.Win32.RegistryValueKind.DWord)]
        public int HistorySMSSize { get; set; }
        [RegValue("HistoryFaxTime", 30, Microsoft.Win32.RegistryValueKind.DWord)]
        public int HistoryFaxTime { get; set; }
        [RegValue("HistoryFaxSize", 100, Microsoft.Win32.RegistryValueKind.DWord)]
        public int HistoryFaxSize { get; set; }

        /// <summary>
        /// Bit set of enabled features, kept in memory only; bits 1, 2 and 4 stand for call, SMS
        /// and fax.
        /// </summary>
        long _EnableMask = 0;
        public long EnableMask 
        { 
            get
            {
                long result = 0;
                System.Threading.Interlocked.Exchange(ref result, _EnableMask);
                return result;
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref _EnableMask, value);
            }
        }
        const long _EnableCallMask = 0x00000001;
        const long _EnableSmsMask = 0x00000002;
        const long _EnableFaxMask = 0x00000004;
        /// <summary>
        /// Each flag tests or flips its own bit and leaves the others alone. With the mask at 6
        /// (SMS and fax), setting EnabledCall true makes it 7, and setting it false again gives 6.
        /// </summary>
        public bool EnabledCall 
        { 
            get { return ((EnableMask & _EnableCallMask) != 0); }
            set { if (value) { EnableMask |= _EnableCallMask; } else { EnableMask &= ~_EnableCallMask; } }
        }
        public bool EnabledSms 
        {
            get { return ((EnableMask & _EnableSmsMask) != 0); } 
            set { if (value) { EnableMask |= _EnableSmsMask; } else { EnableMask &= ~_EnableSmsMask; } }
        }
        public bool EnabledFax 
        {
            get { return ((EnableMask & _EnableFaxMask) != 0); }
            set { if (value) { EnableMask |= _EnableFaxMask; } else { EnableMask &= ~_EnableFaxMask; } }
        }

        /// <summary>
        /// The setter turns null into an empty string, so Brand never returns null.
        /// </summary>
        string _Brand = string.Empty;
        public string Brand
        {
            get
            {
                string result = string.Empty;
                lock (_Brand)
                {
                    if (_Brand != null)
                    {
                        result = _Brand;
                    }
                }
                return result;
            }
            set
            {
                lock (_Brand)
                {
                    _Brand = value == null ? string.Empty : value;
                }
            }
        }
    }
}
