using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace LanmeLia.Models
{
    /// <summary>
    /// 整数包装类，用于需要引用类型的场景
    /// </summary>
    public class IntWrapper
    {
        public int Value { get; set; }

        public IntWrapper(int value)
        {
            Value = value;
        }
    }

    public class StringCollectionToMultiLineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ObservableCollection<string> collection)
            {
                // Anything other than an ObservableCollection<string>, null included, is shown as
                // an empty string.
                return string.Join(Environment.NewLine, collection);
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                // Splits only on the platform newline; StringSplitOptions.None keeps blank lines
                // as empty items, so round trips preserve them.
                return new ObservableCollection<string>(str.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList());
            }
            return new ObservableCollection<string>();
        }
    }

    /// <summary>
    /// Checks a radio button when the bound enum equals the ConverterParameter, and writes that
    /// value back when the button is checked.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unchecked button writes nothing; the checked one in its group sets the value.
            return value is true ? parameter : Binding.DoNothing;
        }
    }
}
