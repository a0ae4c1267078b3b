/*
 * Composes an outgoing fax. Chosen files collect in the bound OutFaxData.Files collection. Send
 * validates in a fixed order: recipient number, optional sender email, at least one file, then
 * each file's size. It stops at the first failure with a message. On success the fax goes to the
 * PBX communicator as in-memory streams, a record is added to the outgoing fax store, and the
 * window closes.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace IntegrationCenter
{
    /// <summary>
    /// Логика взаимодействия для OutgoingFaxForm.xaml
    /// </summary>
    public partial class OutgoingFaxForm : Window
    {
        public OutgoingFaxForm()
        {
            InitializeComponent();
        }

        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Filter = "Fax files (*.pdf,*.tif,*.tiff,*.ps)|*.pdf;*.tif;*.tiff;*.ps";
            var drResult = openFileDialog.ShowDialog();
            if (drResult == System.Windows.Forms.DialogResult.OK)
            {
                // Each chosen path is appended as a FileInfo. Paths are not checked against those
                // already listed, so one file can appear twice.
                foreach (var fileName in openFileDialog.FileNames)
                {
                    (this.DataContext as OutFaxData).Files.Add(new FileInfo(fileName));
                }
            }
        }

        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            // The recipient number and name are trimmed before validation and sending.
            string phoneNumber = (this.DataContext as OutFaxData).RecipientPhoneNumber.Trim();
            string recipientName = (this.DataContext as OutFaxData).RecipientName.Trim();
            string message = (this.DataContext as OutFaxData).Message;
            string myName = (this.DataContext as OutFaxData).MyName;
            string myEmail = (this.DataContext as OutFaxData).MyEmail;
            string myPhone = (this.DataContext as OutFaxData).MyPhoneNumber;

            // Lazy query: OutgoingFax enumerates it once, after the checks below, and each file is
            // read whole, so none stays open.
            var faxFiles = (this.DataContext as OutFaxData).Files.Select(f => new FileFaxData_Stream()
            {
            	Stream=new MemoryStream(File.ReadAllBytes(f.FullName)),
                MimeType=MIMEAssistant.GetMIMEType(f.FullName)
            });

            var settings = Configuration.General.Get();
            if (Regex.IsMatch(phoneNumber, global::Resources.ResourceText.PhoneCheckRegex))
            {
                // An empty sender email is allowed, but a non-empty one must match
                // Const.EmailCheckRegex.
                if ((string.IsNullOrEmpty(myEmail))
                    ||
                    (Regex.IsMatch(myEmail, Const.EmailCheckRegex)))
                {
                    if (((this.DataContext as OutFaxData).Files.FirstOrDefault()!=null))
                    {
                        App.RememberedPhone = phoneNumber;
                        foreach (var f in (this.DataContext as OutFaxData).Files)
                        {
                            // The L suffixes make the limit a long byte count. Example:
                            // MaxTransferFaxSizeMB = 5 gives 5 × 1024 × 1024 = 5,242,880 bytes. A
                            // 5,242,881-byte file shows FileSizeExceeded with its name and returns
                            // before anything is sent.
                            if (f.Length > settings.MaxTransferFaxSizeMB * 1024L * 1024L)
                            {
                                System.Windows.Forms.MessageBox.Show(string.Format(global::Resources.ResourceText.FileSizeExceeded, f.Name, settings.MaxTransferFaxSizeMB));
                                return;
                            }   
                        }
                        // Sender name, email and phone are passed as typed, without Trim, unlike
                        // the recipient number and name.
                        PBXCommunicator.PBXCommunicator.Get().OutgoingFax(phoneNumber, recipientName, message, myName, myEmail, myPhone, faxFiles);
                        // The stored record shares the form's Files collection rather than a copy,
                        // and it is stamped with local time.
                        App.TheStorageFolderFaxes.AddOutgoing(new OutFaxData()
                        {
                            RecipientPhoneNumber = phoneNumber,
                            RecipientName = recipientName,
                            Message = message,
                            MyName = myName,
                            MyEmail = myEmail,
                            MyPhoneNumber = myPhone,
                            Files = (this.DataContext as OutFaxData).Files
                        }, DateTime.Now);
                        Close();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(global::Resources.ResourceText.NoFilesToSend);
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(global::Resources.ResourceText.InvalidEmail);
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(global::Resources.ResourceText.InvalidPhoneNumber);
            }
        }

        private void buttonRemove_Click(object sender, RoutedEventArgs e)
        {
            // Selected items are copied to an array first, because removing them from the
            // collection also changes SelectedItems, which would break enumerating it directly.
            FileInfo[] delFileInfos = new FileInfo[listBoxFiles.SelectedItems.Count];
            listBoxFiles.SelectedItems.CopyTo(delFileInfos, 0);
            foreach (var delFileInfo in delFileInfos)
            {
                ((listBoxFiles.ItemsSource) as System.Collections.ObjectModel.ObservableCollection<FileInfo>).Remove(delFileInfo);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
