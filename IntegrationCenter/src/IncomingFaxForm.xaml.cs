/*
 * Pop-up for an incoming fax with a TimerCloser attached; its link click opens the bound
 * InCallData URL in the shell when it is an absolute http or https address.
 */
using System;
using System.Windows;
using System.Diagnostics;
using Common;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for IncomingFaxForm.xaml
    /// </summary>
    public partial class IncomingFaxForm : Window
    {
        private TimerCloser _timerCloser;

        public IncomingFaxForm()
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
            var info = DataContext as InCallData;
            if (info != null)
            {
                switch (info.Type)
                {
                    // Outlook contact data is ignored here, so the link does nothing for it.
                    case InCallType.OutlookContactId:
                        break;
                    case InCallType.Url:
                        if (IsWebUrl(info.Url))
                        {
                            // Unlike the call form, no exception from Process.Start is caught in
                            // this handler.
                            Process.Start(info.Url);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Same check as in IncomingCallForm: an absolute URI with the http or https scheme.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
