using System;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Resources.Languages;
using System.Diagnostics;
using Manager.Operations;


namespace Manager.ViewModels
{
    /// <summary>
    /// Home view model. Updates and stores the probe information.
    /// </summary>
    public class HomeViewModel : ViewModelBase
    {
        public string TabTitle { get; protected set; } = Language.Home;
        
        /// <summary>
        /// These hold display strings only and are refilled from the probe's register memory on
        /// every refresh.
        /// </summary>
        private string _probe_modbus_address;
        private string _hardware_mfr_date;
        private string _hardware_mfr_serial_number;
        private string _hardware_product_type;
        private string _hardware_version;
        private string _intrinsic_safety;
        private string _unit_serial_number;
        private string _unit_mfr_date;
        private string _unit_firmware_version;
        private string _unit_device_name;
        private string _unit_app_name;
        private string _unit_locale;
        private string _access_level;
        private MainProbe _probe;

        #region Properties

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
        /// Determines if the current tab is enabled and if UI controls on it can be interacted with. Useful to disable 
        /// UI controls when probe is not connected.
        /// </summary>
        public Boolean IsEnabled
        {
            get
            {
                // Every state other than CONNECTED disables the tab, including states between
                // connected and disconnected.
                if (Probe.Status == MainProbe.State.CONNECTED)
                    return true;
                else
                    return false;
            }
        }
        
