using System.Windows.Controls;

namespace LanmeLia.Controls
{
    public partial class DataAcquisitionView : UserControl
    {
        /// <summary>
        /// Layout and bindings are defined entirely in the XAML part.
        /// </summary>
        public DataAcquisitionView()
        {
            InitializeComponent();
        }
    }
}
