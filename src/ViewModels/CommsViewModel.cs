/*
 * Keeps the serial-port settings the user picks for the probe, connects by reading a fixed set of
 * holding-register blocks, and carries every Modbus request published as "ModbusCommsTx" over one
 * shared SerialPort. Connect copies the selections onto the probe, and GetModbusFiles then runs on
 * a background task and publishes one read request per block. ModbusCommsTx, subscribed in the
 * constructor, has the encoder fill Probe.TxBuff, writes each packet, collects the reply in
 * Probe.RxBuff and sets Probe.MsgRxd and Probe.ActiveError, which GetModbusFiles reads as soon as
 * Publish returns. Probe.Status drives the button caption, IsEnabled and whether traffic goes to
 * the comms log or the firmware-update log. After each connect or disconnect the other view models
 * are told to refresh, and the settings are saved only after a successful connect.
 */
using System;
using System.IO.Ports;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading;
using Manager.Models;
using Manager.Operations;
using System.Windows;
using System.Threading.Tasks;
using Manager.Properties;
using CommunityToolkit.Mvvm.Input;
using Manager.Resources.Languages;

namespace Manager.ViewModels
{
    /// <summary>
    /// Exposes the option lists and selections the comms view binds to, and the device details
    /// shown once connected. It owns the single serial port that carries all Modbus traffic, so
    /// only one request is on the wire at a time.
    /// </summary>
    public class CommsViewModel : ViewModelBase
    {
        private ObservableCollection<ComPort> _com_ports;

        /// <summary>
        /// ScanComPorts replaces the whole collection, so the setter raises the change for the new
        /// instance.
        /// </summary>
        public ObservableCollection<ComPort> ComPorts
        {
            get => _com_ports;
            set
            {
                _com_ports = value;
                NotifyPropertyChanged("ComPorts");
            }
        }

        private ComPort _selected_com_port;

        /// <summary>
        /// Set by ScanComPorts to the saved port and read by Connect, which does nothing while it
        /// is null.
        /// </summary>
        public ComPort SelectedComPort
        {
            get => _selected_com_port;
            set => _selected_com_port = value;
        }

        private ObservableCollection<ComPortOpt_BaudRate> _baud_rates;

        /// <summary>
        /// Each Baud is text and is turned into a number with Int32.Parse in Connect and when
        /// saving settings, so every entry must be a plain integer.
        /// </summary>
        public ObservableCollection<ComPortOpt_BaudRate> BaudRates
        {
            get => _baud_rates;
            set => _baud_rates = value;
        }

        private ComPortOpt_BaudRate _selected_baud_rate;

        public ComPortOpt_BaudRate SelectedBaudRate
        {
            get => _selected_baud_rate;
            set
            {
                _selected_baud_rate = value;
                NotifyPropertyChanged("SelectedBaudRate");
            }
        }

        private ObservableCollection<ComPortOpt_Parity> _parities;

        public ObservableCollection<ComPortOpt_Parity> Parities
        {
            get => _parities;
            set => _parities = value;
        }

        private ComPortOpt_Parity _selected_parity;

        /// <summary>
        /// Choosing None selects two stop bits and Odd or Even selects one, so with 8 data bits
        /// each frame stays 11 bits long (1 start + 8 data + 0 parity + 2 stop, or 1 + 8 + 1 + 1).
        /// The choice is matched against the localized strings, so a parity text that equals none
        /// of them leaves the stop bit unchanged.
        /// </summary>
        public ComPortOpt_Parity SelectedParity
        {
            get => _selected_parity;
            set
            {
                _selected_parity = value;
                NotifyPropertyChanged("SelectedParity");

                // The stop bit is picked automatically from the localized parity text. When
                // StopBits is still null (as during construction), the stop bit is left alone.
                switch (_selected_parity.Parity)
                {
                    case string parity when parity == Language.None:
                        if (StopBits != null)
                        {
                            SelectedStopBit = StopBits[1];
                            NotifyPropertyChanged("SelectedStopBit");
                            NotifyPropertyChanged("ComboBoxStopBits");
                        }
                        break;
                    case string parity when parity == Language.Odd || parity == Language.Even:
                        if (StopBits != null)
                        {
                            SelectedStopBit = StopBits[0];
                            NotifyPropertyChanged("SelectedStopBit");
                            NotifyPropertyChanged("ComboBoxStopBits");
                        }
                        break;
                }            
            }
        }

        private ObservableCollection<ComPortOpt_StopBits> _stop_bits;

        /// <summary>
        /// The order matters: index 0 is "1" and index 1 is "2", and the SelectedParity setter
        /// picks its stop bit by index.
        /// </summary>
        public ObservableCollection<ComPortOpt_StopBits> StopBits
        {
            get => _stop_bits;
            set => _stop_bits = value;
        }

