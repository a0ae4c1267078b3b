/*
 * Short info pop-up shown non-modally through the static Show method, the only way to create it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for InfoMessageForm.xaml
    /// </summary>
    public partial class InfoMessageForm : Window
    {
        private TimerCloser _timerCloser;
        public static void Show(string message)
        {
            // Creation is queued on the application dispatcher, so Show can be called from any
            // thread and returns before the form appears.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                InfoMessageForm form = new InfoMessageForm(message);
                form.Show();
            }));
        }

        private InfoMessageForm(String message)
        {
            _timerCloser = new TimerCloser(this);
            InitializeComponent();
            DataContext = new { Message = message };
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
