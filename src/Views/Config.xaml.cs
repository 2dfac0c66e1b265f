using System.Windows.Controls;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for Config.xaml
    /// </summary>
    public partial class Config : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the layout. Every control binds to ConfigViewModel, the
        /// DataContext that App.xaml's DataTemplate gives this view; the production tab shows the
        /// view model's production fields.
        /// </summary>
        public Config()
        {
            InitializeComponent();
        }
    }
}
