/*
 * Code-behind for a view whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace LanmeLia.Controls;

public partial class AlarmSettingView : UserControl
{
    public AlarmSettingView()
    {
        InitializeComponent();
    }
}
