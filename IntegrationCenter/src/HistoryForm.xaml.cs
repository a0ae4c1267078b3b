/*
 * Shows history records from an IHistoryFormContext in a read-only grid whose columns are built
 * from the context's column count, types, titles and binding paths. Text columns wrap, and link
 * columns open their target through the shell when clicked. The constructor registers a
 * storage-change callback and the Refresh button rereads storage; both replace the grid's items
 * with a fresh snapshot from GetItems on the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Documents;
using ZuluStorage;

namespace IntegrationCenter
{
    /// <summary>
    /// Interaction logic for HistoryForm.xaml
    /// </summary>
    public partial class HistoryForm : Window
    {
        public HistoryForm(IHistoryFormContext context)
        {
            InitializeComponent();
            DataContext = context;
            dataGrid.ItemsSource = new ObservableCollection<Object>(context.GetItems());
            // Any columns declared in the XAML are removed so only the context's columns appear.
            dataGrid.Columns.Clear();
            dataGrid.AutoGenerateColumns = false;
            dataGrid.CanUserAddRows = false;
            dataGrid.CanUserDeleteRows = false;
            dataGrid.IsReadOnly = true;
            for (int i = 0; i < context.GetColumnCount(); i++)
            {
                // Column types other than Text and Link add no column, so the grid can show fewer
                // columns than GetColumnCount.
                switch (context.GetColumnType(i))
                {
                    case HistoryColumnType.Text:
                        Style textWrapStyle = new Style();
                        textWrapStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                        dataGrid.Columns.Add(new DataGridTextColumn
                        {
                            Header = context.GetColumnTitle(i),
                            Visibility = Visibility.Visible,
                            Binding = new Binding(context.GetColumnBinding(i)),
                            CanUserResize = true,
                            ElementStyle = textWrapStyle
                        });
                        break;
                    case HistoryColumnType.Link:
                        Style linkStyle = new Style();
                        linkStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                        linkStyle.Setters.Add(new EventSetter(Hyperlink.ClickEvent, new RoutedEventHandler(EventSetter_OnHandler)));
                        dataGrid.Columns.Add(new DataGridHyperlinkColumn
                        {
                            Header = context.GetColumnTitle(i),
                            Visibility = Visibility.Visible,
                            Binding = new Binding(context.GetColumnBinding(i)),
                            CanUserResize = true,
                            ElementStyle = linkStyle
                        });
                        break;
                }
            }
            // Assigning replaces any earlier callback on the context; BeginInvoke makes the grid
            // update on the UI thread whichever thread raises it.
            context.OnStorageChanged = new Action(delegate()
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    dataGrid.ItemsSource = new ObservableCollection<Object>(context.GetItems());
                }));
            });
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void EventSetter_OnHandler(object sender, RoutedEventArgs e)
        {
            // The link's NavigateUri is passed as a string to Process.Start, which opens it with
            // its default handler.
            Process.Start(((Hyperlink)e.OriginalSource).NavigateUri.ToString());
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            var context = DataContext as IHistoryFormContext;
            // The reread runs synchronously here; only the grid rebuild is queued on the
            // dispatcher.
            context.RereadStorage();
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                dataGrid.ItemsSource = new ObservableCollection<Object>(context.GetItems());
            }));
        }
    }
}
