/*
 * Code-behind for the SMS settings control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using LanmeLia.Models;

namespace LanmeLia.Controls
{
    public partial class SMSSettingsView : UserControl
    {
        public SMSSettingsView()
        {
            InitializeComponent();
        }
    }
}
