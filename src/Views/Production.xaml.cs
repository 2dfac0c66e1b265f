using System.Windows;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Production.xaml
    /// </summary>
    public partial class Production : Window
    {
        public Production()
        {
            InitializeComponent();
        }
    }
}
