using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Diagnostics.xaml
    /// </summary>
    public partial class Diagnostics : UserControl
    {
        public Diagnostics()
        {
            InitializeComponent();
        }
    }
}
