/*
 * About window that loads the About.rtf resource into its rich text box when it is constructed;
 * its Close button only closes it.
 */
using System.Windows;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for AboutForm.xaml
    /// </summary>
    public partial class AboutForm : Window
    {
        public AboutForm()
        {
            InitializeComponent();
            ResourceLoader.LoadRtfToRichText("About.rtf", rtfAboutText);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
