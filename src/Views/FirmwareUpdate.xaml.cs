using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for FirmwareUpdate.xaml
    /// </summary>
    public partial class FirmwareUpdate : UserControl
    {
        public FirmwareUpdate()
        {
            InitializeComponent();
        }
    }
}