        /// <summary>
        /// Get set Password.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
            }
        }
        
        /// <summary>
        /// Probe Modbus Address.
        /// </summary>
        public string ProbeModbusAddress
        {
            get => _probe_modbus_address;
            set
            {
                _probe_modbus_address = value;
                NotifyPropertyChanged("ProbeModbusAddress");
            }
        }
        
        /// <summary>
        /// Hardware Manufacturing Date.
        /// </summary>
        public string HardwareMfrDate
        {
            get => _hardware_mfr_date;
            set
            {
                _hardware_mfr_date = value;
                NotifyPropertyChanged("HardwareMfrDate");
            }
        }
        
        /// <summary>
        /// Hardware Manufacturing Serial Number.
        /// </summary>
        public string HardwareMfrSerial
        {
            get => _hardware_mfr_serial_number;
            set
            {
                _hardware_mfr_serial_number = value;
                NotifyPropertyChanged("HardwareMfrSerial");
            }
        }
        
        /// <summary>
        /// Hardware Product Type.
        /// </summary>
        public string HardwareProductType
        {
            get => _hardware_product_type;
            set
            {
                _hardware_product_type = value;
                NotifyPropertyChanged("HardwareProductType");
            }
        }
        
        /// <summary>
        /// Hardware Version.
        /// </summary>
        public string HardwareVersion
        {
            get => _hardware_version;
            set
            {
                _hardware_version = value;
                NotifyPropertyChanged("HardwareVersion");
            }
        }
        
        /// <summary>
        /// Intrinsic Safety Status.
        /// </summary>
        public string IntrinsicSafetyStatus
        {
            get => _intrinsic_safety;
            set
            {
                _intrinsic_safety = value;
                NotifyPropertyChanged("IntrinsicSafetyStatus");
            }
        }
        
        /// <summary>
        /// Unit Serial Number.
        /// </summary>
        public string UnitSerialNumber
        {
            get => _unit_serial_number;
            set
            {
                _unit_serial_number = value;
                NotifyPropertyChanged("UnitSerialNumber");
            }
        }
        
        /// <summary>
        /// Unit Manufacturing Date.
        /// </summary>
        public string UnitMfrDate
        {
            get => _unit_mfr_date;
            set
            {
                _unit_mfr_date = value;
                NotifyPropertyChanged("UnitMfrDate");
            }
        }
        
        /// <summary>
        /// Unit Firmware Version.
        /// </summary>
        public string UnitFirmwareVersion
        {
            get => _unit_firmware_version;
            set
            {
                _unit_firmware_version = value;
                NotifyPropertyChanged("UnitFirmwareVersion");
            }
        }
        
        /// <summary>
        /// Unit Device Name.
        /// </summary>
        public string UnitDeviceName
        {
            get => _unit_device_name;
            set
            {
                _unit_device_name = value;
                NotifyPropertyChanged("UnitDeviceName");
            }
        }
        
        /// <summary>
        /// Unit Application Name.
        /// </summary>
        public string UnitAppName
        {
            get => _unit_app_name;
            set
            {
                _unit_app_name = value;
                NotifyPropertyChanged("UnitAppName");
            }
        }
        
        /// <summary>
        /// Unit Locale.
        /// </summary>
        public string UnitLocale
        {
            get => _unit_locale;
            set
            {
                _unit_locale = value;
                NotifyPropertyChanged("UnitLocale");
            }
        }
        
        /// <summary>
        /// Access Level.
        /// </summary>
        public string AccessLevel
        {
            get => _access_level;
            set
            {
                _access_level = value;
                NotifyPropertyChanged("AccessLevel");
            }
        }

        #endregion
        /// <summary>
        /// This starts empty so a login attempt never reads null; the empty string is no code and
        /// sends nothing.
        /// </summary>
        private string _password = "";

        /// <summary>
        /// The probe is shared with the other tabs, and refreshes arrive only through the
        /// "HomeViewModelUpdateGUI" mediator message.
        /// </summary>
        public HomeViewModel(MainProbe a_probe)
        {
            _probe = a_probe;
            Button_Login = new RelayCommand(ChangeAccessLevel, ButtonIsEnabled);
            Mediator.Subscribe("HomeViewModelUpdateGUI", HomeViewModelUpdateGUI);
        }

        /// <summary>
        /// Used to determine if a control button is enabled.
        /// </summary>
        /// <returns> Boolean.</returns>
        private Boolean ButtonIsEnabled()
        {
            return true;
        }
        
        /// <summary>
        /// Writes the specified password to the Access_Level register and verifies which access level it refers to.
        /// </summary>
        private void ChangeAccessLevel()
        {
            // The password text is read as hexadecimal, so "1234" becomes 0x1234 (4660), and
            // BitConverter turns it into four bytes in the machine's byte order. Text that is
            // empty or not hex is no code, and nothing is sent.
            if (!int.TryParse(Password, System.Globalization.NumberStyles.HexNumber, null, out int code))
                return;
            var write_value = BitConverter.GetBytes(code);
            var send_data = new Dictionary<string, Object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Access_Code") },
                { "Payload", write_value }
            };
            // The code is published to the probe before the local level is chosen. A code the
            // probe did not acknowledge leaves the user level.
            Mediator.Publish("ModbusCommsTx", send_data);
                
            if (!_probe.MsgRxd || this.Password == "0000")
            {
                this.Probe.Access = AccessLevels.USER;
            }
            else if (this.Password == "1234")
            {
                this.Probe.Access = AccessLevels.ENGINEER;
            }
            else if (this.Password == "1003")
            {
                this.Probe.Access = AccessLevels.SERVICE;
            }
            else if (this.Password == "5678")
            {
                this.Probe.Access = AccessLevels.ADMIN;
            }
            else if (this.Password == "9834" && System.Diagnostics.Process.GetCurrentProcess().ProcessName == "Manager")
            {
                this.Probe.Access = AccessLevels.PRODUCTION;
            }
            else
            {
                this.Probe.Access = AccessLevels.USER;
            }

            // The other tabs are refreshed too, because their enabled controls depend on
            // Probe.Access.
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
        }
    
        /// <summary>
        /// This method is a listener for when it is time to update GUI. Modifies GUI elements with up to date information.
        /// </summary>
        /// <param name="arg">Object, not used.</param>
        public void HomeViewModelUpdateGUI(Object arg)
        {
            // IsEnabled has no setter and is derived from Probe.Status, so it has to be raised by
            // hand on every refresh.
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
            
            // On disconnect, every field is cleared so no stale identity from the previous unit
            // stays on screen. The early return skips all register reads.
            if (_probe.Status == MainProbe.State.DISCONNECTED)
            {
                ProbeModbusAddress = null;
                HardwareMfrDate = null;
                HardwareMfrSerial = null;
                HardwareProductType = null;
                HardwareVersion = null;
                IntrinsicSafetyStatus = null;
                UnitSerialNumber = null;
                UnitMfrDate = null;
                UnitFirmwareVersion = null;
                UnitDeviceName = null;
                UnitAppName = null;
                UnitLocale = null;
                AccessLevel = null;
                
                return;
            }
            
            ProbeModbusAddress = Probe.ModbusAddr.ToString();
            
            try
            {
                // If either date fails to format, the catch keeps the earlier values of both date
                // fields. Any date set before the failure stays updated.
                HardwareMfrDate = Probe.ModbusMemory.GetModbusRegisterValue("Hardware_Manufacture_Date").ToString("d");
                UnitMfrDate = Probe.ModbusMemory.GetModbusRegisterValue("Unit_Manufacture_Date").ToString("d");
            } 
            catch (System.Exception)
            {
                Trace.WriteLine("Cannot parse dates.");
            }
            
            HardwareMfrSerial = Probe.ModbusMemory.GetModbusRegisterValue("Hardware_Serial_Number");
            HardwareProductType = Probe.ModbusMemory.GetModbusRegisterValue("Product_Type");
            HardwareVersion = Probe.ModbusMemory.GetModbusRegisterValue("Hardware_Version");
            
            // Only a register value of exactly 1 counts as intrinsically safe; any other value
            // shows the false text.
            if (Probe.ModbusMemory.GetModbusRegisterValue("Intrinsic_Safety_Status") == 1)
                IntrinsicSafetyStatus = Language.IntrinsicSafetyStatusTrue;
            else
                IntrinsicSafetyStatus = Language.IntrinsicSafetyStatusFalse;
            
            UnitSerialNumber = Probe.ModbusMemory.GetModbusRegisterValue("Serial_Number");
            UnitFirmwareVersion = Probe.ModbusMemory.GetModbusRegisterValue("Firmware_Version");
            UnitDeviceName = Probe.ModbusMemory.GetModbusRegisterValue("Device_Name");
            UnitAppName = Probe.ModbusMemory.GetModbusRegisterValue("Application_Name");

            // The register value is used directly as the index, so the order of this list is the
            // mapping: 0 is UK, 5 is US and 7 is PT.
            var locale = new List<string> { "UK", "IT", "CL", "JP", "ES", "US", "KR", "PT" };
            UnitLocale = locale[Probe.ModbusMemory.GetModbusRegisterValue("Device_Locale")];

            // ENGINEER and ADMIN show as Basic and Advanced; the labels do not repeat the enum
            // names.
            switch (Probe.Access)
            {
                case AccessLevels.USER:
                    AccessLevel = Language.ReadOnly;
                    break;
                
                case AccessLevels.ENGINEER:
                    AccessLevel = Language.Basic;
                    break;
                
                case AccessLevels.ADMIN:
                    AccessLevel = Language.Advanced;
                    break;
                
                case AccessLevels.SERVICE:
                    AccessLevel = Language.Service;
                    break;
                case AccessLevels.PRODUCTION:
                    AccessLevel = Language.Production;
                    break;
                
                default:
                    AccessLevel = "Unknown";
                    break;
            }
        }

        public ICommand Button_Login { get; set;}
    }
}