        private ComPortOpt_StopBits _selected_stop_bit;

        public ComPortOpt_StopBits SelectedStopBit
        {
            get => _selected_stop_bit;
            set
            {
                _selected_stop_bit = value;
                NotifyPropertyChanged("SelectedStopBit");
            }
        }

        /// <summary>
        /// Only "8" is offered, so a saved value other than 8 falls back to "8".
        /// </summary>
        private ObservableCollection<string> _data_bits;

        public ObservableCollection<string> DataBits
        {
            get => _data_bits;
            set => _data_bits = value;
        }

        private string _selected_data_bits;

        public string SelectedDataBits
        {
            get => _selected_data_bits;
            set
            {
                _selected_data_bits = value;
                NotifyPropertyChanged("SelectedDataBits");
            }
        }

        private int _selected_modbus_addr = 1;

        /// <summary>
        /// Values 1 to 254 are kept and anything else becomes 1. For example, 0 or 255 both store
        /// 1, while 247 is kept as it is.
        /// </summary>
        public int ModbusAddr
        {
            get => _selected_modbus_addr;
            set
            {
                if (value > 0 && value < 255)
                {
                    _selected_modbus_addr = value;
                }
                else
                {
                    _selected_modbus_addr = 1;
                }
                NotifyPropertyChanged("ModbusAddr");
            }
        }

        /// <summary>
        /// Caption of the connect button, kept in step with Probe.Status by Connect,
        /// ForceDisconnect and CommsViewModelUpdateGUI.
        /// </summary>
        private string _connect_disconnect = Language.Connect;

        public string ConnectDisconnect
        {
            get => _connect_disconnect;
            set
            {
                _connect_disconnect = value;
                NotifyPropertyChanged("ConnectDisconnect");
            }
        }

        private string _firmware_version;

        public string FirmwareVersion
        {
            get => _firmware_version;
            set
            {
                _firmware_version = value;
                NotifyPropertyChanged("FirmwareVersion");
            }
        }

        private string _device_name;

        public string DeviceName
        {
            get => _device_name; 
            set
            {
                _device_name = value;
                NotifyPropertyChanged("DeviceName");
            }
        }

        private string _access_level;
        
        public string AccessLevel
        {
            get => _access_level;
            set
            {
                _access_level = value;
                NotifyPropertyChanged("AccessLevel");
            }
        }

        private string _serial_number;

        public string SerialNumber
        {
            get => _serial_number;
            set
            {
                _serial_number = value;
                NotifyPropertyChanged("SerialNumber");
            }
        }

        private string _product_type;

        public string ProductType
        {
            get => _product_type;
            set
            {
                _product_type = value;
                NotifyPropertyChanged("ProductType");
            }
        }

        /// <summary>
        /// Shown only after a successful connect, and hidden again on disconnect.
        /// </summary>
        private Visibility _connected = Visibility.Hidden;

        public Visibility Connected
        {
            get =>_connected;
            set
            {
                _connected = value;
                NotifyPropertyChanged("Connected");
            }
        }

