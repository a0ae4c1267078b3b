/*
 * Pop-up shown for an incoming call, with a TimerCloser attached to it before its XAML loads.
 * Clicking its link acts on the InCallData in DataContext: an Outlook contact is opened through
 * OutlookHandler, and an http or https URL is opened through the shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Marshal = System.Runtime.InteropServices.Marshal;
using Resources;
using Common;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for IncomingCallForm.xaml
    /// </summary>
    public partial class IncomingCallForm : Window
    {
        private TimerCloser _timerCloser;

        public IncomingCallForm()
        {
            _timerCloser = new TimerCloser(this);
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var info = this.DataContext as InCallData;
            // With no InCallData bound, the click does nothing.
            if (info != null)
            {
                try
                {
                    switch (info.Type)
                    {
                        case InCallType.OutlookContactId:
                            try
                            {
                                new OutlookHandler().ShowContact(info.Url, info.PhoneNumber);
                            }
                            catch (System.Exception)
                            {
                                // An Outlook failure shows its own info message instead of
                                // reaching the general error box below.
                                InfoMessageForm.Show(ResourceText.CannotStartOutlook);
                            }
                            break;
                        case InCallType.Url:
                            // URLs that are not absolute http or https addresses are ignored
                            // without any message.
                            if (IsWebUrl(info.Url))
                            {
                                Process.Start(info.Url);
                            }
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(String.Format("{0}: {1}", ResourceText.ErrorOpenContactOrUrl, ex.Message));
                }
            }
        }

        /// <summary>
        /// True only when the string parses as an absolute URI with scheme http or https; a file:
        /// URI or a host name without a scheme gives false.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
