/*
 * When Confirm is clicked, custom commands are generated from the shared app settings, and the
 * main window's notification panel shows a green success or red failure message, depending on
 * whether any came out. A 3-second timer owned by this view hides the panel again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LanmeLia.Models;

namespace LanmeLia.Controls
{
    public partial class CustomCommandView : UserControl
    {
        /// <summary>
        /// Acts as a one-shot timer: the Tick handler stops it after hiding the panel once.
        /// </summary>
        private readonly DispatcherTimer _notificationTimer = new DispatcherTimer();

        public CustomCommandView()
        {
            InitializeComponent();

            _notificationTimer.Interval = TimeSpan.FromSeconds(3);
            _notificationTimer.Tick += (sender, e) =>
            {
                // When the view is no longer in a window the panel is left as it is, but the timer
                // still stops.
                if (GetMainWindow() is MainWindow mainWindow)
                    mainWindow.NotificationPanel.Visibility = Visibility.Collapsed;

                _notificationTimer.Stop();
            };

            // Stopping on unload prevents a late tick from touching a window this view no longer
            // belongs to; a notification still counting down is handed to the main window's own
            // timer, so it does not stay up.
            Unloaded += (sender, e) =>
            {
                if (_notificationTimer.IsEnabled && Application.Current?.MainWindow is MainWindow mainWindow)
                    mainWindow.ShowNotification(mainWindow.NotificationText.Text, mainWindow.NotificationPanel.Background);
                _notificationTimer.Stop();
            };
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = GetMainWindow() as MainWindow;
            if (mainWindow == null)
                return;

            var commandSettings = AppRootSettings.Instance.CustomCommandView;
            // Only the count of generated commands is used here; zero counts as failure.
            var generatedCommands = commandSettings.GenerateCustomCommands();

            if (generatedCommands.Count == 0)
            {
                mainWindow.NotificationText.Text = "No valid custom commands to save!";
                mainWindow.NotificationPanel.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
            else
            {
                mainWindow.NotificationText.Text = "Custom commands saved successfully!";
                mainWindow.NotificationPanel.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            }

            mainWindow.NotificationPanel.Visibility = Visibility.Visible;
            // Stopping before starting restarts the countdown, so a repeated click gives the new
            // message a full 3 seconds.
            _notificationTimer.Stop();
            _notificationTimer.Start();
        }

        private Window? GetMainWindow()
        {
            return Window.GetWindow(this);
        }
    }
}