        private MainProbe _probe;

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
        /// This is computed from Probe.Status and has no backing field. Code that changes the
        /// status must raise NotifyPropertyChanged("IsEnabled") itself for the view to see the new
        /// value; it is false while a request or a firmware update is in progress.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (Probe.Status == MainProbe.State.COMMUNICATING || Probe.Status == MainProbe.State.UPDATING)
                {
                    return false;
                }
                else
                {
                    return true;
                }                    
            }
        }

        /// <summary>
        /// Uses ButtonIsEnabled, which returns true, so port scanning stays available in every
        /// state.
        /// </summary>
        public ICommand Button_RefreshComPorts { get; set; } //command to scan for com ports

        public AsyncRelayCommand Button_Connect { get; set; } //command to connect to comms

        /// <summary>
        /// Each time it is opened, it takes its settings from the Probe fields that Connect filled,
        /// not from the current selections. Closing it after a failed reply makes the next attempt
        /// reopen it with those settings.
        /// </summary>
        private SerialPort _serialPort = new SerialPort(); //create serial port object for this view model

        /// <summary>
        /// Builds the outgoing packets into Probe.TxBuff and checks each reply held in
        /// Probe.RxBuff.
        /// </summary>
        private ModbusPacketEncoder _modbus_packet_encoder = new ModbusPacketEncoder();

        //constructor
        public CommsViewModel(MainProbe a_probe)
        {
            _probe = a_probe;

            //refresh the list of available serial ports
            ScanComPorts();

            //intialise baud rate options and set to the saved setting
            BaudRates = new ObservableCollection<ComPortOpt_BaudRate>
            {
                new ComPortOpt_BaudRate() {Baud = "2400"},
                new ComPortOpt_BaudRate() {Baud = "4800"},
                new ComPortOpt_BaudRate() {Baud = "9600"},
                new ComPortOpt_BaudRate() {Baud = "19200"},
                new ComPortOpt_BaudRate() {Baud = "38400"},
                new ComPortOpt_BaudRate() {Baud = "57600"},
                new ComPortOpt_BaudRate() {Baud = "115200"}
            };
            // 19200 is the default and is kept when the saved baud rate matches no entry; the loop
            // below compares the saved integer in its text form.
            SelectedBaudRate = BaudRates[3];

            for (int i = 0; i < BaudRates.Count; i++)
            {
                if (Properties.Settings.Default.baudRate.ToString() == BaudRates[i].Baud)
                {
                    SelectedBaudRate = BaudRates[i];
                }
            }

            //intialise data bit options and set to the saved setting
            DataBits = new ObservableCollection<string>
            {
                "8"
            };
            SelectedDataBits = DataBits[0];
            for (int i = 0; i < DataBits.Count; i++)
            {
                if (Properties.Settings.Default.databits.ToString() == DataBits[i])
                {
                    SelectedDataBits = DataBits[i];
                }
            }

            //intialise parity options and set to the saved setting
            Parities = new ObservableCollection<ComPortOpt_Parity>
            {
                new ComPortOpt_Parity(){Parity = Language.Odd},
                new ComPortOpt_Parity(){Parity = Language.Even},
                new ComPortOpt_Parity(){Parity = Language.None}
            };
            // Even is the default. StopBits is still null here, so this and the loop below do not
            // change the stop bit; the saved stop bits are applied afterwards.
            SelectedParity = Parities[1];

            for (int i = 0; i < Parities.Count; i++)
            {
                if (Properties.Settings.Default.parity.ToString() == Parities[i].Parity)
                {
                    SelectedParity = Parities[i];
                }
            }

            //intialise stop bit options and set to the saved setting
            StopBits = new ObservableCollection<ComPortOpt_StopBits>
            {
                new ComPortOpt_StopBits(){StopBits = "1"},
                new ComPortOpt_StopBits(){StopBits = "2"}
            };
            SelectedStopBit = StopBits[0];

            for (int i = 0; i < StopBits.Count; i++)
            {
                if (Properties.Settings.Default.stopBits.ToString() == StopBits[i].StopBits)
                {
                    SelectedStopBit = StopBits[i];
                }
            }

            // Only the Modbus slave range 1 to 247 is accepted from settings. The ModbusAddr
            // setter alone would keep values 248 to 254, so a saved 250 becomes 1 here.
            if ((Properties.Settings.Default.modbusAddress >= 1) && (Properties.Settings.Default.modbusAddress <= 247))
            {
                ModbusAddr = Properties.Settings.Default.modbusAddress;
            }
            else
            {
                ModbusAddr = 1;
            }

            //initialise the comms connect button
            Button_RefreshComPorts = new RelayCommand(ScanComPorts, ButtonIsEnabled);

            // With the toolkit's default options, AsyncRelayCommand cannot execute again until the
            // running Connect has finished, so a second click cannot start a parallel connect.
            Button_Connect = new AsyncRelayCommand(Connect);

            //subscribe to ModbusCommsTx to handle Modbus messages sent to this view model
            Mediator.Subscribe("ModbusCommsTx", ModbusCommsTx);

            // ForceDisconnect and CommsViewModelUpdateGUI can also be triggered by other view
            // models through these messages.
            Mediator.Subscribe("ForceDisconnect", ForceDisconnect);

            Mediator.Subscribe("CommsViewModelUpdateGUI", CommsViewModelUpdateGUI);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Builds a new list with Id equal to each port's index and reselects the port saved in
        /// settings. When the saved port is no longer present, SelectedComPort keeps whatever it
        /// held before the scan.
        /// </summary>
        private void ScanComPorts()
        {
            ComPorts = new ObservableCollection<ComPort>();
            string[] port_names = SerialPort.GetPortNames();

            for (int i = 0; i < port_names.Length; i++)
            {
                ComPorts.Add(new ComPort { Id = i, Name = port_names[i] });
                Trace.WriteLine("Add com port " + port_names[i]);

                if (port_names[i] == Properties.Settings.Default.comPort)
                {
                    SelectedComPort = ComPorts[i];
                }
            }
        }

        /// <summary>
        /// This method toggles: when connected it closes the port and resets the probe. Otherwise
        /// it applies the selections, tries to read the probe, and on success saves the settings.
        /// Both paths end by telling every view to refresh.
        /// </summary>
        private async Task Connect()
        {
            bool connected = false;

            if (Probe.Status == MainProbe.State.CONNECTED)
            {
                _serialPort.Close();

                Probe.Status = MainProbe.State.DISCONNECTED;
                ConnectDisconnect = Language.Connect;
                Connected = Visibility.Hidden;

                Probe.Reset();
            }
            else
            {
                // With no port selected it returns before any status change or refresh message.
                if (_selected_com_port == null)
                    return;

                // The status is set before any work starts, so IsEnabled turns false and the
                // caption shows progress while the background read runs.
                Probe.Status = MainProbe.State.COMMUNICATING;
                ConnectDisconnect = Language.Communicating;
                NotifyPropertyChanged("IsEnabled");
                connected = false;

                // The selections go onto the probe because OpenSerialPort reads the port settings
                // from there.
                _probe.ComPort = _selected_com_port.Name;
                _probe.BaudRate = System.Int32.Parse(_selected_baud_rate.Baud);
                _probe.DataBits = System.Int32.Parse(_selected_data_bits);
                if (_selected_parity.Parity == Language.Odd)
                {
                    _probe.Parity = Parity.Odd;
                }
                else if (_selected_parity.Parity == Language.Even)
                {
                    _probe.Parity = Parity.Even;
                }
                else if (_selected_parity.Parity == Language.None)
                {
                    _probe.Parity = Parity.None;
                }
                else
                {
                    // The parity text must equal one of the three localized strings; any other
                    // value throws out of Connect.
                    throw new Exception("Cannot parse selected comm port parity.");
                }

                switch (_selected_stop_bit.StopBits)
                {
                    case "1":
                        _probe.StopBits = System.IO.Ports.StopBits.One;
                        break;
                    case "2":
                        _probe.StopBits = System.IO.Ports.StopBits.Two;
                        break;
                    default:
                        throw new Exception("Cannot parse selected comm port stop bits.");
                }
                _probe.ModbusAddr = _selected_modbus_addr;
                // The reads run on a thread-pool thread, so the Thread.Sleep polling in
                // ListenToSerialPort does not block the UI thread. It returns true only if every
                // register block got a valid reply.
                connected = await Task.Run(GetModbusFiles);

                //if 0x0000 not rx'ed
                if (!connected)
                {
                    // Status goes back to DISCONNECTED, so the connect button can be used again
                    // with other settings.
                    Probe.Status = MainProbe.State.DISCONNECTED;
                    ConnectDisconnect = Language.Connect;
                    NotifyPropertyChanged("IsEnabled");
                }
                else
                {
                    Probe.Status = MainProbe.State.CONNECTED;
                    ConnectDisconnect = Language.Disconnect;
                    NotifyPropertyChanged("IsEnabled");

                    // Settings are stored only after a connect succeeds, so a failed attempt never
                    // overwrites the last working setup.
                    Settings.Default.comPort = SelectedComPort.Name;
                    try
                    {
                        Settings.Default.baudRate = Int32.Parse(SelectedBaudRate.Baud);
                        Settings.Default.databits = Int32.Parse(SelectedDataBits);
                        Settings.Default.parity = SelectedParity.Parity;
                        Settings.Default.stopBits = Int32.Parse(SelectedStopBit.StopBits);
                        Settings.Default.modbusAddress = _selected_modbus_addr;
                    }
                    catch(Exception)
                    {
                        // A parse failure skips the remaining assignments, but Save still stores
                        // those already made. For example, if the stop bits fail to parse, the
                        // baud rate, data bits and parity are saved but the Modbus address is not.
                        Trace.WriteLine("Failed to parse baud rate to an int.");
                    }
                    Settings.Default.Save();
                    Connected = Visibility.Visible;
                }
            }

            // These are sent on both paths, and after a failed connect, so each view redraws for
            // the new Probe.Status.
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null); //msg home to update its GUI
            Mediator.Publish("ConfigViewModelUpdateGUI", null); //msg config to update its GUI
            Mediator.Publish("ModbusViewModelUpdateGUI", null); //msg register view to update its GUI
            Mediator.Publish("MeasurementViewModelUpdateGUI", null); //msg measurement to update its GUI
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }
        
        /// <summary>
        /// The argument is not read. When nothing is connected, only an error is logged; otherwise
        /// it runs the same disconnect steps as Connect.
        /// </summary>
        private void ForceDisconnect(object a_dictionary)
        {
            if (Probe.Status == MainProbe.State.DISCONNECTED)
            {
                Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                {
                    { "Source", "CommsToolbar" },
                    { "Object", "Disconnect" },
                    { "Error", "No device connected." }
                };
                Mediator.Publish("LogError", outb_dict);
            }
            else
            {
                _serialPort.Close();

                Probe.Status = MainProbe.State.DISCONNECTED;
                ConnectDisconnect = Language.Connect;
                Connected = Visibility.Hidden;

                Probe.Reset();
            }

            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null); //msg home to update its GUI
            Mediator.Publish("ConfigViewModelUpdateGUI", null); //msg config to update its GUI
            Mediator.Publish("ModbusViewModelUpdateGUI", null); //msg register view to update its GUI
            Mediator.Publish("MeasurementViewModelUpdateGUI", null); //msg measurement to update its GUI
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        //This method is used for all modbus messages and handles them in a generic way
        public void ModbusCommsTx(object a_dictionary)
        {
            // The argument must be a Dictionary<string, object>; any other type throws an
            // InvalidCastException here. "ControlChar" must hold a MainProbe.ModbusControlChars,
            // "Register" is optional, and the whole dictionary goes to the encoder.
            Dictionary<string, object> dictionary = (Dictionary<string, object>)a_dictionary;
            int num_msgs = 0;

            // Without a control character it returns before any probe state is touched.
            if (!dictionary.ContainsKey("ControlChar"))
                return;
            Trace.WriteLine($"ModbusCommsTx, {dictionary["ControlChar"]}");
            // The error and the received flag are cleared first, so neither a code nor a success
            // left from an earlier request is reported for this one.
            Probe.ActiveError = MainProbe.ErrorCodes.NONE;
            Probe.MsgRxd = false;

            // The encoder fills Probe.TxBuff with one packet per message and returns their number.
            // Zero means nothing was built, and the method returns with Status unchanged.
            num_msgs = _modbus_packet_encoder.BuildModbusMessage(Probe, dictionary);
            if (num_msgs == 0)
                return;

            // UPDATING is kept so that a firmware update still routes its logging to the update
            // view and keeps the controls disabled.
            if (Probe.Status != MainProbe.State.UPDATING)
            {
                Probe.Status = MainProbe.State.COMMUNICATING;
                Mediator.Publish("CommsViewModelUpdateGUI", null);
            }

            // Packets go out in order, and every one must get a valid reply. The first packet that
            // fails all its attempts ends the whole request, and the packets after it are not
            // sent.
            for (int i = 0; i < num_msgs; i++)
            {
                if (Probe.Status == MainProbe.State.UPDATING)
                    Mediator.Publish("UpdateFirmwareUpdateCommsLog", $"Sending packet {i+1} out of {num_msgs}");

                // Each attempt writes the packet again and listens again. If txAttempts is 0,
                // nothing is sent, and MsgRxd stays false, which ends as NO_RESPONSE.
                for (int j = 0; j < Properties.Settings.Default.txAttempts; j++)
                {
                    //open the serial port
                    if (!_serialPort.IsOpen)
                    {
                        // A port that cannot be opened ends the request at once with no further
                        // attempts. Status becomes CONNECTED, and MsgRxd stays false, which the
                        // requester sees as a failure.
                        if (!OpenSerialPort())
                        {
                            Mediator.Publish("BackAndForthComms", "Cannot open serial port " + _probe.ComPort);
                            Probe.Status = MainProbe.State.CONNECTED;
                            Mediator.Publish("CommsViewModelUpdateGUI", null);
                            return;
                        }
                    }
                    
                    //write request to serial port
                    if (!WriteToSerialPort(Probe.TxBuff[i]))
                        Mediator.Publish("BackAndForthComms", "Cannot write to serial port " + _probe.ComPort);

                    //if this is a reboot register that was written to, we need to close the port and skip the read cycle that always occurs
                    //this is because the register gets processed and the device actually reboots before a return message can be sent.
                    if (dictionary.ContainsKey("Register"))
                    {
                        // The reboot register is matched for each attempt, after the write and
                        // before any listening.
                        ModbusRegister reboot_register = _probe.ModbusMemory.GetModbusRegisterInfo("Reboot_Product");
                        // Both sides are typed object, so == compares references: the caller must
                        // pass the same ModbusRegister instance that GetModbusRegisterInfo
                        // returns. On this path MsgRxd stays false and no NO_RESPONSE error is
                        // set.
                        if (dictionary["Register"] == reboot_register)
                        {
                            _serialPort.Close();
                            Probe.Status = MainProbe.State.CONNECTED;
                            Mediator.Publish("CommsViewModelUpdateGUI", null);
                            return;
                        }
                    }

                    //read response from serial port
                    //clear the rx buffer
                    Array.Clear(Probe.RxBuff, 0, Probe.RxBuff.Length);
                    // The buffer is zeroed so that bytes from an earlier reply cannot be read as
                    // part of this one.
                    Probe.MsgRxd = false;

                    //wait for response and read the data - continue to wait until we get a response
                    int num_bytes_rx = 0;

                    // During a firmware update, up to 30 listening rounds are made.
                    // ListenToSerialPort closes the port after a silence, so the port is reopened
                    // between rounds; at roughly 0.6 s of silence per round this waits on the
                    // order of 18 s.
                    if (Probe.Status == MainProbe.State.UPDATING)
                    {
                        for (int k = 0; k < 30; k++)
                        {
                            num_bytes_rx = ListenToSerialPort((MainProbe.ModbusControlChars)dictionary["ControlChar"]);

                            //if we received a response, exit the for loop
                            if (num_bytes_rx > 0)
                                break;

                            //reopen the serial port and try again, it may have closed while we were trying to listen
                            if (!_serialPort.IsOpen)
                                OpenSerialPort();
                        }
                    }
                    else
                        num_bytes_rx = ListenToSerialPort((MainProbe.ModbusControlChars)dictionary["ControlChar"]);

                    //check if we received any bytes
                    if (num_bytes_rx == 0)
                    {
                        // The port is closed so the next attempt reopens it cleanly before writing
                        // again.
                        Mediator.Publish("BackAndForthComms", "No Data Recieved.");
                        _serialPort.Close();
                        continue;
                    }
                    else
                    {
                        // ListenToSerialPort leaves Probe.BytesRxd at the size of its last read,
                        // which is 0 when it stopped on silence, so the total count is stored here
                        // instead.
                        _probe.BytesRxd = num_bytes_rx;
                    }

                    //check if the recieved reply was an error indication
                    if (Probe.RxBuff[1] >= 128)
                    {
                        Mediator.Publish("BackAndForthComms", "Rx: " + BitConverter.ToString(Probe.RxBuff.Take(_probe.BytesRxd).ToArray()));
                        // Only the low four bits are matched. Codes other than 1 to 3 leave
                        // ActiveError at NONE, so those end as NO_RESPONSE if no later attempt
                        // succeeds.
                        switch (Probe.RxBuff[2] & 0xF)
                        {
                            case 0x01:
                                Probe.ActiveError = MainProbe.ErrorCodes.INVALID_FUNCTION_CODE;
                                break;
                            case 0x02:
                                Probe.ActiveError = MainProbe.ErrorCodes.ILLEGAL_DATA_FLAG;
                                break;
                            case 0x03:
                                Probe.ActiveError = MainProbe.ErrorCodes.INSUFFICIENT_PERMISSIONS;
                                break;
                        }

                        _serialPort.Close();
                        continue;
                    }

                    //check that the Rx'ed packet is complete
                    try
                    {
                        // A reply that does not parse is logged with the error code the encoder
                        // set, and the packet is tried again with the port still open.
                        if (!_modbus_packet_encoder.ParseModbusMessage(Probe, dictionary, _probe.BytesRxd))
                        {
                            Trace.WriteLine("Rx: " + BitConverter.ToString(Probe.RxBuff.Take(_probe.BytesRxd).ToArray()));

                            Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                            {
                                { "Source", "CommsToolbar" },
                                { "Object", "Probe" },
                                { "Error", Probe.ActiveError.ToString() }
                            };
                            Mediator.Publish("LogError", outb_dict);
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        Mediator.Publish("BackAndForthComms", "Parse Modbus Message threw a critical error.");
                        // Retried like a reply that fails to parse.
                        continue;
                    }

                    // Success: the reply is logged to the comms log, or to the firmware log during
                    // an update, and the attempt loop ends.
                    Probe.MsgRxd = true;
                    if (Probe.Status != MainProbe.State.UPDATING)
                        Mediator.Publish("BackAndForthComms", "Rx: " + BitConverter.ToString(Probe.RxBuff.Take(_probe.BytesRxd).ToArray()));
                    else
                        Mediator.Publish("UpdateFirmwareUpdateCommsLog", "Rx: " + BitConverter.ToString(Probe.RxBuff.Take(_probe.BytesRxd).ToArray()));

                    break;
                }

                //if the message wasnt received flag the error, unless a reply already named one
                if (!Probe.MsgRxd)
                {
                    if (Probe.ActiveError == MainProbe.ErrorCodes.NONE)
                        Probe.ActiveError = MainProbe.ErrorCodes.NO_RESPONSE;
                    // Status becomes CONNECTED even when it was UPDATING, and Connect sets its own
                    // status afterwards when this runs during the first connect.
                    Probe.Status = MainProbe.State.CONNECTED;
                    Mediator.Publish("CommsViewModelUpdateGUI", null);
                    return;
                }
            }
            // All packets got valid replies.
            Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
        }

        /// <summary>
        /// Maps Probe.Status to the button caption. When disconnected, it puts the saved settings
        /// back into the selections, so changes that were never used in a successful connect are
        /// dropped.
        /// </summary>
        public void CommsViewModelUpdateGUI(object arg)
        {
            switch (Probe.Status)
            {
                case MainProbe.State.CONNECTED:
                    ConnectDisconnect = Language.Disconnect;
                    break;
                case MainProbe.State.DISCONNECTED:
                    ConnectDisconnect = Language.Connect;
                    for (int i = 0; i < BaudRates.Count; i++)
                    {
                        if (Properties.Settings.Default.baudRate.ToString() == BaudRates[i].Baud)
                            SelectedBaudRate = BaudRates[i];
                    }

                    for (int i = 0; i < DataBits.Count; i++)
                    {
                        if (Properties.Settings.Default.databits.ToString() == DataBits[i])
                            SelectedDataBits = DataBits[i];
                    }

                    // Parity is restored before the stop bits because setting the parity also
                    // changes the stop bit. For example, with a saved None and 1 stop bit, the
                    // parity setter picks "2" and the loop below puts "1" back.
                    for (int i = 0; i < Parities.Count; i++)
                    {
                        if (Properties.Settings.Default.parity.ToString() == Parities[i].Parity)
                            SelectedParity = Parities[i];
                    }

                    for (int i = 0; i < StopBits.Count; i++)
                    {
                        if (Properties.Settings.Default.stopBits.ToString() == StopBits[i].StopBits)
                            SelectedStopBit = StopBits[i];
                    }

                    if ((Properties.Settings.Default.modbusAddress >= 1) && (Properties.Settings.Default.modbusAddress <= 247))
                    {
                        ModbusAddr = Properties.Settings.Default.modbusAddress;
                    }
                    else
                    {
                        ModbusAddr = 1;
                    }
                    break;
                case MainProbe.State.COMMUNICATING:
                    ConnectDisconnect = Language.Communicating;
                    break;
                case MainProbe.State.UPDATING:
                    ConnectDisconnect = "Updating";
                    break;
            }
            NotifyPropertyChanged("IsEnabled");
            // Device details are refreshed only while connected; in any other state the last
            // values are left on screen.
            if (Probe.Status == MainProbe.State.CONNECTED)
            {
                ProductType = Probe.ModbusMemory.GetModbusRegisterValue("Product_Type");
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
                SerialNumber = Probe.ModbusMemory.GetModbusRegisterValue("Serial_Number");
                DeviceName = Probe.ModbusMemory.GetModbusRegisterValue("Device_Name");
                FirmwareVersion = Probe.ModbusMemory.GetModbusRegisterValue("Firmware_Version");

                // Trailing whitespace is removed from the name before it is displayed.
                if (DeviceName != null)
                    DeviceName = DeviceName.TrimEnd();
            }
        }

        //this function gets all modbus info from probe
        private bool GetModbusFiles()
        {
            // Each row gives the first register ("Offset") and the register count ("Len") of one
            // holding-register block that the probe must answer for a connect to count as
            // successful.
            int[,] addrs = new int[,]
            {
                {40034, 22},
                {40714, 20},
                {40732, 2},
                {40990, 34},
                {41136, 10},
                {41156, 4},
                {41334, 2},
                {41338, 4},
                {41344, 2},
                {41352, 6}
            };

            Dictionary<string, object> dictionary;
            for (int i = 0; i < addrs.GetLength(0); ++i)
            {
                dictionary = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", addrs[i, 0] }, { "Len", addrs[i, 1] } };
                // The request goes through the Mediator to this class's ModbusCommsTx. The check
                // below reads Probe.MsgRxd right after Publish returns, so it depends on the
                // handler having finished by then.
                Mediator.Publish("ModbusCommsTx", dictionary);
                // The first block that fails stops the connect, and the remaining blocks are not
                // read.
                if (!Probe.MsgRxd)
                {
                    Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                    {
                        { "Source", "CommsToolbar" },
                        { "Object", "Probe" },
                        { "Error", Probe.ActiveError.ToString() }
                    };
                    Mediator.Publish("LogError", outb_dict);
                    return false;
                }
            }
            return true;
        }

        //function used to open the serial port
        private bool OpenSerialPort()
        {
            //try to open the serial port
            try
            {
                // Every setting is read from the probe on each open, so values stored by the last
                // Connect take effect the next time the port is reopened. Any failure, such as a
                // missing or busy port or an invalid setting, is logged and returns false.
                _serialPort.PortName = _probe.ComPort;
                _serialPort.BaudRate = _probe.BaudRate;
                _serialPort.Parity = _probe.Parity;
                _serialPort.StopBits = _probe.StopBits;
                // Writes and reads may block for up to 10000 ms each, and the write buffer holds
                // 4200 bytes.
                _serialPort.WriteTimeout = 10000;
                _serialPort.ReadTimeout = 10000;
                _serialPort.WriteBufferSize = 4200;
                _serialPort.DataBits = _probe.DataBits;
                _serialPort.Open();
            }
            catch (Exception ex)
            {
                Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                {
                    { "Source", "CommsToolbar" },
                    { "Object", "SerialPort" },
                    { "Error", ex.Message }
                    
                };
                Mediator.Publish("LogError", outb_dict);
                return false;
            }
            return true;
        }

        private bool WriteToSerialPort(byte[] a_tx_buff)
        {
            try
            {
                // Sends the whole packet, then logs it in hex to the comms log, or to the firmware
                // log during an update. Any exception is logged and returns false.
                _serialPort.Write(a_tx_buff, 0, a_tx_buff.Length);
                if (Probe.Status != MainProbe.State.UPDATING)
                    Mediator.Publish("BackAndForthComms", "Tx: " + BitConverter.ToString(a_tx_buff));
                else
                    Mediator.Publish("UpdateFirmwareUpdateCommsLog", "Tx: " + BitConverter.ToString(a_tx_buff));
            }
            catch (Exception ex)
            {
                Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                {
                    { "Source", "CommsToolbar" },
                    { "Object", "SerialPort" },
                    { "Error", ex.Message }
                };
                Mediator.Publish("LogError", outb_dict);
                return false;
            }
            return true;
        }

        //function used to read from the serial port, attempts to read rx'ed data for a specific amount of time.
        private int ReadFromSerialPort(byte[] a_rx_buffer, int a_rx_buff_index)
        {
            int num_bytes_read = 0;
            // Only bytes already buffered by the port are read. With none waiting it returns 0 at
            // once, and that 0 is what tells ListenToSerialPort the line has gone quiet.
            int bytes_to_rx = _serialPort.BytesToRead;
            if (bytes_to_rx == 0)
                return bytes_to_rx;

            // A 25 ms cancellation token is passed to the read. Result blocks until the read ends
            // and rethrows any failure wrapped in an AggregateException, which is logged, and 0 is
            // returned. A read that would run past the end of the buffer also fails inside the
            // try.
            using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 0, 0, 25)))
            {
                try
                {
                    // The count is what ReadAsync read, which may be fewer than were waiting.
                    num_bytes_read = _serialPort.BaseStream.ReadAsync(a_rx_buffer, a_rx_buff_index, bytes_to_rx, cts.Token).Result;
                }                
                catch (Exception ex)
                {
                    Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                    {
                        { "Source", "CommsToolbar" },
                        { "Object", "SerialPort" },
                        { "Error", ex.Message }
                    };
                    Mediator.Publish("LogError", outb_dict);
                }
            }
            return num_bytes_read;
        }

        /// <summary>
        /// Polls the port every 100 ms and appends each chunk to Probe.RxBuff at start_index, then
        /// returns the total collected. It returns 0 if the port is found closed, and it closes the
        /// port itself after a quiet read.
        /// </summary>
        private int ListenToSerialPort(MainProbe.ModbusControlChars a_ctrl_char)
        {
            // The upper limit on the total; for WRITE_FIRMWARE it drops to 7 after the first pass.
            int max_message_len = 100000;
            int start_index = 0;
            int attempt_count = 0;

            while (start_index < max_message_len)
            {
                Thread.Sleep(100);

                attempt_count++;

                // A closed port returns 0 even if bytes were already collected, so the caller
                // treats this attempt as having received nothing.
                if (!_serialPort.IsOpen)
                {
                    Dictionary<string, string> outb_dict = new Dictionary<string, string>()
                    {
                        { "Source", "CommsToolbar" },
                        { "Object", "Serial Port" },
                        { "Error", "Port timed out and closed." }
                    };
                    Mediator.Publish("LogError", outb_dict);
                    return 0;
                }

                Probe.BytesRxd = ReadFromSerialPort(Probe.RxBuff, start_index);
                start_index += Probe.BytesRxd;

                if (_serialPort == null)
                    return 0;

                //if the probe is not responding to our request, stop listening.
                if ((_probe.BytesRxd == 0) && (attempt_count > 5))
                {
                    _serialPort.Close();
                    break;
                }
                if (a_ctrl_char == MainProbe.ModbusControlChars.WRITE_FIRMWARE)
                {
                    // A firmware write reply ends listening once 7 or more bytes are in. For
                    // example, 8 bytes in one read make start_index 8, the loop ends, and 8 is
                    // returned.
                    max_message_len = 7;
                }
            }

            return start_index;
        }
    }
}
