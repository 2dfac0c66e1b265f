using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Config.xaml
    /// </summary>
    public partial class Config : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the layout. The list boxes bind to
        /// ModbusCommsHelper.ConfigurationSettings strings.
        /// </summary>
        public Config()
        {
            InitializeComponent();
        }
    }
}
