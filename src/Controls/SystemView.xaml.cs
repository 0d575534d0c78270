/*
 * Code-behind for the system view. Its one handler recolours any ToggleButton it is wired to: blue
 * with a checked border when on, gray with the default border otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Xceed.Wpf.Toolkit;
using LanmeLia.Models;

namespace LanmeLia.Controls
{
    public partial class SystemView : UserControl
    {
        /// <summary>
        /// Each brush is built once per view and shared by every button the handler touches.
        /// </summary>
        private readonly SolidColorBrush _jalterexBlue = new SolidColorBrush(Color.FromRgb(5, 90, 158));
        private readonly SolidColorBrush _grayBackground = new SolidColorBrush(Color.FromRgb(128, 128, 128));
        private readonly SolidColorBrush _checkedBorder = new SolidColorBrush(Color.FromRgb(80, 61, 102));
        private readonly SolidColorBrush _defaultBorder = new SolidColorBrush(Color.FromRgb(0, 90, 158));

        public SystemView()
        {
            InitializeComponent();
        }

        private void ToggleButton_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton btn)
            {
                // IsChecked is a nullable bool, so the indeterminate state (null) falls to the
                // else branch and is styled as unchecked.
                if (btn.IsChecked == true)
                {
                    btn.Background = _jalterexBlue;
                    btn.BorderBrush = _checkedBorder;
                }
                else
                {
                    btn.Background = _grayBackground;
                    btn.BorderBrush = _defaultBorder;
                }
            }
        }
    }
}
