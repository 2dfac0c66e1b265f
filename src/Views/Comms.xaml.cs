using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Comms.xaml
    /// </summary>
    public partial class Comms : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the layout. The probe address box binds two-way to
        /// CommsViewModel.ModbusAddr.
        /// </summary>
        public Comms()
        {
            InitializeComponent();
        }
    }
}
