/*
 * Backs the configuration view for a probe reached through MainProbe. It holds the choice lists
 * and current selections for four tabs (names, Modbus serial settings, velocity measurement and
 * production), reads the selected tab's registers from the device and writes back only the ones
 * that changed. Load and Save send Modbus read and write requests through the Mediator
 * "ModbusCommsTx" message, setting Probe.Status to COMMUNICATING before the work and to CONNECTED
 * after it. ConfigViewModelUpdateGUI, subscribed to a mediator message, then fills the selections
 * from the probe's ModbusMemory. Save turns each selected string into a register value from its
 * position in its choice list, with fixed offsets for some, and ConfigViewModelUpdateGUI applies
 * the reverse mapping, so list order and offsets must stay matched. When the process is named
 * "Manager", production features read MUI records from a database, fill production fields from
 * them and open a production window after a save.
 */
using System;
using System.Collections.Generic;
using Manager.Models;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using Manager.Properties;
using CommunityToolkit.Mvvm.Input;
using Manager.Operations;
using System.Linq;
using Manager.Resources.Languages;

namespace Manager.ViewModels
{
    /// <summary>
    /// View Model for Configuration View.
    /// </summary>
    public class ConfigViewModel : ViewModelBase
    {
        /// <summary>
        /// Index of the Modbus tab. Load and Save index their per-tab register lists with
        /// SelectedTab, and a changed save on this tab reboots and disconnects the device.
        /// </summary>
        private const int MODBUS_TAB = 1;
        /// <summary>
        /// Index of the production tab. It is the last entry in Load's and Save's register lists,
        /// and it is active only when the process is named "Manager".
        /// </summary>
        private const int PRODUCTION_TAB = 3;
        #region Private Variables
        /// <summary>
        /// Key of the chosen database record as a decimal string. An empty string or null means no
        /// record is selected.
        /// </summary>
        private string _selected_mainstream_ui;
        private string _database_path;
        private string _selected_device_locale;
        private string _mfr_date;
        private string _pcb_version;
        private string _mfr_serial_number;
        private string _encryption_key;
        private string _build_date;
        private string _fw_version;
        private string _device_serial_number;
        private string _device_locale;
        private string _device_name;
        private string _app_name;
        private bool _intrinsic_safety_status;
        /// <summary>
        /// The choice lists below are filled once in the constructor. A selection's position in its
        /// list is what Save writes to the device, so reordering a list changes the values stored.
        /// </summary>
        private ObservableCollection<string> _baud_rates;
        private ObservableCollection<string> _stop_bits;
        private ObservableCollection<string> _parity;
        private ObservableCollection<string> _data_bits;
        private ObservableCollection<string> _modbus_address;
        /// <summary>
        /// Selections are kept as the displayed strings. Save looks them up with GetParameterIndex,
        /// and a string not in the list makes Save skip that register.
        /// </summary>
        private string _selected_baud_rates;
        private string _selected_stop_bits;
        private string _selected_parity;
        private string _selected_data_bits;
        private string _selected_modbus_address;
        private ObservableCollection<string> _measurement_intervals;
        private ObservableCollection<string> _measurement_times;
        private ObservableCollection<string> _measurement_limits;
        private ObservableCollection<string> _signal_quality_cut_off;
        private ObservableCollection<string> _fail_holdoff_count;
        private ObservableCollection<string> _mams_cycle_count;
        private ObservableCollection<string> _noise_suppression;
        private string _selected_measurement_intervals;
        private string _selected_measurement_times;
        private string _selected_measurement_limits;
        private string _selected_signal_quality_cut_off;
        private string _selected_fail_holdoff_count;
        private string _selected_mams_cycle_count;
        private string _selected_noise_suppression;
        private bool _direction_reversal;
        private bool _bidirection_velocity;
        private bool _histogram_averaging;
        /// <summary>
        /// Probe shared with the rest of the application. Its Status, Access level, ActiveError and
        /// ModbusMemory drive every read, write and visibility decision here.
        /// </summary>
        private MainProbe _probe;
        /// <summary>
        /// Created with the view model and reused for every save. Save refuses to proceed on the
        /// production tab while this window is still open.
        /// </summary>
        private WindowProduction windowProduction = new WindowProduction();
        /// <summary>
        /// Current tab index. It must stay within 0–3 because Load and Save index four-entry lists
        /// with it.
        /// </summary>
        private int _selectedTab;
        /// <summary>
        /// Set to windowProduction when the production window is opened, and used only to create
        /// that window.
        /// </summary>
        private IWindowService windowServiceProduction;
        #endregion Private Variables
        #region Public Properties

        /// Gets & sets the View title.
        /// </summary>
        public string TabTitle { get; protected set; }

