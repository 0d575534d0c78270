/*
 * A clickable control styled like a navigation toggle. A click can only switch it on; turning it
 * off must come from code or a binding setting IsChecked. Each change of IsChecked repaints the
 * colors from theme brushes and calls TriggerMileageCommand.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanmeLia.Models;

namespace LanmeLia.Controls
{
    public partial class CustomToggleButton : UserControl
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(
                "IsChecked",
                typeof(bool),
                typeof(CustomToggleButton),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) =>
                    {
                        // Colors are updated before the mileage command is built, so the visual
                        // state changes first.
                        OnIsCheckedChanged(d, e);

                        if (d is CustomToggleButton button)
                            button.TriggerMileageCommand();
                    }
                )
            );

        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register(
                "ButtonText",
                typeof(string),
                typeof(CustomToggleButton),
                new PropertyMetadata(string.Empty)
            );

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public CustomToggleButton()
        {
            InitializeComponent();

            MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled stops it from bubbling to parent elements.
                e.Handled = true;
                if (!IsChecked)
                    IsChecked = true;
            };

            // The call in the constructor paints fallback or application brushes at once. The
            // Loaded call runs again once the control is in the tree and can find brushes defined
            // by its ancestors.
            Loaded += (_, _) => UpdateButtonColors();
            UpdateButtonColors();
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomToggleButton button)
                button.UpdateButtonColors();
        }

        // =======================================================
        // Mileage Command Trigger
        // =======================================================
        private void TriggerMileageCommand()
        {
            // The command text is built from the shared mileage settings each time IsChecked
            // changes, both on and off.
            string command = AppRootSettings.Instance.SystemView.Mileage.GenerateMileageCommand();
            SendCommandToDevice(command);
        }

        private void SendCommandToDevice(string command)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Sending Mileage Command: {command}");
        }

        private void UpdateButtonColors()
        {
            Brush navBackground = FindBrush("NavBackground", Color.FromRgb(0, 90, 158));
            Brush navSelected = FindBrush("NavSelected", Color.FromRgb(0, 58, 109));
            Brush toggleOffBackground = FindBrush("ToggleOffBackground", Color.FromRgb(128, 128, 128));
            Brush toggleOffBorder = FindBrush("ToggleOffBorder", Color.FromRgb(0, 90, 158));

            if (IsChecked)
            {
                Background = navBackground;
                BorderBrush = navSelected;
            }
            else
            {
                Background = toggleOffBackground;
                BorderBrush = toggleOffBorder;
            }
        }

        /// <summary>
        /// Looks the key up through this element's resources and its ancestors, then the
        /// application's resources, and falls back to a new solid brush of the given color when
        /// neither holds a Brush.
        /// </summary>
        private Brush FindBrush(string key, Color fallbackColor)
        {
            if (TryFindResource(key) is Brush resourceBrush)
                return resourceBrush;

            if (Application.Current?.TryFindResource(key) is Brush appBrush)
                return appBrush;

            return new SolidColorBrush(fallbackColor);
        }
    }
}
