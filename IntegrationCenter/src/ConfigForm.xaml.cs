/*
 * Edits a General settings object in a dialog: most fields bind through DataContext, while the
 * password, startup and two flag checkboxes are copied in by the constructor and copied back by
 * Save_Click, which writes the settings, updates RunAtStart and closes.
 */
using System;
using System.Windows;
using Configuration;
using Resources;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for ConfigForm.xaml
    /// </summary>
    public partial class ConfigForm : Window
    {
        private bool _ShowRestartInfo = false;

        public ConfigForm(General config, bool showRestartInfo)
        {
            InitializeComponent();


            DataContext = config;
            txtPassword.Password = config.PBXPassword;
            chkRunAtStartup.IsChecked = RunAtStart.Value;
            // The flags are stored as integers; any value above zero shows as checked, and saving
            // writes back 1 or 0.
            chkAutoPopup.IsChecked = (config.AutoPopup > 0);
            chkAutoCallOnClick.IsChecked = (config.AutoCallOnClick > 0);
            _ShowRestartInfo = showRestartInfo;
        }

        private void textBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                General config = DataContext as General;
                // An empty password box keeps the stored password, so opening and saving the
                // dialog does not wipe it.
                if (!String.IsNullOrEmpty(txtPassword.Password))
                {
                    config.PBXPassword = txtPassword.Password;
                }
                config.AutoPopup = (chkAutoPopup.IsChecked ?? false) ? 1 : 0;
                config.AutoCallOnClick = (chkAutoCallOnClick.IsChecked ?? false) ? 1 : 0;
                // If Write throws, RunAtStart is left unchanged and the dialog stays open with the
                // error shown by the catch below.
                config.Write();
                if (chkRunAtStartup.IsChecked != null)
                {
                    RunAtStart.Value = chkRunAtStartup.IsChecked.Value;
                }
                else
                {
                    RunAtStart.Value = false;
                }

                DialogResult = true;
                Close();

                if (_ShowRestartInfo)
                {
                    MessageBox.Show(ResourceText.ConfigChangesApplyAfterRestart);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format(ResourceText.ErrorWritingConfig, ex.Message));
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

}
