using System.Windows;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for MeasurementOptions.xaml
    /// </summary>
    public partial class MeasurementOptions : Window
    {
        public MeasurementOptions()
        {
            InitializeComponent();
        }
    }
}
