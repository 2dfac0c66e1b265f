using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Measurements.xaml
    /// </summary>
    public partial class Measurements : UserControl
    {
        public Measurements()
        {
            InitializeComponent();
        }
    }
}
