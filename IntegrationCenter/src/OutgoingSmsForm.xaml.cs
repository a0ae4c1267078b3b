/*
 * Sends an SMS. The sender-id list comes from the PBX communicator. Send checks the recipient
 * number, the chosen sender id and the message text in that order, and shows a message at the
 * first failure. On success it sends through the communicator, records the SMS in the outgoing
 * store with the current time, and closes.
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
    /// Логика взаимодействия для OutgoingSmsForm.xaml
    /// </summary>
    public partial class OutgoingSmsForm : Window
    {
        public OutgoingSmsForm()
        {
            InitializeComponent();

            PBXCommunicator.PBXCommunicator pbx = PBXCommunicator.PBXCommunicator.Get();

            cbMyPhone.ItemsSource = pbx.SmsIds;
            // Preselects the first sender id, so the user can send without picking one.
            cbMyPhone.SelectedIndex = 0;
        }

        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            string number = (this.DataContext as OutSmsData).RecipientPhoneNumber.Trim();
            if (Regex.IsMatch(number, global::Resources.ResourceText.PhoneCheckRegex))
            {
                // SelectedValue is null when nothing is selected, and an empty id is refused as
                // well.
                if ((cbMyPhone.SelectedValue != null) && (!string.IsNullOrEmpty(cbMyPhone.SelectedValue.ToString())))
                {
                    // Only an empty text is refused, so whitespace-only text is sent.
                    if (!string.IsNullOrEmpty(txtMessage.Text))
                    {
                        // The number is remembered only after all three checks have passed.
                        App.RememberedPhone = number;
                        PBXCommunicator.PBXCommunicator.Get().OutgoingSms(cbMyPhone.SelectedValue.ToString(), number, txtMessage.Text);
                        App.TheStorageFolderSMS.AddOutgoing(new OutSmsData()
                            {
                                MyPhoneNumber = cbMyPhone.SelectedValue.ToString(),
                                Message = txtMessage.Text,
                                RecipientPhoneNumber = number
                            }, DateTime.Now);
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(global::Resources.ResourceText.MessageTextEmpty);
                    }
                }
                else
                {
                    MessageBox.Show(global::Resources.ResourceText.MyPhoneEmpty);
                }
            }
            else
            {
                MessageBox.Show(global::Resources.ResourceText.InvalidPhoneNumber);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
