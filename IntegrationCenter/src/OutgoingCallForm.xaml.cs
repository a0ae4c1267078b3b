/*
 * Validates a typed phone number against a pattern from resources. On a match, the window
 * remembers the number, asks the PBX communicator to place the call and closes.
 */
using Common;
using PBXCommunicator;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for OutgoingCallForm.xaml
    /// </summary>
    public partial class OutgoingCallForm : Window
    {
        public OutgoingCallForm()
        {
            InitializeComponent();
        }

        private void OutCallData_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void buttonCall_Click(object sender, RoutedEventArgs e)
        {
            // Taking focus first lets a text box bound with WPF's default LostFocus trigger write
            // its text to the DataContext before that text is read.
            btnCallButton.Focus();

            string number = (this.DataContext as OutCallData).RecipientPhoneNumber.Trim();
            // When the number does not match, the form stays open and shows a message.
            if (Regex.IsMatch(number, global::Resources.ResourceText.PhoneCheckRegex))
            {
                App.RememberedPhone = number;
                PBXCommunicator.PBXCommunicator.Get().OutgoingCall(number);
                Close();
            }
            else
            {
                MessageBox.Show(global::Resources.ResourceText.InvalidPhoneNumber);
            }
        }

        private void btnCloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
