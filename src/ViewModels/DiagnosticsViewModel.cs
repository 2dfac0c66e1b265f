using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Operations;
using Manager.Resources.Languages;

namespace Manager.ViewModels
{
    /// <summary>
    /// Diagnostics tab. Shares the probe with the other tabs and opens the diagnostic options
    /// window.
    /// </summary>
    public class DiagnosticsViewModel : ViewModelBase
    {
        private MainProbe _probe;

        private IWindowService windowServiceDiagnosticOptions;

        private WindowDiagnosticOptions windowDiagnosticOptions = new WindowDiagnosticOptions();

        public string TabTitle { get; protected set; }

        /// <summary>
        /// Main probe object. Contains the probe information and its relative Modbus communication protocol.
        /// </summary>
        public MainProbe Probe
        {
            get => _probe;
            set
            {
                _probe = value;
                NotifyPropertyChanged("Probe");
            }
        }

        /// <summary>
        /// Command to open the diagnostic options window.
        /// </summary>
        public ICommand Button_DiagnosticOptions { get; set; }

        public DiagnosticsViewModel(MainProbe a_probe)
        {
            TabTitle = Language.Diagnostic;

            _probe = a_probe;

            Button_DiagnosticOptions = new RelayCommand(OpenDiagnosticOptions, ButtonIsEnabled);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void OpenDiagnosticOptions()
        {
            if (this.windowServiceDiagnosticOptions == null)
            {
                // The options window is created once per view model and reused on later clicks.
                this.windowServiceDiagnosticOptions = this.windowDiagnosticOptions;
            }

            this.windowServiceDiagnosticOptions.CreateWindow();
        }
    }
}
