/*
 * Shows the firmware upgrade history from SQLiteHelper in a grid. The date range defaults to the
 * last seven days through today, and the query runs on every load and on each Query click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanmeLia.Helpers;

namespace LanmeLia.Controls
{
    /// <summary>
    /// The firmware upgrade history, by date range and an optional IMEI filter.
    /// </summary>
    public partial class FP_DownloadBatchView : UserControl
    {
        public FP_DownloadBatchView()
        {
            InitializeComponent();
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
            EndDatePicker.SelectedDate = DateTime.Today;
            Loaded += (s, e) => QueryUpgradeHistory();
        }

        private void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            QueryUpgradeHistory();
        }

        private void QueryUpgradeHistory()
        {
            // Only an InvalidOperationException becomes a red notification; other exceptions are
            // not caught here.
            try
            {
                // An empty date picker counts as today, and the IMEI filter is passed trimmed.
                var history = SQLiteHelper.QueryUpgradeHistory(
                    StartDatePicker.SelectedDate ?? DateTime.Today,
                    EndDatePicker.SelectedDate ?? DateTime.Today,
                    ImeiFilterBox.Text.Trim());
                UpgradeHistoryGrid.ItemsSource = history.DefaultView;
            }
            catch (InvalidOperationException ex)
            {
                (Window.GetWindow(this) as MainWindow)?.ShowNotification(ex.Message, new SolidColorBrush(Color.FromRgb(220, 53, 69)));
            }
        }
    }
}
