using System.Windows;

namespace LanmeLia
{
    /// <summary>
    /// The program's start: App.xaml opens MainWindow and holds the theme resources.
    /// </summary>
    public partial class App : Application
    {
    }
}
