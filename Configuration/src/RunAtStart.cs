/*
 * Turns starting this executable at user logon on or off through the current user's Run key, under
 * a fixed value name whose data is the entry assembly's path.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Configuration
{
    public static class RunAtStart
    {
        const string KeyName = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string KeyFullName = @"HKEY_CURRENT_USER\" + KeyName;
        const string ValueName = "Zulu";
        static readonly string ExePath;

        static RunAtStart()
        {
            ExePath = Assembly.GetEntryAssembly().Location;
        }

        public static bool Value
        {
            get
            {
                var val = Microsoft.Win32.Registry.GetValue(KeyFullName, ValueName, string.Empty);
                // True only when the entry exists and matches this executable's path, ignoring
                // case.
                return val != null && string.Compare(val.ToString(), ExePath, true) == 0;
            }
            set
            {
                if (value)
                {
                    Microsoft.Win32.Registry.SetValue(KeyFullName, ValueName, ExePath);
                }
                else
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyName, true))
                    {
                        // DeleteValue throws for a missing value, and OpenSubKey yields null for a
                        // missing key, so both are checked first.
                        if (key != null && key.GetValue(ValueName) != null)
                        {
                            key.DeleteValue(ValueName);
                        }
                    }
                }
            }
        }
    }
}
