// Stand-in for Xceed.Wpf.Toolkit.IntegerUpDown (package Extended.Wpf.Toolkit, not served by the
// registry here): a text box for a whole number that keeps Value within Minimum and Maximum,
// with the Up and Down arrow keys stepping by Increment.
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : TextBox
    {
        private int? _value;

        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;
        public int Increment { get; set; } = 1;

        public int? Value
        {
            get => _value;
            set
            {
                _value = value.HasValue ? Math.Clamp(value.Value, Minimum, Maximum) : null;
                Text = _value?.ToString() ?? string.Empty;
            }
        }

        protected override void OnLostFocus(System.Windows.RoutedEventArgs e)
        {
            Value = int.TryParse(Text, out int typed) ? typed : _value;
            base.OnLostFocus(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                int current = int.TryParse(Text, out int typed) ? typed : _value ?? 0;
                Value = e.Key == Key.Up ? current + Increment : current - Increment;
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
