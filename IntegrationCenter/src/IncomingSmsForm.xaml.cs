/*
 * Pop-up for an incoming SMS whose only action, the OK button, closes it; a TimerCloser is
 * attached before the XAML loads.
 */
using System.Windows;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for IncomingSmsForm.xaml
    /// </summary>
    public partial class IncomingSmsForm : Window
    {
        private TimerCloser _timerCloser;

        public IncomingSmsForm()
        {
            _timerCloser = new TimerCloser(this);
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