        /// <summary>
        /// Gets & sets the IsEnabled property, used for dynamic enabling and disabling of configuration tab.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // Returns true only while the probe is CONNECTED. Load and Save switch the probe
                // to COMMUNICATING while they run, which disables the tab until they publish
                // ConfigViewModelUpdateGUI to raise this property again.
                if(Probe.Status == MainProbe.State.CONNECTED)
                {
                    return true;
                }else return false;
            }
        }

        /*
         * Gets & sets the selected tab on the configuration page.
         * @param   value       int variable containing selected tab index.
         */
        public int SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            set
            {
                // Load and Save read this value at the moment they start. DefaultProbe sets it
                // before each Save to choose which tab's registers are written.
                _selectedTab = value;
                NotifyPropertyChanged("SelectedTab");
            }
        }

        /// Gets & sets the commonly used configuration buttons.
        public AsyncRelayCommand Button_Load { get; set; }
        public AsyncRelayCommand Button_Save { get; set; }
        public AsyncRelayCommand Button_ChangeDatabase { get; set; }
        public AsyncRelayCommand Button_DefaultProbe { get; set; }
        public AsyncRelayCommand Button_DefaultVelocity { get; set; }

        /// Gets & sets the configurable comboboxes on production configuration tab.
        public ObservableCollection<string> AvailableMUIs { get; set; }
        /// <summary>
        /// Created only in the "Manager" process. The position of a locale in this list is the
        /// Device_Locale value written and read back.
        /// </summary>
        public ObservableCollection<string> Locale { get; set; }

        /// Gets & sets the device information on hardware info tab.
        public string DatabasePath
        {
            get
            {
                return _database_path;
            }
            set
            {
                // Shows the database file in use. It is set from settings at start-up and after a
                // successful ChangeDatabase.
                _database_path = value;
                NotifyPropertyChanged("DatabasePath");
            }
        }
        public string DeviceName
        {
            get
            {
                return _device_name;
            }
            set
            {
                _device_name = value;
                NotifyPropertyChanged("DeviceName");
            }
        }
        public string AppName
        {
            get
            {
                return _app_name;
            }
            set
            {
                _app_name = value;
                NotifyPropertyChanged("AppName");
            }
        }
        public bool IntrinsicSafetyStatus
        {
            get
            {
                return _intrinsic_safety_status;
            }
            set
            {
                _intrinsic_safety_status = value;
                NotifyPropertyChanged("IntrinsicSafetyStatus");
            }
        }

        /// Gets & sets the configurable comboboxes on modbus tab.
        public ObservableCollection<string> BaudRates
        {
            // The setters of these choice lists raise no change notification, so replacing a list
            // after binding would not refresh the view.
            get
            {
                return _baud_rates;
            }
            set
            {
                _baud_rates = value;
            }
        }
        public ObservableCollection<string> StopBits
        {
            get
            {
                return _stop_bits;
            }
            set
            {
                _stop_bits = value;
            }
        }
        public ObservableCollection<string> Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }
        public ObservableCollection<string> DataBits
        {
            get
            {
                return _data_bits;
            }
            set
            {
                _data_bits = value;
            }
        }
        public ObservableCollection<string> ModbusAddress
        {
            get
            {
                return _modbus_address;
            }
            set
            {
                _modbus_address = value;
            }
        }
        /// <summary>
        /// Written to the device as its position in BaudRates, so "9600" is stored as 2.
        /// ConfigViewModelUpdateGUI maps the stored value back with BaudRates[value].
        /// </summary>
        public string SelectedBaudRate
        {
            get
            {
                return _selected_baud_rates;
            }
            set
            {
                _selected_baud_rates = value;
                NotifyPropertyChanged("SelectedBaudRate");
            }
        }
        public string SelectedStopBit
        {
            get
            {
                return _selected_stop_bits;
            }
            set
            {
                _selected_stop_bits = value;
                NotifyPropertyChanged("SelectedStopBit");
            }
        }
        public string SelectedParity
        {
            get
            {
                return _selected_parity;
            }
            set
            {
                _selected_parity = value;
                NotifyPropertyChanged("SelectedParity");
                // Parity also drives the stop-bit selection: no parity selects two stop bits, and
                // odd or even parity selects one. Null or any other string leaves the stop bit
                // unchanged.
                if (_selected_parity == Language.None)
                {
                    // StopBits[1] is "2".
                    SelectedStopBit = StopBits[1];
                    NotifyPropertyChanged("SelectedStopBit");
                    NotifyPropertyChanged("ComboBoxStopBits");
                }
                else if ((_selected_parity == Language.Odd) || (_selected_parity == Language.Even))
                {
                    // StopBits is null until the constructor assigns it, and this branch does
                    // nothing while it is null.
                    if (StopBits != null)
                    {
                        // StopBits[0] is "1".
                        SelectedStopBit = StopBits[0];
                        NotifyPropertyChanged("SelectedStopBit");
                        NotifyPropertyChanged("ComboBoxStopBits");
                    }
                }
            }
        }
        public string SelectedDataBits
        {
            get
            {
                return _selected_data_bits;
            }
            set
            {
                _selected_data_bits = value;
                NotifyPropertyChanged("SelectedDataBits");
            }
        }
        /// <summary>
        /// Unlike the other selections, Save parses this string as the address number itself ("17"
        /// is written as 17), not as a list position.
        /// </summary>
        public string SelectedModbusAddress
        {
            get
            {
                return _selected_modbus_address;
            }
            set
            {
                _selected_modbus_address = value;
                NotifyPropertyChanged("SelectedModbusAddress");
            }
        }

        /// Gets & sets the configurable comboboxes on measurement tab.
        public ObservableCollection<string> MeasurementIntervals
        {
            get
            {
                return _measurement_intervals;
            }
            set
            {
                _measurement_intervals = value;
            }
        }
        public ObservableCollection<string> MeasurementTimes
        {
            get
            {
                return _measurement_times;
            }
            set
            {
                _measurement_times = value;
            }
        }
        public ObservableCollection<string> MeasurementLimit
        {
            get
            {
                return _measurement_limits;
            }
            set
            {
                _measurement_limits = value;
            }
        }
        public ObservableCollection<string> MAMSCycleCount
        {
            get
            {
                return _mams_cycle_count;
            }
            set
            {
                _mams_cycle_count = value;
            }
        }
        public ObservableCollection<string> NoiseSuppression
        {
            get
            {
                return _noise_suppression;
            }
            set
            {
                _noise_suppression = value;
            }
        }
        public ObservableCollection<string> SignalQualityCutOff
        {
            get
            {
                return _signal_quality_cut_off;
            }
            set
            {
                _signal_quality_cut_off = value;
            }
        }
        public ObservableCollection<string> FailHoldOffCount
        {
            get
            {
                return _fail_holdoff_count;
            }
            set
            {
                _fail_holdoff_count = value;
            }
        }
        /// <summary>
        /// Written as its list position, so OnDemand is 0 and "30 seconds" is 2.
        /// </summary>
        public string SelectedMeasurementIntervals
        {
            get
            {
                return _selected_measurement_intervals;
            }
            set
            {
                _selected_measurement_intervals = value;
                NotifyPropertyChanged("SelectedMeasurementIntervals");
            }
        }
        /// <summary>
        /// Written as its list position plus one, so "1 second" is stored as 1 and "10 seconds" as
        /// 10.
        /// </summary>
        public string SelectedMeasurementTimes
        {
            get
            {
                return _selected_measurement_times;
            }
            set
            {
                _selected_measurement_times = value;
                NotifyPropertyChanged("SelectedMeasurementTimes");
            }
        }
        public string SelectedMeasurementLimit
        {
            get
            {
                return _selected_measurement_limits;
            }
            set
            {
                _selected_measurement_limits = value;
                NotifyPropertyChanged("SelectedMeasurementLimit");
            }
        }
        public string SelectedMAMSCycleCount
        {
            get
            {
                return _selected_mams_cycle_count;
            }
            set
            {
                _selected_mams_cycle_count = value;
                NotifyPropertyChanged("SelectedMAMSCycleCount");
            }
        }
        public string SelectedNoiseSuppression
        {
            get
            {
                return _selected_noise_suppression;
            }
            set
            {
                _selected_noise_suppression = value;
                NotifyPropertyChanged("SelectedNoiseSuppression");
            }
        }
        public string SelectedSignalQualityCutOff
        {
            get
            {
                return _selected_signal_quality_cut_off;
            }
            set
            {
                _selected_signal_quality_cut_off = value;
                NotifyPropertyChanged("SelectedSignalQualityCutOff");
            }
        }
        public string SelectedFailHoldOffCount
        {
            get
            {
                return _selected_fail_holdoff_count;
            }
            set
            {
                _selected_fail_holdoff_count = value;
                NotifyPropertyChanged("SelectedFailHoldOffCount");
            }
        }
        /// <summary>
        /// Save writes this flag as 1 or 0, and ConfigViewModelUpdateGUI sets it to true only when
        /// the stored value is exactly 1.
        /// </summary>
        public bool DirectionReversal
        {
            get
            {
                return _direction_reversal;
            }
            set
            {
                _direction_reversal = value;
                NotifyPropertyChanged("DirectionReversal");
            }
        }
        public bool BidirectionVelocity
        {
            get
            {
                return _bidirection_velocity;
            }
            set
            {
                _bidirection_velocity = value;
                NotifyPropertyChanged("BidirectionVelocity");
            }
        }
        public bool HistogramAveraging
        {
            get
            {
                return _histogram_averaging;
            }
            set
            {
                _histogram_averaging = value;
                NotifyPropertyChanged("HistogramAveraging");
            }
        }

        /// Gets & sets the IsVisible propeties for production mode / default mode.
        public System.Windows.Visibility ProductionMode
        {
            get
            {
                // Production controls are shown only at PRODUCTION access. Hidden, unlike
                // Collapsed, keeps their layout space when they are not shown.
                if(Probe.Access == AccessLevels.PRODUCTION)
                {
                    return Visibility.Visible;
                }
                else return Visibility.Hidden;
            }
        }
        public string SelectedMainstreamUI
        {
            get
            {
                return _selected_mainstream_ui;
            }
            set
            {
                _selected_mainstream_ui = value;
                // Clearing the selection blanks every production field, which is how UpdateMUI
                // resets the form.
                if((_selected_mainstream_ui == "") || SelectedMainstreamUI == null)
                {
                    MfrDate = "";
                    PCBVersion = "";
                    MfrSerialNumber = "";
                    EncryptionKey = "";
                    BuildDate = "";
                    FWVersion = "";
                    DeviceSerialNumber = "";
                    DeviceLocale = "";
                }
                else{
                    // The MUI string is parsed as decimal here; int.Parse throws on text that is
                    // not a decimal integer. The record is a dynamic row indexed by
                    // Database.Index.
                    dynamic _object = ProductionDB.product_db[int.Parse(_selected_mainstream_ui)];
                    // The record's date value is formatted day first, so a manufacture date of 5
                    // March 2021 is shown as 05/03/2021.
                    MfrDate = _object[(int)Database.Index.MFR_DATE].ToString("dd/MM/yyyy");
                    PCBVersion = _object[(int)Database.Index.HW_REV].ToString();
                    MfrSerialNumber = _object[(int)Database.Index.MFR_SERIAL_NO].ToString();
                    // Fields that come from the device are cleared when a new record is picked.
                    // They are filled again only after a save on the production tab reloads them.
                    // EncryptionKey is left as it was in this branch.
                    BuildDate = "";
                    FWVersion = "";
                    DeviceSerialNumber = "";
                    DeviceLocale = "";
                }
                // Raised after the dependent fields so the view sees the new key only once those
                // fields hold matching values.
                NotifyPropertyChanged("SelectedMainstreamUI");
            }
        }
        public string SelectedLocale
        {
            get
            {
                return _selected_device_locale;
            }
            set
            {
                _selected_device_locale = value;
                NotifyPropertyChanged("SelectedLocale");
            }
        }
        public string MfrDate
        {
            get
            {
                return _mfr_date;
            }
            set
            {
                _mfr_date = value;
                NotifyPropertyChanged("MfrDate");
            }
        }
        public string PCBVersion
        {
            get
            {
                return _pcb_version;
            }
            set
            {
                _pcb_version = value;
                NotifyPropertyChanged("PCBVersion");
            }
        }
        public string MfrSerialNumber
        {
            get
            {
                return _mfr_serial_number;
            }
            set
            {
                _mfr_serial_number = value;
                NotifyPropertyChanged("MfrSerialNumber");
            }
        }
        public string EncryptionKey
        {
            get
            {
                return _encryption_key;
            }
            set
            {
                _encryption_key = value;
                NotifyPropertyChanged("EncryptionKey");
            }
        }
        public string BuildDate
        {
            get
            {
                return _build_date;
            }
            set
            {
                _build_date = value;
                NotifyPropertyChanged("BuildDate");
            }
        }
        public string FWVersion
        {
            get
            {
                return _fw_version;
            }
            set
            {
                _fw_version = value;
                NotifyPropertyChanged("FWVersion");
            }
        }
        public string DeviceSerialNumber
        {
            get
            {
                return _device_serial_number;
            }
            set
            {
                _device_serial_number = value;
                NotifyPropertyChanged("DeviceSerialNumber");
            }
        }
        public string DeviceLocale
        {
            get
            {
                return _device_locale;
            }
            set
            {
                _device_locale = value;
                NotifyPropertyChanged("DeviceLocale");
            }
        }
        /// <summary>
        /// Created only in the "Manager" process and null otherwise. Save checks for null before
        /// using it.
        /// </summary>
        public Database ProductionDB {get; set; }
        /// <summary>
        /// Gets & sets the Device structure.
        /// </summary>
        public MainProbe Probe
        {
            get
            {
                return _probe;
            }
            set
            {
                _probe = value;
                NotifyPropertyChanged("Probe");
            }
        }
        public Visibility DefaultVisible
        {
            get
            {
                // Compares enum values, so it relies on AccessLevels being declared in ascending
                // order of privilege; SERVICE and every level declared after it show these
                // controls.
                if (Probe.Access >= AccessLevels.SERVICE)
                {
                    return Visibility.Visible;
                }
                else return Visibility.Hidden;
            }
        }
        public ProductionViewModel ProductionVM { get; set; }     
        #endregion Public Properties

        /// <summary>
        /// The constructor stores the probe without notification, builds every choice list and
        /// command, and subscribes to two mediator messages. Production state is set up only when
        /// the process is named "Manager".
        /// </summary>
        public ConfigViewModel(MainProbe a_probe)
        {
            TabTitle = Language.Configuration;
            _probe = a_probe;

            // The production database, locale list and production window exist only in this
            // process. Other code paths repeat this process-name check before touching them.
            if (Process.GetCurrentProcess().ProcessName == "Manager")
            {
                DatabasePath = Settings.Default.productionDB;
                ProductionDB = new Database();
                // Database.Load returning 0 is treated as success. On failure AvailableMUIs stays
                // null and no MUI can be selected.
                if (ProductionDB.Load(Settings.Default.productionDB) == 0) //this should be localised to the database selection button
                {
                    //Configure the available MUIs based on the current selction of databases.
                    AvailableMUIs = new ObservableCollection<string>();
                    // The record keys become the selectable MUIs as decimal strings, matching the
                    // int.Parse used by SelectedMainstreamUI.
                    foreach (int item in ProductionDB.product_db.Keys)
                    {
                        var _process = ProductionDB.product_db[item][(int)Database.Index.UPDATE_HISTORY];
                        // Records whose UPDATE_HISTORY field is -1 or 1 are left out of the list;
                        // every other value keeps the record selectable.
                        if ((_process == -1) || (_process == 1))
                        {
                            continue;
                        }
                        AvailableMUIs.Add(item.ToString());
                    }
                }
                // The order of this list is the encoding: "UK" is written as 0 and "PT" as 7, and
                // ConfigViewModelUpdateGUI reads the value back with Locale[value].
                Locale = new ObservableCollection<string>() { 
                    "UK",
                    "IT",
                    "CL",
                    "JP",
                    "ES",
                    "US",
                    "KR",
                    "PT"
                };
                // A locale is preselected so that Save's null-locale check passes unless the view
                // clears the selection.
                SelectedLocale = Locale[0];
                ProductionVM = new ProductionViewModel();
                // The production view model is attached once here. OpenProductionWindow attaches
                // it again only after the window's view has been destroyed.
                windowProduction.AttachViewModel(ProductionVM);
            }

            //Configurable Comboboxes on Modbus Tab
            BaudRates = new ObservableCollection<string>() { "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
            // Save stores stop bits as the position plus one, so "1" is written as 1 and "2" as 2.
            StopBits = new ObservableCollection<string>() { "1", "2" };
            // Parity is stored as its position: None is 0, Odd is 1 and Even is 2. The
            // SelectedParity setter compares against these same resource strings.
            Parity = new ObservableCollection<string>() { Language.None, Language.Odd, Language.Even };
            // Only one data-bit choice exists. Save writes its position plus 8, so "8" is stored
            // as 8.
            DataBits = new ObservableCollection<string>() { "8" };
            ModbusAddress = new ObservableCollection<string>();
            // Offers addresses 1 to 247, the range of individual device addresses allowed by the
            // Modbus protocol.
            for(int i = 1; i <= 247; ++i)
            {
                ModbusAddress.Add(i.ToString());
            }

            //Configurable Comboboxes on Velocity Tab
            MAMSCycleCount = new ObservableCollection<string>() { Language.MAMS_Off, Language.LowLimit, Language.MediumLimit, Language.HighLimit };
            // Position 0 is OnDemand, and the timed intervals follow in ascending order.
            MeasurementIntervals = new ObservableCollection<string>() { Language.OnDemand, 
                "15 " + Language.UoM_Seconds, 
                "30 " + Language.UoM_Seconds, 
                "1 " + Language.UoM_Minute, 
                "2 " + Language.UoM_Minutes, 
                "5 " + Language.UoM_Minutes, 
                "10 " + Language.UoM_Minutes, 
                "15 " + Language.UoM_Minutes, 
                "20 " + Language.UoM_Minutes, 
                "30 " + Language.UoM_Minutes, 
                "60 " + Language.UoM_Minutes };
            // Ten entries, matching the 1–10 range that ConfigViewModelUpdateGUI accepts for
            // Measurement_Time.
            MeasurementTimes = new ObservableCollection<string>() { "1 " + Language.UoM_Second, 
                "2 " + Language.UoM_Seconds, 
                "3 " + Language.UoM_Seconds, 
                "4 " + Language.UoM_Seconds, 
                "5 " + Language.UoM_Seconds, 
                "6 " + Language.UoM_Seconds, 
                "7 " + Language.UoM_Seconds, 
                "8 " + Language.UoM_Seconds, 
                "9 " + Language.UoM_Seconds, 
                "10 " + Language.UoM_Seconds };
            // Listed from Off through high to low. Save writes none of the registers it reads into
            // this choice.
            MeasurementLimit = new ObservableCollection<string>() { Language.Off, 
                Language.HighLimit, 
                Language.MediumLimit, 
                Language.LowLimit };
            // Stored as position: Low is 0, Medium 1 and High 2.
            NoiseSuppression = new ObservableCollection<string>() { Language.Low, 
                Language.Medium, 
                Language.High };
            // Stored as position, so "10%" is 0 and "25%" is 3.
            SignalQualityCutOff = new ObservableCollection<string>() { "10%", "15%", "20%", "25%" };
            // Here the position equals the shown count, so "2" is stored as 2.
            FailHoldOffCount = new ObservableCollection<string>() { "0", "1", "2", "3", "4", "5" };
            // Each button runs one of the async methods below through an AsyncRelayCommand.
            Button_Load = new AsyncRelayCommand(Load);
            Button_Save = new AsyncRelayCommand(Save);
            Button_ChangeDatabase = new AsyncRelayCommand(ChangeDatabase);
            Button_DefaultProbe = new AsyncRelayCommand(DefaultProbe);
            Button_DefaultVelocity = new AsyncRelayCommand(DefaultVelocity);
            //Subscribe to Messages
            Mediator.Subscribe("ConfigViewModelUpdateGUI", ConfigViewModelUpdateGUI);
            // Other view models and this class publish these two messages. A refresh with
            // UpdateOptions false only re-raises Probe and IsEnabled, while a refresh with no
            // argument or with true reloads every selection.
            Mediator.Subscribe("UpdateMUI", UpdateMUI);
        }
        /// <summary>
        /// Lets the user pick a new database file. The path is written to settings only after the
        /// file loads successfully.
        /// </summary>
        private async Task ChangeDatabase()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                // A failed load returns before the settings change, so the stored path stays as it
                // was; what ProductionDB holds after the failed load depends on Database.Load.
                if (ProductionDB.Load(dlg.FileName) != 0)
                {
                    Trace.WriteLine("Failed to load database.");
                    MessageBox.Show("Failed to load database.");
                    return;
                }
                MessageBox.Show("Changed database filepath.");
                // The new path is saved only after a successful load, so the next start-up and
                // UpdateMUI reload this file.
                Settings.Default.productionDB = dlg.FileName;
                DatabasePath = dlg.FileName;
                Settings.Default.Save();
            }
        }
        // Load from device.
        private async Task Load()
        {
            Trace.WriteLine($"Load! {SelectedTab}");
            // Row N holds the registers read for tab N. Its order matches Save's rows except for
            // the production row.
            List<List<string>> _configuration_parameters = new List<List<string>>() {
                new List<string>() { "Application_Name","Device_Name"},
                new List<string>() { "Baud_Rate","Stop_Bits","Data_Bits","Parity","Modbus_Server_Address"},
                new List<string>() { "Measurement_Time","Measurement_Interval","Noise_Suppression","MAMS_Velocity","Velocity_Direction_Reversal","Bi_Directional_Velocity","Velocity_Signal_Quality_To_Fail","Velocity_Fail_Holdoff_Count","Histogram_Averaging"}, 
                new List<string>() { "Mainstream_Unique_Identifier","Hardware_Serial_Number", "Hardware_Manufacture_Date", "Hardware_Version", "Intrinsic_Safety_Status", "Firmware_Version", "Serial_Number", "Device_Locale"}
            };
            // Marks the probe busy and publishes UpdateOptions false, so only IsEnabled and Probe
            // refresh and the selections stay as they are while reading.
            Probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            // Only the current tab's registers are read. A SelectedTab outside 0–3 throws here
            // before any request is sent.
            foreach (string configuration in _configuration_parameters[SelectedTab])
            {
                Dictionary<string, object> _object = new Dictionary<string, object>() {
                    { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    { "Register",_probe.ModbusMemory.GetModbusRegisterInfo(configuration) },
                };
                // The publish runs on a worker thread and is awaited, so the UI thread stays free
                // while the comms layer handles each read in turn.
                await Task.Run(() => Mediator.Publish("ModbusCommsTx", _object));
                // A read that got no reply is logged, and the loop goes on to the next register
                // rather than stopping.
                if (Probe.MsgRxd == false)//Error in comms
                {
                    var _error_object = new Dictionary<string, string>() {
                        { "Source", "CommsToolbar" },
                        { "Object", "Probe" },
                        { "Error", Probe.ActiveError.ToString() },
                    };
                    Mediator.Publish("LogError", _error_object);
                }
            }
            // Status goes back to CONNECTED before the full refresh, because
            // ConfigViewModelUpdateGUI fills selections only while the probe is not DISCONNECTED.
            Probe.Status = MainProbe.State.CONNECTED;
            // The full refresh copies the values held in ModbusMemory into the selections on every
            // tab, not only the tab that was read.
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
            Mediator.Publish("CommsViewModelUpdateGUI", null);
        }
        // Save to device.
        private async Task Save()
        {
            Trace.WriteLine($"Save! {SelectedTab}");
            // This must stay in step with the tab indices. The production list here differs from
            // Load's: Load also reads back Firmware_Version, Hardware_Manufacture_Date and
            // Intrinsic_Safety_Status, which Save never writes.
            List<List<string>> _configuration_parameters = new List<List<string>>() {
                new List<string>() { "Application_Name","Device_Name"},
                new List<string>() { "Baud_Rate","Stop_Bits","Data_Bits","Parity","Modbus_Server_Address"},
                new List<string>() { "Measurement_Time","Measurement_Interval","Noise_Suppression","MAMS_Velocity","Velocity_Direction_Reversal","Bi_Directional_Velocity","Velocity_Signal_Quality_To_Fail","Velocity_Fail_Holdoff_Count","Histogram_Averaging"}, 
                new List<string>() { "Mainstream_Unique_Identifier","Hardware_Serial_Number", "Hardware_Version", "Serial_Number", "Device_Locale"}
            };
            // Holds the bytes for the current register. Each switch case replaces it, and cases
            // that find no valid selection skip the register with continue.
            var _payload = new byte[20];
            int _index = 0;
            // On the production tab in the "Manager" process this is replaced by the selected
            // database record, which the serial and hardware cases read.
            var _config = new dynamic[] { 1 };
            ModbusRegister _register;
            //Only save if the access level is above USER
            if (Probe.Access == AccessLevels.USER)
            {
                // USER access may not save anything. The error pop-up is raised before the probe
                // status is changed, so nothing needs restoring.
                Trace.WriteLine("Incorrect Access Level.");
                Dictionary<string, string> _error_object = new Dictionary<string, string>() {
                    { "Source", "Config" },
                    { "Object", "Probe" },
                    { "Error", "Incorrect Access Level. Please log into admin mode." },
                    { "PopUp", "True" },
                };
                Mediator.Publish("LogError", _error_object);
                return;
            }
            // Preconditions for a production save are checked in order: database, MUI, locale,
            // then a closed production window. Each failure returns before any register is
            // written.
            if ((SelectedTab == PRODUCTION_TAB) && (Process.GetCurrentProcess().ProcessName == "Manager"))
            {
                if(ProductionDB == null)
                {
                    // LogError also resets the status to CONNECTED and publishes refreshes to the
                    // other view models.
                    LogError("Database not selected.");
                    return;
                }
                if (string.IsNullOrEmpty(SelectedMainstreamUI))
                {
                    LogError("MUI not selected.");
                    return;
                }
                // Uses the same decimal key as the SelectedMainstreamUI setter to fetch the record
                // that the production cases read.
                _config = ProductionDB.product_db[Convert.ToInt32(SelectedMainstreamUI)];
                if (SelectedLocale == null)
                {
                    LogError("Locale not selected.");
                    return;
                }
                // The production window opened by the previous save must be closed first, because
                // OpenProductionWindow at the end of this save opens it again.
                if (windowProduction.WindowOpen == true)
                {
                    MessageBox.Show("The Database window hasn't been saved and closed from the last Save. Please do so and retry.");
                    return;
                }
                // The current time is encoded into the Unit_Manufacture_Date register and stored
                // into ModbusMemory.registers at a fixed slot. This happens before the write loop,
                // whose production list does not name that register.
                _register = _probe.ModbusMemory.GetModbusRegisterInfo("Unit_Manufacture_Date");
                _register.Value = DateTime.Now;
                _register.EncodeDatatype();
                Probe.ModbusMemory.registers[9] = _register;
            }
            // From here on, every early return first resets the status to CONNECTED and publishes
            // the full refresh, so the view is not left disabled.
            Probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            // _somethingChanged decides whether the device is reloaded or rebooted afterwards.
            // _loggedIn makes the access code be sent at most once per save.
            bool _somethingChanged = false;
            bool _loggedIn = false;
            // Each of the tab's registers is encoded and compared with the bytes last read from
            // the device, and only registers that differ are written.
            foreach (string configuration in _configuration_parameters[SelectedTab])
            {
                // The bytes as read from the probe, taken before a case's EncodeDatatype replaces
                // the register's ValueBuff with the payload.
                var _read = _probe.ModbusMemory.GetModbusRegisterValueBuff(configuration);
                switch (configuration)
                {
                    case "Device_Name":
                        // Text registers are resized to 32 bytes: shorter text is padded with zero
                        // bytes and longer text is cut off.
                        _payload = Encoding.ASCII.GetBytes(DeviceName);
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Application_Name":
                        _payload = Encoding.ASCII.GetBytes(AppName);
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Baud_Rate":
                        // BitConverter.GetBytes on an int gives four bytes in host order, which is
                        // the form compared against the bytes read back.
                        _index = GetParameterIndex(BaudRates, SelectedBaudRate);
                        if(_index == -1)
                        {
                            // An unmatched selection, such as null after a disconnect, leaves this
                            // register as it is on the device and moves on to the next one.
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Stop_Bits":
                        _index = GetParameterIndex(StopBits, SelectedStopBit);
                        if (_index == -1)
                        {
                            continue;
                        }
                        // Position 0 ("1") becomes 1 and position 1 ("2") becomes 2;
                        // ConfigViewModelUpdateGUI subtracts 1 again.
                        ++_index;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Data_Bits":
                        _index = GetParameterIndex(DataBits, SelectedDataBits);
                        if (_index == -1)
                        {
                            continue;
                        }
                        // Position 0 becomes 8. ConfigViewModelUpdateGUI reverses this with
                        // DataBits[value - 8].
                        _index += 8;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Parity":
                        // None, Odd and Even are written as 0, 1 and 2.
                        _index = GetParameterIndex(Parity, SelectedParity);
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Modbus_Server_Address":
                        // The address is parsed as a number rather than looked up in
                        // ModbusAddress, so "1" is written as 1. short.Parse throws on null or
                        // non-numeric text.
                        _index = short.Parse(SelectedModbusAddress);
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Measurement_Time":
                        // "1 second" at position 0 is written as 1, keeping the stored range 1–10
                        // that ConfigViewModelUpdateGUI checks.
                        _index = (GetParameterIndex(MeasurementTimes, SelectedMeasurementTimes));
                        Trace.WriteLine($"Measurement_Time: {_index}");
                        if (_index == -1)
                        {
                            continue;
                        }
                        ++_index;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Measurement_Interval":
                        // Written as position: OnDemand is 0 and "60 minutes" is 10.
                        _index = (GetParameterIndex(MeasurementIntervals, SelectedMeasurementIntervals));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Noise_Suppression":
                        // Written as position: Low 0, Medium 1, High 2.
                        _index = (GetParameterIndex(NoiseSuppression, SelectedNoiseSuppression));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "MAMS_Velocity":
                        // Written as position, so the first entry, the off setting, is 0.
                        _index = (GetParameterIndex(MAMSCycleCount, SelectedMAMSCycleCount));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Velocity_Direction_Reversal":
                        // Boolean settings are written as a four-byte integer 1 or 0.
                        if (DirectionReversal == true)
                        {
                            _index = 1;
                        }
                        else
                            _index = 0;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Histogram_Averaging":
                        if (HistogramAveraging == true)
                        {
                            _index = 1;
                        }
                        else
                            _index = 0;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Velocity_Signal_Quality_To_Fail":
                        // Written as position: "10%" is 0 and "25%" is 3.
                        _index = (GetParameterIndex(SignalQualityCutOff, SelectedSignalQualityCutOff));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Velocity_Fail_Holdoff_Count":
                        // Written as position, which here equals the count shown.
                        _index = (GetParameterIndex(FailHoldOffCount, SelectedFailHoldOffCount));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Bi_Directional_Velocity":
                        if (BidirectionVelocity == true)
                        {
                            _index = 1;
                        }
                        else
                            _index = 0;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Mainstream_Unique_Identifier":
                        // The MUI is parsed as hexadecimal here, so the key "42" is written as
                        // 0x42, which is 66.
                        _payload = BitConverter.GetBytes(int.Parse(SelectedMainstreamUI, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "Hardware_Serial_Number":
                        // The serial number comes from the selected database record rather than
                        // from a view field, and is padded or cut to 32 bytes like the other text
                        // registers.
                        _payload = Encoding.ASCII.GetBytes(_config[(int)Database.Index.MFR_SERIAL_NO].ToString());
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Hardware_Manufacture_Date":
                        // Encodes the record's manufacture date through the register's own
                        // datatype and sends the register's ValueBuff as the payload.
                        _register = _probe.ModbusMemory.GetModbusRegisterInfo("Hardware_Manufacture_Date");
                        _register.Value = _config[(int)Database.Index.MFR_DATE];
                        _register.EncodeDatatype();
                        _payload = _register.ValueBuff;
                        break;
                    case "Hardware_Version":
                        // The hardware revision is converted to a string and encoded by the
                        // register's datatype, which also sets the payload length.
                        _register = _probe.ModbusMemory.GetModbusRegisterInfo("Hardware_Version");
                        _register.Value = _config[(int)Database.Index.HW_REV].ToString();
                        _register.EncodeDatatype();
                        _payload = _register.ValueBuff;
                        break;
                    case "Intrinsic_Safety_Status":
                        if (IntrinsicSafetyStatus == true)
                        {
                            _index = 1;
                        }
                        else
                            _index = 0;
                        _payload = BitConverter.GetBytes(_index);
                        break;
                    case "Serial_Number":
                        // The prefix depends on intrinsic safety: MUI "42" gives "SN00042" when it
                        // is set and "MP00042" when it is not. PadLeft only pads, so longer MUIs
                        // keep all their digits.
                        if (IntrinsicSafetyStatus == true)
                        {
                            _payload = Encoding.ASCII.GetBytes("SN" + SelectedMainstreamUI.PadLeft(5, '0'));
                        }
                        else
                        {
                            _payload = Encoding.ASCII.GetBytes("MP" + SelectedMainstreamUI.PadLeft(5, '0'));
                        }
                        Array.Resize(ref _payload, 32);
                        break;
                    // Encodes the current time through the register's datatype. This case runs
                    // only if a tab's list names Unit_Manufacture_Date.
                    case "Unit_Manufacture_Date":
                        _register = _probe.ModbusMemory.GetModbusRegisterInfo("Unit_Manufacture_Date");
                        _register.Value = DateTime.Now;
                        _register.EncodeDatatype();
                        _payload = _register.ValueBuff;
                        break;
                    case "Device_Locale":
                        // Written as the locale's position in Locale, for example "JP" as 3.
                        _index = (GetParameterIndex(Locale, SelectedLocale));
                        if (_index == -1)
                        {
                            continue;
                        }
                        _payload = BitConverter.GetBytes(_index);
                        break;
                }
                Trace.WriteLine($"{configuration} - {_payload}");
                // The write request carries the register description and the encoded payload for
                // the comms layer.
                Dictionary<string, object> _object = new Dictionary<string, object>() {
                    { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo(configuration) },
                    { "Payload", _payload }
                };
                //If data to save is different to data on device only save this

                if (_read.SequenceEqual(_payload) == false)
                {
                    // The payload differs from the bytes read, so this register is written. The
                    // access check and login happen only for registers that actually changed.
                    _somethingChanged = true;
                    var register = _probe.ModbusMemory.GetModbusRegisterInfo(configuration);
                    // Each register carries its own minimum access level. A change that needs more
                    // than the current level stops the whole save, leaving any registers already
                    // written in place.
                    if (Probe.Access < register.AccessLevel)
                    {
                        Trace.WriteLine("Incorrect Access Level.");
                        Dictionary<string, string> _error_object = new Dictionary<string, string>() {
                            { "Source", "Config" },
                            { "Object", "Probe" },
                            { "Error", "Incorrect Access Level. Please log into Basic or Advanced mode." },
                            { "PopUp", "True" },
                        };
                        Mediator.Publish("LogError", _error_object);
                        Probe.Status = MainProbe.State.CONNECTED;
                        Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
                        Mediator.Publish("CommsViewModelUpdateGUI", null);
                        return;
                    }

                    //login if not already logged in
                    if (_loggedIn == false)
                    {
                        // The access code is sent before the first write only; later writes in the
                        // same save rely on that login.
                        _loggedIn = true;
                        await Task.Run(() => EnableAdminMode());
                    }

                    // The write is published on a worker thread and awaited, and ActiveError is
                    // checked afterwards to detect failure.
                    await Task.Run(() => Mediator.Publish("ModbusCommsTx", _object));
                    //log error if unsuccessful
                    if (_probe.ActiveError != MainProbe.ErrorCodes.NONE)
                    {
                        // The first failed write ends the save with a pop-up. Registers written
                        // before it are not rolled back.
                        Dictionary<string, string> _error_object = new Dictionary<string, string>() {
                            { "Source", "Config" },
                            { "Object", "Probe" },
                            { "Error", "Failed to program device. Please retry." },
                            { "PopUp", "True" },
                        };
                        Mediator.Publish("LogError", _error_object);
                        Probe.Status = MainProbe.State.CONNECTED;
                        Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
                        Mediator.Publish("CommsViewModelUpdateGUI", null);
                        return;
                    }
                }
            }
            // A changed Modbus save also stores the new serial settings locally so the application
            // can reconnect with them, then reboots the device.
            if ((SelectedTab == MODBUS_TAB) && (_somethingChanged == true))
            {
                try
                {
                    // Settings are parsed in this order. If one parse throws, the fields after it
                    // keep their old values.
                    Settings.Default.baudRate = Int32.Parse(SelectedBaudRate);
                    Settings.Default.databits = Int32.Parse(SelectedDataBits);
                    Settings.Default.parity = SelectedParity;
                    Settings.Default.stopBits = Int32.Parse(SelectedStopBit);
                    // The backing field holds the same value as SelectedModbusAddress; it is
                    // parsed as a decimal address.
                    Settings.Default.modbusAddress = Int32.Parse(_selected_modbus_address);
                    //Don't save new serial port, as it can be set by the serial port selection dropdown

                }
                catch (Exception)
                {
                    // The message names the baud rate, but a failure in any of the four
                    // Int32.Parse calls in the block above ends here.
                    Trace.WriteLine("Failed to parse baud rate to an int.");
                }
                // Settings are saved even when a parse failed, keeping whatever fields were
                // assigned before the failure.
                Settings.Default.Save();
                //Reboot the device
                Dictionary<string, object> _object = new Dictionary<string, object>() {
                    { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Reboot_Product") },
                    { "Payload", BitConverter.GetBytes(1) }
                };
                // Writing 1 to Reboot_Product is sent without awaiting and without checking
                // ActiveError; the forced disconnect follows immediately.
                Mediator.Publish("ModbusCommsTx", _object);
                //disconnect
                Mediator.Publish("ForceDisconnect", _object);
                // This branch does not set the status back to CONNECTED; the view refresh relies
                // on the state left by the disconnect.
                Mediator.Publish("CommsViewModelUpdateGUI", null);
            }
            else
            {
                if (_somethingChanged == true) //Refresh the data if the config has changed.
                {
                    // Reading the tab back after a change refreshes ModbusMemory and the view, and
                    // this reload fills the device fields that OpenProductionWindow sends.
                    await Task.Run(() => Load());
                }
                // Runs whether or not anything changed, re-enabling the tab after a save that
                // wrote nothing.
                Probe.Status = MainProbe.State.CONNECTED;
                Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
                Mediator.Publish("CommsViewModelUpdateGUI", null);
            }

            if ((SelectedTab == PRODUCTION_TAB) && (Process.GetCurrentProcess().ProcessName == "Manager"))
            {
                // After every production save that passed the checks, the production window opens
                // with the fields read back from the device.
                OpenProductionWindow();
            }
        }
        /// <summary>
        /// Sets the velocity defaults and saves them. Save acts on the current tab, so these
        /// registers are written only when tab 2 is selected.
        /// </summary>
        private async Task DefaultVelocity()
        {
            // Picks "30 seconds" (position 2) and "1 second" (written as 1).
            SelectedMeasurementIntervals = "30 " + Language.UoM_Seconds;
            SelectedMeasurementTimes = "1 " + Language.UoM_Second;
            SelectedMeasurementLimit = Language.HighLimit;
            // The first MAMS entry is position 0, the off setting.
            SelectedMAMSCycleCount = MAMSCycleCount[0];
            SelectedNoiseSuppression = Language.Medium;
            SelectedSignalQualityCutOff = "10%";
            SelectedFailHoldOffCount = "2";
            DirectionReversal = false;
            BidirectionVelocity = true;
            HistogramAveraging = false;
            // Awaiting Save keeps the button busy until the writes and the reload finish.
            await Save();
        }
        /// <summary>
        /// Saves three tabs in sequence by switching SelectedTab before each Save: names, then
        /// velocity, then Modbus.
        /// </summary>
        private async Task DefaultProbe()
        {
            // Tab 0 holds Application_Name and Device_Name.
            SelectedTab = 0;
            AppName = "Default";
            DeviceName = "Default";
            // Each Save is awaited so one tab's writes and reload finish before the next tab's
            // values are set.
            await Save();
            // Tab 2 is the velocity tab, so this list is written by the next Save.
            SelectedTab = 2;
            SelectedMeasurementIntervals = "30 " + Language.UoM_Seconds;
            SelectedMeasurementTimes = "1 " + Language.UoM_Second;
            SelectedMeasurementLimit = Language.HighLimit;
            SelectedMAMSCycleCount = MAMSCycleCount[0];
            SelectedNoiseSuppression = Language.Medium;
            SelectedSignalQualityCutOff = "10%";
            SelectedFailHoldOffCount = "2";
            DirectionReversal = false;
            BidirectionVelocity = true;
            HistogramAveraging = false;
            await Save();
            // Modbus is saved last. When anything changes, that Save reboots the device and forces
            // a disconnect.
            SelectedTab = MODBUS_TAB;
            // 19200 is position 3. Even parity is written as 2 and also sets the stop bit to "1"
            // through the SelectedParity setter.
            SelectedBaudRate = "19200";
            SelectedStopBit = "1";
            SelectedParity = Language.Even;
            SelectedDataBits = "8";
            SelectedModbusAddress = "1";
            await Save();
            // Switches the view to the production tab after all three saves.
            SelectedTab = PRODUCTION_TAB;
        }
        /// <summary>
        /// Mediator handler that copies register values from ModbusMemory into the selections.
        /// Probe and IsEnabled are raised on every call, even when the rest is skipped.
        /// </summary>
        public void ConfigViewModelUpdateGUI(object arg)
        {
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
            // A dictionary whose UpdateOptions is false stops after the status notifications,
            // which Load and Save use while busy. A null argument gives a full refresh.
            if ((arg != null) && (((Dictionary<string, bool>)arg)["UpdateOptions"]) == false)
            {
                return;
            }
            if (Probe.Status != MainProbe.State.DISCONNECTED)
            {
                // Registers for the Modbus and velocity tabs are refreshed on every call,
                // whichever tab is selected.
                List<string> _configuration_parameters = new List<string>() { "Measurement_Time", "Measurement_Interval", "Histogram_Averaging", "Noise_Suppression", "MAMS_Velocity", "Velocity_Direction_Reversal", "Bi_Directional_Velocity", "Baud_Rate", "Stop_Bits", "Data_Bits", "Parity", "Modbus_Server_Address", "Velocity_Signal_Quality_To_Fail", "Velocity_Fail_Holdoff_Count" };
                foreach (var configuration in _configuration_parameters)
                {
                    var _value = _probe.ModbusMemory.GetModbusRegisterValue(configuration);
                    if (_value != null)
                    {
                        // Every value in this list is cast to int, so each of these registers must
                        // decode to an integer.
                        int _val = (int)_value;
                        switch (configuration)
                        {
                            case "Measurement_Time":
                                // Stored values 1–10 select positions 0–9, undoing Save's +1. Any
                                // other value leaves the selection unchanged.
                                if ((_val > 0) && (_val <= 10))
                                {
                                    SelectedMeasurementTimes = MeasurementTimes[_val - 1];
                                }
                                break;
                            case "Measurement_Interval":
                                // The stored value is used directly as the position: 0 selects
                                // OnDemand and 2 selects "30 seconds".
                                SelectedMeasurementIntervals = MeasurementIntervals[_val];
                                break;
                            case "Velocity_Signal_Quality_To_Fail":
                                SelectedSignalQualityCutOff = SignalQualityCutOff[_val];
                                break;
                            case "Velocity_Fail_Holdoff_Count":
                                SelectedFailHoldOffCount = FailHoldOffCount[_val];
                                break;
                            case "Noise_Suppression":
                                SelectedNoiseSuppression = NoiseSuppression[_val];
                                break;
                            case "MAMS_Velocity":
                                // A value past the end of the list leaves the MAMS selection
                                // unchanged.
                                if (_val >= MAMSCycleCount.Count)
                                    break;
                                SelectedMAMSCycleCount = MAMSCycleCount[_val];
                                break;
                            case "Velocity_Direction_Reversal":
                                if (_val == 1)
                                    DirectionReversal = true;
                                else
                                    DirectionReversal = false;
                                break;
                            case "Bi_Directional_Velocity":
                                if (_val == 1)
                                    BidirectionVelocity = true;
                                else
                                    BidirectionVelocity = false;
                                break;
                            case "Histogram_Averaging":
                                if (_val == 1)
                                    HistogramAveraging = true;
                                else
                                    HistogramAveraging = false;
                                break;
                            case "Baud_Rate":
                                SelectedBaudRate = BaudRates[_val];
                                break;
                            case "Stop_Bits":
                                // Undoes Save's +1: a stored 1 selects "1" and a stored 2 selects
                                // "2".
                                SelectedStopBit = StopBits[_val - 1];
                                break;
                            case "Data_Bits":
                                // Undoes Save's +8: a stored 8 selects DataBits[0], which is "8".
                                SelectedDataBits = DataBits[_val - 8];
                                break;
                            case "Parity":
                                SelectedParity = Parity[_val];
                                break;
                            case "Modbus_Server_Address":
                                // The address is shown as the stored number itself, matching
                                // Save's parse of the address text.
                                SelectedModbusAddress = _val.ToString();
                                break;
                        }
                    }
                }
                // Production fields are refreshed only while the production tab is selected in the
                // "Manager" process.
                if ((SelectedTab == PRODUCTION_TAB) && (Process.GetCurrentProcess().ProcessName == "Manager"))
                {

                    List<string> _production_parameters = new List<string> { "Mainstream_Unique_Identifier", 
                        "Hardware_Serial_Number" , 
                        "Hardware_Manufacture_Date" , 
                        "Hardware_Version" , 
                        "Intrinsic_Safety_Status" , 
                        "Firmware_Version" , 
                        "Serial_Number" , 
                        "Unit_Manufacture_Date" , 
                        "Device_Locale"
                    };
                    foreach(var parameter in _production_parameters)
                    {
                        var _value = _probe.ModbusMemory.GetModbusRegisterValue(parameter);
                        if (_value != null)
                        {
                            switch (parameter)
                            {
                                case "Mainstream_Unique_Identifier":
                                    // continue jumps to the next parameter in the foreach, so the
                                    // MUI read from the device never overwrites the user's
                                    // database selection.
                                    continue;
                                case "Hardware_Serial_Number":
                                    // The register value is dynamic and is assigned straight to
                                    // string properties.
                                    MfrSerialNumber = _value;
                                    break;
                                case "Hardware_Manufacture_Date":
                                    // Dates are shown day first, the same format as the database
                                    // fields in SelectedMainstreamUI.
                                    MfrDate = _value.ToString("dd/MM/yyyy");
                                    break;
                                case "Hardware_Version":
                                    PCBVersion = _value;
                                    break;
                                case "Serial_Number":
                                    DeviceSerialNumber = _value;
                                    break;
                                case "Unit_Manufacture_Date":
                                    BuildDate = _value.ToString("dd/MM/yyyy");
                                    break;
                                case "Firmware_Version":
                                    FWVersion = _value;
                                    break;
                                case "Device_Locale":
                                    // The stored locale value indexes Locale, reversing Save's
                                    // GetParameterIndex, so 3 selects "JP".
                                    DeviceLocale = Locale[_value];
                                    break;
                            }
                        }
                    }
                }
                // Trim removes leading and trailing whitespace from the name text read back from
                // the device.
                DeviceName = ((string)_probe.ModbusMemory.GetModbusRegisterValue("Device_Name")).Trim();
                AppName = ((string)_probe.ModbusMemory.GetModbusRegisterValue("Application_Name")).Trim();

                //Convert to a boolean value to take into account visibilty vs borderline subtlties in HW13 and before.
                if (_probe.ModbusMemory.GetModbusRegisterValue("Intrinsic_Safety_Status") == 1)
                    IntrinsicSafetyStatus = true;
                else
                    IntrinsicSafetyStatus = false;
            }
            else
            {
                // When disconnected, selections are cleared to null or false, so the view shows no
                // device values. Save would skip list-based registers left in this state.
                SelectedMeasurementTimes = null;
                SelectedMeasurementIntervals = null;
                SelectedSignalQualityCutOff = null;
                SelectedFailHoldOffCount = null;
                SelectedNoiseSuppression = null;
                SelectedMAMSCycleCount = null;
                DirectionReversal = false;
                BidirectionVelocity = false;
                HistogramAveraging = false;
                SelectedBaudRate = null;
                SelectedStopBit = null;
                SelectedDataBits = null;
                // A null parity matches neither branch of its setter, so the stop bit cleared just
                // above stays null.
                SelectedParity = null;
                SelectedModbusAddress = null;                
                IntrinsicSafetyStatus = false;
                DeviceName = null;
                AppName = null;
            }
        }
        /// <summary>
        /// Linear search using string equality. It returns the first matching position, or -1 when
        /// the item is absent or null and the list holds no null.
        /// </summary>
        private int GetParameterIndex(ObservableCollection<string> a_list, string a_selected_item)
        {
            for (int i = 0; i < a_list.Count; ++i)
            {
                if (a_list[i] == a_selected_item)
                {
                    return i;
                }
            }
            // -1 is the value every Save case checks before continuing to the next register.
            return -1;
        }
        /// <summary>
        /// Opens the production window and sends it the device fields read back after the save,
        /// keyed by the current MUI.
        /// </summary>
        private void OpenProductionWindow()
        {
            windowServiceProduction = windowProduction;
            // A destroyed view needs the production view model attached again before a new window
            // is created.
            if (windowProduction.ViewDestroyed)
            {
                windowProduction.AttachViewModel(ProductionVM);
            }
            windowServiceProduction.CreateWindow();
            // SelectedMainstreamUI is already a string; Save has checked it is not empty before
            // this method runs.
            Dictionary<string, string> _object = new Dictionary<string, string>() {
                { "FWVersion", FWVersion },
                { "index", SelectedMainstreamUI.ToString() },
                { "BuildDate", BuildDate },
                { "Serial_Number", DeviceSerialNumber },
                { "DeviceLocale", DeviceLocale },
                { "PopUp", "True" },
            };
            // The production view model is expected to pick up these values through the
            // UpdateDatabase message.
            Mediator.Publish("UpdateDatabase", _object);
        }
        /// <summary>
        /// Mediator handler that reloads the database from the settings path and rebuilds the
        /// selectable MUIs with the same filter as the constructor.
        /// </summary>
        public void UpdateMUI(object a_dictionary)
        {
            // Uses the path in settings, not the dialog, so a database chosen through
            // ChangeDatabase is reloaded here.
            if (ProductionDB.Load(Settings.Default.productionDB) == 0) //this should be localised to the database selection button
            {
                //Configure the available MUIs based on the current selction of databases.
                AvailableMUIs = new ObservableCollection<string>();
                foreach (int item in ProductionDB.product_db.Keys)
                {
                    var _process = ProductionDB.product_db[item][(int)Database.Index.UPDATE_HISTORY];
                    if ((_process == -1) || (_process == 1))
                    {
                        continue;
                    }
                    AvailableMUIs.Add(item.ToString());
                }
            }
            // Clearing the selection also blanks every production field through the
            // SelectedMainstreamUI setter.
            SelectedMainstreamUI = "";
            // AvailableMUIs has a plain auto-property setter, so the new list reaches the view
            // only through this explicit notification.
            NotifyPropertyChanged("AvailableMUIs");
            NotifyPropertyChanged("SelectedMainstreamUI");
        }
        /// <summary>
        /// Reads the string four hex characters at a time and emits the second pair before the
        /// first, swapping the bytes of each 16-bit word: "12AB" gives {0xAB, 0x12}. The length is
        /// expected to be a multiple of four.
        /// </summary>
        private byte[] ConvertHexStringToArray(string a_hex_string)
        {
            List<byte> _buffer = new List<byte>();
            for (int i = 0; i < (a_hex_string.Length - 1); i += 4)
            {
                // Parses characters i+2 and i+3 as one byte; NumberStyles.HexNumber accepts upper
                // or lower case digits.
                _buffer.Add(byte.Parse("" + a_hex_string[i + 2] + a_hex_string[i + 3],
                        System.Globalization.NumberStyles.HexNumber));
                _buffer.Add(byte.Parse("" + a_hex_string[i] + a_hex_string[i + 1],
                        System.Globalization.NumberStyles.HexNumber));
            }
            return _buffer.ToArray();
        }
        /// <summary>
        /// Sends access code modbus message to the device. 
        /// </summary>
        private void EnableAdminMode()
        {
            // Picks a 16-bit hex access code according to the current access level, writes it to
            // Access_Code, then reads Access_Mode. Save runs this once on a worker thread before
            // its first write.
            byte[] arr;
            // The code is parsed from hex text into a short, so each code must fit in 16 bits.
            if (Probe.Access == AccessLevels.USER)
            {
                arr = BitConverter.GetBytes(short.Parse("0",
                        System.Globalization.NumberStyles.HexNumber));
            }
            else if (Probe.Access == AccessLevels.ADMIN)
            {
                arr = BitConverter.GetBytes(short.Parse("7856",
                        System.Globalization.NumberStyles.HexNumber));
            }
            else if(Probe.Access == AccessLevels.SERVICE)
            {
                arr = BitConverter.GetBytes(short.Parse("7856",
                        System.Globalization.NumberStyles.HexNumber));
            }
            else if (Probe.Access == AccessLevels.ENGINEER)
            {
                arr = BitConverter.GetBytes(short.Parse("3412",
                        System.Globalization.NumberStyles.HexNumber));
            }
            else if (Probe.Access == AccessLevels.PRODUCTION)
            {
                arr = BitConverter.GetBytes(short.Parse("3498",
                        System.Globalization.NumberStyles.HexNumber));
            }
            else
            {
                arr = BitConverter.GetBytes(short.Parse("7856",
                        System.Globalization.NumberStyles.HexNumber));
            }
            // BitConverter gives host byte order, little-endian on common Windows machines.
            // Reversing it puts the high byte first, the big-endian order Modbus uses for register
            // data.
            Array.Reverse(arr);

            Dictionary<string, object> _registers = new Dictionary<string, object>() {
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Access_Code")},
                { "Payload", arr },

            };
            // Both requests are published synchronously on the calling thread, so the Access_Mode
            // read is sent only after the Access_Code write has been handed off.
            Mediator.Publish("ModbusCommsTx", _registers);
            _registers = new Dictionary<string, object>() {
                    { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Access_Mode")},
                };
            // Reading Access_Mode back refreshes that register in ModbusMemory after the login.
            Mediator.Publish("ModbusCommsTx", _registers);
            
        }
        /// <summary>
        /// Shows an error pop-up, then returns the probe to CONNECTED and tells every view model to
        /// refresh.
        /// </summary>
        private void LogError(string a_error_msg)
        {
            // Dispatcher.Invoke runs the publish on the UI thread and blocks the caller until it
            // has finished.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var _error_object = new Dictionary<string, string>() {
                    { "Source", "CommsToolbar" },
                    { "Object", "Probe" },
                    { "Error", a_error_msg },
                    { "PopUp", "True" },
                };
                Mediator.Publish("LogError", _error_object);
                return;
            });
            // Resetting the status here re-enables the tab even when no request was sent, as in
            // Save's production checks.
            Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            // UpdateOptions false makes ConfigViewModelUpdateGUI refresh only Probe and IsEnabled,
            // leaving the user's unsaved selections in place.
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
            return;
        }
    }
}
