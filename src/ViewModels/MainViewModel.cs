using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using Manager.Models;
using Manager.Operations;
using CommunityToolkit.Mvvm.Input;

namespace Manager.ViewModels
{
    /// <summary>
    /// Main view model. Main class of the Manger program. Handles all the views and view models of a manager instance.
    /// It starts all the operations and tasks required.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private string _time;
        
        /// <summary>
        /// Tabs contained in the program which are used to either present probe information or to modify it.
        /// </summary>
        public ObservableCollection<Object> Tabs { get; set; }
        
        /// <summary>
        /// Comms Viewmodel which is used for communication purposes. Uses a Modbus communication protocol.
        /// </summary>
        public Object CommsToolbar { get; set; }
        
        /// <summary>
        /// Used to keep track of time. It updates every second. Clock that is printed in the IHM.
        /// </summary>
        public DispatcherTimer _timer;
        
        private int _interval_timer;
        
        /// <summary>
        /// Time display in the current IHM.
        /// </summary>
        public string Time
        {
            get => _time;
            set
            {
                if (_time == value) return;
                _time = value;
                NotifyPropertyChanged(nameof(Time));
            }
        }

        /// <summary>
        /// Error Viewmodel which is used to display the errors present in the probe.
        /// </summary>
        public ErrorViewModel ErrorVM { get; set; }
        
        /// <summary>
        /// Settings Window Service.
        /// </summary>
        private IWindowService windowServiceSettings;
        
        /// <summary>
        /// Error Window Service.
        /// </summary>
        private IWindowService windowServiceErrors;
        
        /// <summary>
        /// Main Probe Object. It contains probe information and communication protocol between the probe.
        /// </summary>
        private MainProbe _probe = new MainProbe();
        
        /// <summary>
        /// Window Settings Object.
        /// </summary>
        private WindowSettings windowSettings = new WindowSettings();
        
        /// <summary>
        /// Window Error Object.
        /// </summary>
        private WindowError windowErrors = new WindowError();

        /// <summary>
        /// Command to open settings window.
        /// </summary>
        public ICommand Button_OpenSettings { get; set; }
        
        /// <summary>
        /// Command to open errors window.
        /// </summary>
        public ICommand Button_OpenErrors { get; set; }

        /// <summary>
        /// Constructor. Initializes all the ViewModels and Timer.Sets up the mediator for error windows.
        /// </summary>
        public MainViewModel()
        {
            // All tabs and the comms toolbar are given the same MainProbe instance, so a
            // connection or access change made in one is seen by all of them.
            CommsToolbar = new CommsViewModel(_probe);
            
            Tabs = new ObservableCollection<Object>();
            
            Tabs.Add(new HomeViewModel(_probe));
            Tabs.Add(new ConfigViewModel(_probe));
            Tabs.Add(new MeasurementsViewModel(_probe));
            Tabs.Add(new DiagnosticsViewModel(_probe));
            Tabs.Add(new FirmwareUpdateViewModel(_probe));
            
            Button_OpenSettings = new RelayCommand(OpenSettingsWindow, ButtonIsEnabled);
            Button_OpenErrors = new RelayCommand(OpenErrorsWindow, ButtonIsEnabled);
            
            // DispatcherTimer ticks on the UI thread, so the Tick handler can set Time without
            // marshalling. Render priority keeps the clock ticking while the UI is busy.
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += TimerElapsed;
            _timer.Start();

            // The error view model is created once and reattached to each new error window, so its
            // content lasts across closing and reopening.
            ErrorVM = new ErrorViewModel();
            windowErrors.AttachViewModel(ErrorVM);
            
            // Other parts of the program can raise the error window by name through the mediator
            // without holding a reference to this class.
            Mediator.Subscribe("ShowErrorsWindow", ShowErrorsWindow);
        }

        /// <summary>
        /// Used to determine if a button on the GUI is active.
        /// </summary>
        /// <returns>Returns Boolean. True if it enabled.</returns>
        private Boolean ButtonIsEnabled()
        {
            return true;
        }
        
        /// <summary>
        /// Opens the settings windows and sets all the program settings.
        /// </summary>
        private void OpenSettingsWindow()
        {
            // The window service is set on first use to the one WindowSettings instance, so later
            // opens reuse the same object.
            if (windowServiceSettings == null)
            {
                this.windowServiceSettings = this.windowSettings;
            }
            
            windowServiceSettings.CreateWindow();
        }

        /// <summary>
        /// Opens the error window. It is used to present the error of the probes in a table format.
        /// </summary>
        private void OpenErrorsWindow()
        {
            if (windowServiceErrors == null)
            {
                this.windowServiceErrors = this.windowErrors;
            }

            // After the error view has been destroyed, the view model must be attached again
            // before CreateWindow. Otherwise the new window has no data.
            if (windowErrors.ViewDestroyed)
            {
                windowErrors.AttachViewModel(ErrorVM);
            }
            
            windowServiceErrors.CreateWindow();
        }
        
        /// <summary>
        /// Mediator used to show the errors window of the probe. Is used as a listener for a call to show the error
        /// window.
        /// </summary>
        /// <param name="_dict">
        /// Dictionary of arguments. Used by the mediator but not in this instance.
        /// </param>
        private void ShowErrorsWindow(object _dict)
        {
            if (windowServiceErrors == null)
            {
                this.windowServiceErrors = this.windowErrors;
            }
            
            // Check if window is already opened
            if (windowErrors.WindowOpen == true)
            {
                // An error window that is already open is brought forward instead of being created
                // again, so only one copy is shown.
                windowServiceErrors.ShowWindow();
            }
            else
            {
                if (windowErrors.ViewDestroyed)
                {
                    windowErrors.AttachViewModel(ErrorVM);
                }
                
                windowServiceErrors.CreateWindow();
            }
        }
        
        // Timer Methods
        
        /// <summary>
        /// Timer Elapsed function. Used to update the clock.
        /// </summary>
        /// <param name="sender">Sender object. Not used.</param>
        /// <param name="args">Timer Args. Not used.</param>
        public void TimerElapsed(Object sender, EventArgs args)
        {
            // The time is formatted with the culture of the installed operating system UI, not the
            // thread's current culture. Because the setter ignores equal values, unchanged text
            // raises no notification.
            Time = System.DateTime.Now.ToString(new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InstalledUICulture.Name));
        }
    }
}
