/*
 * Lists the firmware versions found in the Resources\Binaries folder and flashes the chosen one to
 * the connected probe. It also keeps a coloured log of the firmware-update traffic. Program reads
 * the probe's serial number and hardware version registers and picks one of two paths. The TI path
 * sends the second line of a text firmware file. The ST path sends a .bin file as hex text, padded
 * and byte-swapped in 4-byte groups. Both paths set the probe to UPDATING, publish refresh
 * messages, then hand the payload to the ModbusCommsTx subscribers on a background thread.
 * Afterwards they either restore CONNECTED or publish ForceDisconnect. Probe.Status is the shared
 * state that drives IsEnabled, command enablement and the other views.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Manager.Models;
using Manager.Operations;
using Manager.Resources.Languages;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Manager.ViewModels
{
    public class FirmwareUpdateViewModel : ViewModelBase
    {
        #region Private Variables

        /// <summary>
        /// Backing field for Probe, which ButtonIsEnabled reads directly, so it must be set before
        /// either command is queried.
        /// </summary>
        MainProbe _probe;
        /// <summary>
        /// Holds distinct six-character version prefixes, filled once in the constructor.
        /// </summary>
        private List<string> _firmware_binaries;
        private string _selected_binary;
        private ObservableCollection<FWUpdateLog> _fw_update_log;
        private string _encryption_key;
        private string _initialisation_vector;
        private string _unencrypted_password;
        private string _auxiliary_key_set;

        #endregion

        #region Public Variables

        public String TabTitle { get; protected set; }

        /// <summary>
        /// Local MainProbe object.
        /// </summary>
        public MainProbe Probe
        {
            get { return _probe; }
            set
            {
                _probe = value;
                NotifyPropertyChanged("Probe");
            }
        }

        /// <summary>
        /// Property that returns true if button is to be enabled. Otherwise it
        /// is false.
        /// </summary>
        public bool IsEnabled
        {
            // True only when CONNECTED, whereas ButtonIsEnabled is true in every state except
            // DISCONNECTED, including UPDATING; it changes only when
            // FirmwareUpdateViewModelUpdateGUI raises its notice.
            get
            {
                if (Probe.Status == MainProbe.State.CONNECTED)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The setter raises no change notice, so the list is meant to be complete before the view
        /// binds to it.
        /// </summary>
        public List<string> FirmwareBinaries
        {
            get => _firmware_binaries;
            set
            {
                _firmware_binaries = value;
            }
        }

        /// <summary>
        /// Holds the version prefix used to build firmware file paths; while it is null, Program
        /// logs to Trace and returns.
        /// </summary>
        public string SelectedBinary
        {
            get => _selected_binary;
            set
            {
                _selected_binary = value;
            }
        }

        /// <summary>
        /// Entries are added only on the UI dispatcher, in UpdateFirmwareUpdateCommsLog.
        /// </summary>
        public ObservableCollection<FWUpdateLog> FWUpdateLog
        {
            get => _fw_update_log;
            set
            {
                _fw_update_log = value;
            }
        }

        /// <summary>
        /// Each of these four text properties raises a change notice on every set.
        /// </summary>
        public string EncryptionKey
        {
            get => _encryption_key;
            set
            {
                _encryption_key = value;
                NotifyPropertyChanged("EncryptionKey");
            }
        }

        public string InitialisationVector
        {
            get => _initialisation_vector;
            set
            {
                _initialisation_vector = value;
                NotifyPropertyChanged("InitialisationVector");
            }
        }

        public string UnencryptedPassword
        {
            get => _unencrypted_password;
            set
            {
                _unencrypted_password = value;
                NotifyPropertyChanged("UnencryptedPassword");
            }
        }

        public string AuxiliaryKeySet
        {
            get => _auxiliary_key_set;
            set
            {
                _auxiliary_key_set = value;
                NotifyPropertyChanged("AuxiliaryKeySet");
            }
        }

        /// <summary>
        /// Both commands are created in the constructor and share the ButtonIsEnabled check.
        /// </summary>
        public ICommand Button_ProgramDevice { get; set; }
        public ICommand Button_ClearLog { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Object constructor.
        /// </summary>
        ///
        /// <param name="a_probe">Main Probe object holding instrument's data.</param>
        public FirmwareUpdateViewModel(MainProbe a_probe)
        {
            TabTitle = Language.FirmwareUpdate;

            FWUpdateLog = new ObservableCollection<FWUpdateLog>();

            // The path is relative, so it resolves against the process's working directory, and
            // GetFiles throws if the folder is absent; subfolders such as Unique are not searched.
            var files = Directory.GetFiles("Resources\\Binaries");

            FirmwareBinaries = new List<string>();

            foreach (var element in files)
            {
                // A path like Resources\Binaries\ABCDEF.bin splits into three parts, and the third
                // is the file name.
                var split = element.Split("\\");
                if (split.Length >= 3)
                {
                    // The first six characters of the file name give the version, so "ABCDEF.bin"
                    // and "ABCDEF - MSP432P4011 - ENCRYPTED_DEFAULT.txt" both yield "ABCDEF"; a
                    // file name shorter than six characters makes Substring throw.
                    var version = split[2].Substring(0, 6);

                    // Skips duplicates, so the TI and ST files of one version appear as a single
                    // entry.
                    if (!FirmwareBinaries.Contains(version))
                    {
                        FirmwareBinaries.Add(version);
                    }
                }
            }

            // Set before the commands below, because their can-execute check reads _probe.
            Probe = a_probe;

            Button_ClearLog = new RelayCommand(() => ClearLog(), () => ButtonIsEnabled());
            Button_ProgramDevice = new RelayCommand(() => Program(), () => ButtonIsEnabled());

            // Other view models and the comms layer reach this instance only through these two
            // message names.
            Mediator.Subscribe("FirmwareUpdateViewModelUpdateGUI", FirmwareUpdateViewModelUpdateGUI);
            Mediator.Subscribe("UpdateFirmwareUpdateCommsLog", UpdateFirmwareUpdateCommsLog);
        }

        /// <summary>
        /// Returns false only for DISCONNECTED; during UPDATING the buttons still report enabled.
        /// </summary>
        private bool ButtonIsEnabled()
        {
            if (_probe.Status == MainProbe.State.DISCONNECTED)
                return false;
            return true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sub-routine that clears the communications log.
        /// </summary>
        public void ClearLog()
        {
            FWUpdateLog.Clear();
        }

        /// <summary>
        /// A parsed serial number at or below this value, or between 10000 and 10020 inclusive,
        /// selects a per-unit file from Resources/Binaries/Unique.
        /// </summary>
        private int _unique_encrypted_devices = 131;

        private void Program()
        {
            Trace.WriteLine("Program");
            var serial_number = Probe.ModbusMemory.GetModbusRegisterValue("Serial_Number");
            var hwVersion = Probe.ModbusMemory.GetModbusRegisterValue("Hardware_Version");
            // Drops the first two characters of the serial number and parses the rest, so "AB0123"
            // gives 123. This runs before the SelectedBinary check, so a serial of two characters
            // or fewer, or one with non-digits, throws even with nothing selected.
            var mui = int.Parse(serial_number.Substring(2, serial_number.Length - 2));

            if (SelectedBinary == null)
            {
                Trace.WriteLine("No file selected.");
                return;
            }

            // Y hardware (the MSP432P401Y) and versions below 2 go to the TI path, all others to
            // the ST path. The probe's text has a decimal point in any culture; the parse throws on
            // text that is not a number.
            if (hwVersion.Contains("Y") || float.Parse(hwVersion, System.Globalization.CultureInfo.InvariantCulture) < 2)
            {
                program_ti_processor(serial_number, hwVersion, mui);
                return;
            }

            program_st_processor();
        }

        /// <summary>
        /// Called through the mediator from any thread, including the update thread; it only raises
        /// notices so bindings re-read Probe and IsEnabled.
        /// </summary>
        public void FirmwareUpdateViewModelUpdateGUI(object arg)
        {
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
        }

        /// <summary>
        /// A message starting with "Rx" is logged red, one with "Tx" blue, and anything else black
        /// and bold. A non-string argument makes the cast throw.
        /// </summary>
        public void UpdateFirmwareUpdateCommsLog(object a_msg)
        {
            string _col;
            string msg = (string)a_msg;
            string _weight = "Normal";

            if (msg.StartsWith("Rx"))
            {
                _col = "red";
            }
            else if (msg.StartsWith("Tx"))
            {
                _col = "blue";
            }
            else
            {
                _col = "black";
                _weight = "Bold";
            }

            // Invoke blocks the caller until the entry is added on the UI thread, so the bound
            // collection is only changed on that thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FWUpdateLog.Add(new FWUpdateLog { Text = msg, Colour = _col, FontWeight = _weight });
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The parameters are dynamic, so calls such as Contains and the comparisons below bind at
        /// run time against the string and int passed in.
        /// </summary>
        private void program_ti_processor(dynamic _unit_serial_no, dynamic _hw_rev, dynamic _mui)
        {
            string _path_file;

            string _processor;
            // The processor name becomes part of the file name, so Y hardware and other TI
            // hardware need separate files.
            if (_hw_rev.Contains("Y"))
            {
                _processor = "MSP432P401Y";
            }
            else
            {
                _processor = "MSP432P4011";
            }

            // Examples: a parsed serial of 57 or 10015 uses the per-unit file, and 132 or 10021
            // uses the default file.
            if (_mui <= _unique_encrypted_devices || (_mui >= 10000 && _mui <= (10000 + 20)))
            {
                // The per-unit file is keyed by the trimmed serial register, e.g.
                // Resources/Binaries/Unique/ABCDEF - MSP432P4011 - ENCRYPTED_<serial>.txt.
                _path_file = "Resources/Binaries/Unique/" + SelectedBinary + " - " + _processor + $" - ENCRYPTED_{Probe.ModbusMemory.GetModbusRegisterValue("Serial_Number").Trim()}.txt";
            }
            else
            {
                _path_file = "Resources/Binaries/" + SelectedBinary + " - " + _processor + " - ENCRYPTED_DEFAULT.txt";
            }



            // A missing file is reported only to Trace; the probe's state is left unchanged.
            if (!File.Exists(_path_file))
            {
                Trace.WriteLine("Cannot find the firmware file " + _path_file + ".");
                return;
            }

            // Only lines[1] is sent; a file with fewer than two lines makes the background thread
            // throw when it builds the payload.
            string[] lines = File.ReadAllLines(_path_file);

            // The status changes to UPDATING before the refresh messages, so every view redraws
            // against the new state.
            Probe.TxBuff.Clear();
            Probe.Status = MainProbe.State.UPDATING;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            // The send and its outcome handling run off the UI thread. ActiveError is read as soon
            // as Publish returns, so the result reflects what the ModbusCommsTx handlers set
            // before returning.
            Thread _background_tasking = new Thread(delegate ()
            {
                // A background thread does not keep the process alive on exit.
                Thread.CurrentThread.IsBackground = true;

                Dictionary<string, dynamic> dict = new();
                dict["ControlChar"] = MainProbe.ModbusControlChars.WRITE_FIRMWARE;
                dict["Payload"] = lines[1];
                dict["Processor"] = "TI";
                Mediator.Publish("ModbusCommsTx", dict);

                // On an error, the code logs it and puts the status back to CONNECTED. On success
                // it publishes ForceDisconnect with the same dictionary and leaves the status to
                // those handlers.
                if (Probe.ActiveError != MainProbe.ErrorCodes.NONE)
                {
                    Dictionary<string, string> error_dict = new();
                    error_dict["Source"] = "Firmware Update";
                    error_dict["Object"] = "Probe";
                    error_dict["Error"] = Probe.ActiveError.ToString();
                    Mediator.Publish("LogError", error_dict);
                    Probe.Status = MainProbe.State.CONNECTED;
                }
                else
                    Mediator.Publish("ForceDisconnect", dict);
                // These refreshes are published from the worker thread, so subscribers that touch
                // the UI must marshal to it themselves.
                Mediator.Publish("CommsViewModelUpdateGUI", null);
                Mediator.Publish("HomeViewModelUpdateGUI", null);
                Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
                Mediator.Publish("MeasurementViewModelUpdateGUI", null);
                Mediator.Publish("ModbusViewModelUpdateGUI", null);
                Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
            });

            _background_tasking.Start();
        }
        private void program_st_processor()
        {
            byte[] data;

            // The ST path uses the selected version's .bin file directly under Resources/Binaries,
            // with no per-unit variant.
            string _path_file = "Resources/Binaries/" + SelectedBinary + ".bin";

            if (!File.Exists(_path_file))
            {
                Trace.WriteLine("Cannot find the firmware file " + _path_file + ".");
                return;
            }

            data = File.ReadAllBytes(_path_file);

            int n = 0;

            // Rounds the length up to a multiple of four, e.g. 10 bytes gives 12. The two extra
            // bytes stay zero because the new array starts zeroed.
            if (data.Length % 4 == 0)
            {
                n = data.Length;
            }
            else
            {
                n = data.Length + (4 - data.Length % 4);
            }

            var _original = new byte[n];
            Buffer.BlockCopy(data, 0, _original, 0, data.Length);
            var _res = new byte[_original.Length];
            // Reverses each 4-byte group, so 01 02 03 04 becomes 04 03 02 01; the padding
            // guarantees i + 3 is always in range.
            for (int i = 0; i < _original.Length; i += 4)
            {
                _res[i] = _original[i + 3];
                _res[i + 1] = _original[i + 2];
                _res[i + 2] = _original[i + 1];
                _res[i + 3] = _original[i];
            }

            // The payload is the padded, reversed bytes as upper-case hex pairs separated by
            // spaces, e.g. 0x0A, 0xFF gives "0A FF".
            string binary_str = BitConverter.ToString(_res).Replace("-", " ");

            // The whole payload goes to Trace, which can be large for a big binary.
            Trace.WriteLine("binary_str: " + binary_str);

            // Same state change and refresh order as the TI path.
            Probe.TxBuff.Clear();
            Probe.Status = MainProbe.State.UPDATING;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            Thread _background_tasking = new Thread(delegate ()
            {
                Thread.CurrentThread.IsBackground = true;

                Dictionary<string, dynamic> dict = new();
                dict["ControlChar"] = MainProbe.ModbusControlChars.WRITE_FIRMWARE;
                dict["Payload"] = binary_str;
                // Tagged "ST" where the TI path uses "TI", so the ModbusCommsTx subscribers can
                // tell the two payload formats apart.
                dict["Processor"] = "ST";
                Mediator.Publish("ModbusCommsTx", dict);

                // Outcome handling matches the TI path: on an error, log and restore CONNECTED;
                // otherwise publish ForceDisconnect.
                if (Probe.ActiveError != MainProbe.ErrorCodes.NONE)
                {
                    Dictionary<string, string> error_dict = new();
                    error_dict["Source"] = "Firmware Update";
                    error_dict["Object"] = "Probe";
                    error_dict["Error"] = Probe.ActiveError.ToString();
                    Mediator.Publish("LogError", error_dict);
                    Probe.Status = MainProbe.State.CONNECTED;
                }
                else
                    Mediator.Publish("ForceDisconnect", dict);
                Mediator.Publish("CommsViewModelUpdateGUI", null);
                Mediator.Publish("HomeViewModelUpdateGUI", null);
                Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
                Mediator.Publish("MeasurementViewModelUpdateGUI", null);
                Mediator.Publish("ModbusViewModelUpdateGUI", null);
                Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
            });

            _background_tasking.Start();
        }
        #endregion
    }
}
