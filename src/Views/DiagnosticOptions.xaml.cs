using System.Windows;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for DiagnosticOptions.xaml
    /// </summary>
    public partial class DiagnosticOptions : Window
    {
        /// <summary>
        /// The Esc key binding resolves only if the DataContext exposes LoseFocusCommand.
        /// </summary>
        public DiagnosticOptions()
        {
            InitializeComponent();
        }
    }
}
