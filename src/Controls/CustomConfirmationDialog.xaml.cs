/*
 * A yes/no prompt shown inside the page. Each button records the choice in Result before raising
 * DialogClosed, so handlers can read Result when the event fires. Title and Message are dependency
 * properties that default to "Confirmation" and "Are you sure?".
 */
using System.Windows;
using System.Windows.Controls;

namespace LanmeLia.Controls
{
    public partial class CustomConfirmationDialog : UserControl
    {
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public bool Result { get; private set; }

        public event RoutedEventHandler DialogClosed;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(CustomConfirmationDialog), new PropertyMetadata("Confirmation"));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(CustomConfirmationDialog), new PropertyMetadata("Are you sure?"));

        public CustomConfirmationDialog()
        {
            InitializeComponent();
            // The control is its own DataContext so its XAML can bind to Title and Message.
            DataContext = this;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            DialogClosed?.Invoke(this, e);
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            DialogClosed?.Invoke(this, e);
        }
    }
}
