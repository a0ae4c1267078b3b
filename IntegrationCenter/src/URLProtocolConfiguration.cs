/*
 * Registers the tel: URL scheme for the current user, so the shell hands such links to the given
 * executable. Failures are logged and swallowed, and repeated calls overwrite the same values.
 */
using System;
using Microsoft.Win32;

namespace IntegrationCenter
{
    public class URLProtocolConfiguration
    {
        private static log4net.ILog Logger
        {
            get { return log4net.LogManager.GetLogger(typeof(URLProtocolConfiguration)); }
        }

        private const string ProtocolPrefix = "tel";
        private const string ProtocolKeyDefault = "URL:Tel Protocol";
        private const string ProtocolValueName = "URL Protocol";
        private const string DefaultIconKey = "DefaultIcon";
        private const string ShellKey = "shell";
        private const string OpenKey = "open";
        private const string CommandKey = "command";

        public static void Update(string appPath)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so the values below are
                // rewritten.
                using (RegistryKey telKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + ProtocolPrefix, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    telKey.SetValue(string.Empty, ProtocolKeyDefault);
                    // An empty "URL Protocol" value is what marks this key as a URL scheme for
                    // Windows.
                    telKey.SetValue(ProtocolValueName, string.Empty);
                    using (RegistryKey iconKey = telKey.CreateSubKey(DefaultIconKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                        iconKey.SetValue(string.Empty, string.Format("\"{0}\",0", appPath));

                    // The shell substitutes the whole link for %1, so opening tel:123 runs the
                    // executable with the arguments call and tel:123.
                    using (RegistryKey shellKey = telKey.CreateSubKey(ShellKey))
                    using (RegistryKey openKey = shellKey.CreateSubKey(OpenKey))
                    using (RegistryKey commandKey = openKey.CreateSubKey(CommandKey))
                        commandKey.SetValue(string.Empty, string.Format("\"{0}\" call \"%1\"", appPath));
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Registry writing error: {0}", ex.Message);
            }
        }
    }
}
