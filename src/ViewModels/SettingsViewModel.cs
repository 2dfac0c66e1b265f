/*
 * Lets the user choose the production database file and the serial-port baud rate, parity and stop
 * bits, and stores these choices in application settings. The constructor fills three option
 * lists, selects a default in each, then switches to the option whose text matches the stored
 * setting. ChangeProductDatabase accepts a file only if _db loads it without error. It then
 * records the path in settings without saving them. SaveSettings copies the three selections into
 * settings and calls Save, which also persists any database path chosen earlier.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Manager.Models;

namespace Manager.ViewModels
{
    class SettingsViewModel : ViewModelBase
    {
        private string _database_filepath;
        private ObservableCollection<ComPortOpt_BaudRate> _baud_rates;
        private ComPortOpt_BaudRate _selected_baud_rate;
        private ObservableCollection<ComPortOpt_Parity> _parities;
        private ComPortOpt_Parity _selected_parity;
        private ObservableCollection<ComPortOpt_StopBits> _stop_bits;
        private ComPortOpt_StopBits _selected_stop_bit;
        private string _com_port_baud;
        private string _com_port_parity;
        private string _com_port_stop_bits;

        /// <summary>
        /// Raises change notification; ChangeProductDatabase updates it together with the
        /// productionDB setting.
        /// </summary>
        public string DatabaseFilepath
        {
            get => _database_filepath;
            set
            {
                _database_filepath = value;
                NotifyPropertyChanged("DatabaseFilepath");
            }
        }

        /// <summary>
        /// This property and the option properties below do not raise PropertyChanged, so changes
        /// made to them in code after binding are not announced to the view.
        /// </summary>
        public ObservableCollection<ComPortOpt_BaudRate> SettingsBaudRates
        {
            get => _baud_rates;
            set
            {
                _baud_rates = value;
            }
        }

        public ComPortOpt_BaudRate SettingsSelectedBaudRate
        {
            get => _selected_baud_rate;
            set
            {
                _selected_baud_rate = value;
            }
        }

        public ObservableCollection<ComPortOpt_Parity> SettingsParities
        {
            get => _parities;
            set
            {
                _parities = value;
            }
        }

        public ComPortOpt_Parity SettingsSelectedParity
        {
            get => _selected_parity;
            set
            {
                _selected_parity = value;
            }
        }

        public ObservableCollection<ComPortOpt_StopBits> SettingsStopBits
        {
            get => _stop_bits;
            set
            {
                _stop_bits = value;
            }
        }

        public ComPortOpt_StopBits SettingsSelectedStopBit
        {
            get => _selected_stop_bit;
            set
            {
                _selected_stop_bit = value;
            }
        }

        public ICommand Button_ChangeProductDatabase { get; set; }
        public ICommand Button_SaveSettings { get; set; }

        /// <summary>
        /// Used only to check that a chosen file loads.
        /// </summary>
        Database _db = new Database();

        public SettingsViewModel()
        {
            DatabaseFilepath = Manager.Properties.Settings.Default.productionDB;

            SettingsBaudRates = new()
            {
                new ComPortOpt_BaudRate() { Baud = "2400" },
                new ComPortOpt_BaudRate() { Baud = "4800" },
                new ComPortOpt_BaudRate() { Baud = "9600" },
                new ComPortOpt_BaudRate() { Baud = "19200" },
                new ComPortOpt_BaudRate() { Baud = "38400" },
                new ComPortOpt_BaudRate() { Baud = "57600" },
                new ComPortOpt_BaudRate() { Baud = "115200" }
            };
            // Index 3, "19200", is the default when no option matches the stored baud rate; a
            // stored 9600, for example, selects index 2 instead.
            SettingsSelectedBaudRate = SettingsBaudRates[3];
            for(int i=0; i<SettingsBaudRates.Count; i++)
            {
                // Matching compares text, so the stored integer's ToString must equal an option
                // exactly.
                if(Manager.Properties.Settings.Default.baudRate.ToString() == SettingsBaudRates[i].Baud)
                    SettingsSelectedBaudRate = SettingsBaudRates[i];
            }

            SettingsParities = new()
            {
                new ComPortOpt_Parity() { Parity = "Odd" },
                new ComPortOpt_Parity() { Parity = "Even" },
                new ComPortOpt_Parity() { Parity = "None" }
            };
            // Index 1, "Even", is the default; the stored parity text must match an option
            // exactly, case included.
            SettingsSelectedParity = SettingsParities[1];
            for (int i = 0; i < SettingsParities.Count; i++)
            {
                if (Manager.Properties.Settings.Default.parity.ToString() == SettingsParities[i].Parity)
                    SettingsSelectedParity = SettingsParities[i];
            }

            SettingsStopBits = new()
            {
                new ComPortOpt_StopBits() { StopBits = "1" },
                new ComPortOpt_StopBits() { StopBits = "2" }
            };
            // Index 0, one stop bit, is the default; a stored 2 selects the second option.
            SettingsSelectedStopBit = SettingsStopBits[0];
            for (int i = 0; i < SettingsStopBits.Count; i++)
            {
                if (Manager.Properties.Settings.Default.stopBits.ToString() == SettingsStopBits[i].StopBits)
                    SettingsSelectedStopBit = SettingsStopBits[i];
            }


            Button_ChangeProductDatabase = new RelayCommand(ChangeProductDatabase, ButtonIsEnabled);
            Button_SaveSettings = new RelayCommand(SaveSettings, ButtonIsEnabled);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void ChangeProductDatabase()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // ShowDialog returns bool?, so the code continues only when the result is true;
            // cancelling leaves everything unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                // If Load rejects the file with a nonzero result, the displayed path and the
                // setting keep their old values.
                if(_db.Load(openFileDialog.FileName) != 0)
                {
                    System.Diagnostics.Trace.WriteLine("Failed to load database.");
                    return;
                }
                DatabaseFilepath = openFileDialog.FileName;
                // Only the in-memory setting changes here; it is persisted when SaveSettings calls
                // Save.
                Properties.Settings.Default.productionDB = DatabaseFilepath;
            }
        }

        private void SaveSettings()
        {
            try
            {
                // If the selection is null or its text does not parse, the exception is traced and
                // the old baud rate setting stays.
                Properties.Settings.Default.baudRate = Int32.Parse(SettingsSelectedBaudRate.Baud);
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("Failed to parse baud rate to an int.");
            }

            try
            {
                // A plain string copy; the try only catches a null selection.
                Properties.Settings.Default.parity = SettingsSelectedParity.Parity;
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("Failed to parse baud rate to an int.");
            }

            try
            {
                // Same rule as the baud rate: a failed parse or a null selection leaves the old
                // stop-bits setting.
                Properties.Settings.Default.stopBits = Int32.Parse(SettingsSelectedStopBit.StopBits);
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("Failed to parse baud rate to an int.");
            }

            // Save runs even after a failed assignment above and persists whatever values settings
            // now hold, including a path set by ChangeProductDatabase.
            Properties.Settings.Default.Save();
        }
    }
}
