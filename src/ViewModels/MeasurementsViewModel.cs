/*
 * Shows live probe readings as four stacked line charts (voltage, temperature, signal quality and
 * velocity) and as text labels, and rebuilds those charts when unit or visibility settings change.
 * The constructor fills _chartdata in a fixed order and only then builds the plot, because
 * CreatePlotModel and the timer index entries 0 to 3 directly. A one-second timer counts ticks
 * and, once the probe's Measurement_Interval is reached, reads each series' register through
 * Mediator "ModbusCommsTx" messages. It then appends the values to both _chartdata and the live
 * PlotModel, rescales the axes and refreshes the labels. RedrawPlot converts the stored history to
 * new units, and a disconnect clears the visible history; both rebuild the whole PlotModel from
 * _chartdata.
 */
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Media;
using System.Windows.Input;
using Manager.Operations;
using Manager.Models;
using CommunityToolkit.Mvvm.Input;
using Manager.Resources.Languages;

namespace Manager.ViewModels
{
    /// <summary>
    /// Gets its data and triggers through Mediator messages, subscribing in the constructor, and
    /// shares the MainProbe, whose Status, MsgRxd, ActiveError and ModbusMemory it reads after each
    /// publish.
    /// </summary>
    public class MeasurementsViewModel : ViewModelBase
    {
        private MainProbe _probe;
        private PlotModel _plot_model;
        private PlotModel _signals_model;
        /// <summary>
        /// Counts timer ticks since the last poll. A poll runs once it reaches the interval table
        /// entry and resets it to 0. ForceMeasurement and the end of the timer handler preset it to
        /// change when the next poll happens.
        /// </summary>
        private int _interval_timer;

        private string _velocity_reading;
        private Brush _velocity_colour;
        private string _signal_quality_reading;
        private string _temperature_reading;
        private string _voltage_reading;

        private int _selectedTab;

        private IWindowService windowServiceMeasurementOptions;

        public string TabTitle { get; protected set; }
        public PlotModel PlotModel  { get { return _plot_model;  } set { _plot_model = value;    NotifyPropertyChanged("PlotModel"); } }
        public MainProbe Probe      { get { return _probe;  } set { _probe = value;    NotifyPropertyChanged("Probe"); } }
        /// <summary>
        /// Has no setter, so MeasurementViewModelUpdateGUI raises its change notice. It is false
        /// while a poll sets Status to COMMUNICATING.
        /// </summary>
        public bool IsEnabled       { get { if (Probe.Status == MainProbe.State.CONNECTED) { return true; } else { return false; }; } }
        public int SelectedTab      { get { return _selectedTab; } set { _selectedTab = value; NotifyPropertyChanged("SelectedTab"); } }
        /// <summary>
        /// The four reading strings are copied from the series legends after every poll and every
        /// plot rebuild.
        /// </summary>
        public string VelocityReading { get { return _velocity_reading; } set { _velocity_reading = value; NotifyPropertyChanged("VelocityReading"); } }
        /// <summary>
        /// Set as a side effect of GetTraceInfo for velocity series: red for a negative reading,
        /// black otherwise.
        /// </summary>
        public Brush VelocityColour { get { return _velocity_colour; } set { _velocity_colour = value; NotifyPropertyChanged("VelocityColour"); } }
        public string SignalQualityReading { get { return _signal_quality_reading; } set { _signal_quality_reading = value; NotifyPropertyChanged("SignalQualityReading"); } }
        public string TemperatureReading { get { return _temperature_reading; } set { _temperature_reading = value; NotifyPropertyChanged("TemperatureReading"); } }
        public string VoltageReading { get { return _voltage_reading; } set { _voltage_reading = value; NotifyPropertyChanged("VoltageReading"); } }
        
        public ICommand Button_ForceMeasurement { get; set; }
        public ICommand Button_MeasurementOptions { get; set; }

        // NOTE: Temporary
        private double _xValue = 1;
        /// <summary>
        /// The constructor fixes the order: 0 voltage, 1 temperature, 2 signal quality, 3 velocity.
        /// The label updates use these indexes, and index 0's timestamps set the time axis range.
        /// </summary>
        private List<ChartData> _chartdata = new List<ChartData> { };      // NOTE: Need list as the charts will be redrawn on UoM change

        /// <summary>
        /// Millimetres per unit, e.g. 1 in = 25.4 mm. RedrawPlot divides two entries to get the
        /// factor between the distance parts of two velocity units.
        /// </summary>
        private Dictionary<string, double> DISTANCE_CONVERSIONS = new Dictionary<string, double>
        {
            {"mm", 1 },
            {"cm", 10 },
            {"m", 1000 },
            {"in", 25.4 },
            {"ft", 304.8 },
        };

        /// <summary>
        /// Seconds per unit for the part after the slash of a velocity unit. Here "m" is the minute
        /// in "ft/m", not the metre in the distance table.
        /// </summary>
        private Dictionary<string, double> TIME_CONVERSIONS = new Dictionary<string, double>
        {
            {"s", 1 },
            {"m", 60 }
        };

        /// <summary>
        /// Only the ratio of the two entries is used: 9/5 or 5/9. RedrawPlot pairs it with a 32
        /// degree offset.
        /// </summary>
        private Dictionary<string, double> TEMPERATURE_CONVERSIONS = new Dictionary<string, double>
        {
            {"Celsius", 5 },
            {"Fahrenheit", 9 }
        };

        /// <summary>
        /// Elapsed runs on a thread-pool thread because no SynchronizingObject is set. For that
        /// reason the plot invalidation in the handler is sent to the UI thread through the
        /// Dispatcher.
        /// </summary>
        private System.Timers.Timer measurementTimer = new System.Timers.Timer();

        private WindowMeasurementOptions windowMeasurementOptions = new WindowMeasurementOptions();

        /// <summary>
        /// Order matters here. The series list must exist before CreatePlotModel reads
        /// _chartdata[0] to [3], and the timer starts last so its first tick finds a PlotModel.
        /// </summary>
        public MeasurementsViewModel(MainProbe a_probe)
        {
            TabTitle = Language.Measurements;

            _probe = a_probe;

            string strVelocity, strVelocityFormat, strTemperature;
            // The velocity unit setting picks both the register key suffix and the tracker's
            // decimal places; larger units show more decimals. An unknown setting falls back to
            // the mm/s key, but the series UoM below still takes the raw setting text.
            switch (Properties.Settings.Default.velocityUnits)
            {
                case "mm/s":
                    strVelocity = "Velocity_mms";
                    // In an OxyPlot LineSeries tracker, {1} and {2} are the X axis title and
                    // value, and {3} and {4} are the Y axis title and value; 0.# shows at most one
                    // decimal.
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                case "cm/s":
                    strVelocity = "Velocity_cms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "m/s":
                    strVelocity = "Velocity_Ms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "in/s":
                    strVelocity = "Velocity_ins";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "ft/s":
                    strVelocity = "Velocity_fts";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "ft/m":
                    strVelocity = "Velocity_ftm";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                default:
                    strVelocity = "Velocity_mms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;
            }

            // Only the exact text "Fahrenheit" selects the Temperature_F key; every other setting
            // value reads Temperature_C.
            switch (Properties.Settings.Default.temperatureUnits)
            {
                case "Celcius":
                    strTemperature = "Temperature_C";
                    break;
                case "Fahrenheit":
                    strTemperature = "Temperature_F";
                    break;
                default:
                    strTemperature = "Temperature_C";
                    break;
            }

            // Key does three jobs: it names the register read in each poll, it is the Y axis key,
            // and it is the YAxisKey that links the LineSeries to that axis. Points and Datetimes
            // are parallel lists that grow together.
            _chartdata.Add(new ChartData
            {
                legend = "",
                cs = new ChartSeries
                {
                    Key = "Voltage",
                    Title = Language.Voltage,
                    UoM = "V",
                    Visible = Properties.Settings.Default.voltageVisible,
                    Points = new List<double> { },
                    Datetimes = new List<double> { },
                    Color = OxyColors.Red,
                    Tracker = "{1}: {2}\n{3}: {4:0.#}",
                }
            });

            // UoM holds the whole setting text. GetTraceInfo uses only its first letter for the
            // label and for choosing the Celsius or Fahrenheit ranges.
            _chartdata.Add(new ChartData
            {
                legend = "",
                cs = new ChartSeries
                {
                    Key = strTemperature,
                    Title = Language.Temperature,
                    UoM = Properties.Settings.Default.temperatureUnits,
                    Visible = Properties.Settings.Default.temperatureVisible,
                    Points = new List<double> { },
                    Datetimes = new List<double> { },
                    Color = OxyColors.Blue,
                    Tracker = "{1}: {2}\n{3}: {4:0.#}",
                }
            });

            _chartdata.Add(new ChartData
            {
                legend = "",
                cs = new ChartSeries
                {
                    Key = "Signal_Quality",
                    Title = Language.SignalQuality,
                    UoM = "%",
                    Visible = Properties.Settings.Default.qualityVisible,
                    Points = new List<double> { },
                    Datetimes = new List<double> { },
                    Color = OxyColors.Orange,
                    Tracker = "{1}: {2}\n{3}: {4:0.#}",
                }
            });

            // Velocity must stay at index 3 because VelocityReading is read from _chartdata[3].
            _chartdata.Add(new ChartData
            {
                legend = "",
                cs = new ChartSeries
                {
                    Key = strVelocity,
                    Title = Language.Velocity,
                    UoM = Properties.Settings.Default.velocityUnits,
                    Visible = Properties.Settings.Default.velocityVisible,
                    Points = new List<double> { },
                    Datetimes = new List<double> { },
                    Color = OxyColors.Green,
                    Tracker = strVelocityFormat,
                }
            });

            // Create buttons
            Button_ForceMeasurement = new RelayCommand(ForceMeasurement, ButtonIsEnabled);
            // ButtonIsEnabled always returns true, so neither command ever reports itself
            // unavailable.
            Button_MeasurementOptions = new RelayCommand(OpenMeasurementOptions, ButtonIsEnabled);

            // The handlers run whenever any part of the program publishes these names. The timer
            // handler here also publishes MeasurementViewModelUpdateGUI twice per poll.
            Mediator.Subscribe("RedrawPlot", RedrawPlot);
            Mediator.Subscribe("MeasurementViewModelUpdateGUI", MeasurementViewModelUpdateGUI);

            PlotModel = CreatePlotModel();

            measurementTimer.Elapsed += MeasurementTimer_Elapsed;
            // At 1000 ms per tick, the entries of the interval table are counts of ticks, i.e.
            // seconds.
            measurementTimer.Interval = 1000;
            measurementTimer.Start();
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Writes zero, high byte first as Modbus registers expect, to the Measurements_Complete
        /// holding register. It then presets the tick counter from the cached Measurement_Interval
        /// and Measurement_Time values, so the next poll comes Measurement_Time ticks later.
        /// Example: index 2 gives 30 and Measurement_Time 10 gives 20, so the counter reaches 30
        /// after 10 ticks.
        /// </summary>
        private void ForceMeasurement()
        {
            // Reset registers if necessary
            byte[] data = BitConverter.GetBytes((ushort)0);
            // BitConverter produces host byte order; reversing the two bytes gives big-endian
            // order on little-endian hosts.
            Array.Reverse(data);

            Dictionary<string, object> tx = new Dictionary<string, object>
            {
                {"Register", _probe.ModbusMemory.GetModbusRegisterInfo("Measurements_Complete") },
                {"ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                {"Payload", data }
            };

            Mediator.Publish("ModbusCommsTx", tx);

            // Read from the probe's cached register memory, not from the device; null means the
            // register has not been read yet.
            dynamic measurement_interval = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Interval");
            // Same table as the timer handler: the register value is an index and the entry is the
            // poll period in ticks.
            var measurement_intervals = new List<int> { 15, 15, 30, 60, 120, 300, 600, 900, 1200, 1800, 3600 };
            dynamic measurement_time = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Time");
            // Values not read from the probe yet give no starting point.
            if (measurement_interval == null || measurement_time == null)
                return;

            _interval_timer = (measurement_intervals[measurement_interval] - measurement_time);

        }

        /// <summary>
        /// Assigns the window created with this view model to the service field on first use, then
        /// asks it for a new window on every call.
        /// </summary>
        private void OpenMeasurementOptions()
        {
            // Create the window object
            if (this.windowServiceMeasurementOptions == null)
            {
                this.windowServiceMeasurementOptions = this.windowMeasurementOptions;
            }

            this.windowServiceMeasurementOptions.CreateWindow();
        }

        /// <summary>
        /// Each tick runs only while the probe is CONNECTED. The steps are: advance the counter,
        /// and poll once it reaches the interval. A poll broadcasts COMMUNICATING, reads all four
        /// registers in list order and appends the values. It then rescales the axes, refreshes the
        /// labels and time axis, and broadcasts CONNECTED again. A missing reply ends the tick
        /// early, skipping the later steps.
        /// </summary>
        private void MeasurementTimer_Elapsed(object sender, EventArgs e)
        {
            // Return if the probe isn't connected
            if (_probe.Status != MainProbe.State.CONNECTED)
                return;

            // Get the current time
            DateTime datetime = DateTime.Now;

            // Check the timer value
            _interval_timer++;
            // The counter is advanced before this check, so ticks still count while the interval
            // is unknown or out of range.
            dynamic measurement_interval = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Interval");
            if (measurement_interval == null)
                return;

            // Only 0 to 10 index the 11-entry table below; any other value skips the tick.
            if (measurement_interval < 0 || measurement_interval >= 11)
                return;

            List<int> measurement_intervals = new List<int> { 15, 15, 30, 60, 120, 300, 600, 900, 1200, 1800, 3600 };

            // Example: index 3 gives 60, so a poll runs on every 60th connected tick.
            if (_interval_timer < measurement_intervals[measurement_interval])
                return;

            _interval_timer = 0;

            // Read Modbus
            _probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            // All four series are read, hidden or not, so hidden series keep collecting history
            // that CreatePlotModel can draw later.
            foreach (ChartData ch in _chartdata)
            {
                // Add the measurement values
                Dictionary<string, object> tx = new Dictionary<string, object>
                {
                    {"ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    {"Register", _probe.ModbusMemory.GetModbusRegisterInfo(ch.cs.Key) }
                };

                // MsgRxd is checked straight after Publish returns, with no wait in between.
                Mediator.Publish("ModbusCommsTx", tx);

                // Stops the whole poll at the first register that gets no reply, so later series
                // get no point for this tick; the probe is CONNECTED again for the next one.
                if (!_probe.MsgRxd)
                {
                    _probe.Status = MainProbe.State.CONNECTED;
                    // The probe's current error is logged under the comms toolbar source before
                    // the tick ends.
                    Dictionary<string, string> args = new Dictionary<string, string>
                    {
                        {"Source", "CommsToolbar" },
                        { "Object", "Probe" },
                        { "Error", _probe.ActiveError.ToString() }
                    };
                    Mediator.Publish("LogError", args);

                    return;
                }
                else
                {
                    // A null cached value adds neither a point nor a timestamp, so Points and
                    // Datetimes stay the same length.
                    object obj = _probe.ModbusMemory.GetModbusRegisterValue(ch.cs.Key);

                    if (obj != null)
                    {
                        ch.cs.Points.Add(Convert.ToDouble(obj));
                        // Every series filled this tick gets the same timestamp. The loop below
                        // relies on this to tell which series got a point.
                        ch.cs.Datetimes.Add(DateTimeAxis.ToDouble(datetime));
                    }
                }
            }

            // Recreate chart info
            for (int i = 0; i < _chartdata.Count; i++)
            {
                ChartData x = _chartdata[i];
                // A series that got no value this tick keeps its chart as it was.
                if (x.cs.Datetimes.Count == 0 || x.cs.Datetimes[x.cs.Datetimes.Count - 1] != DateTimeAxis.ToDouble(datetime))
                    continue;

                // Only visible series have a LineSeries in the model, so a hidden series adds
                // nothing here, but its history stays in _chartdata.
                for (int j = 0; j < PlotModel.Series.Count; j++)
                {
                    if(((PlotModel.Series[j] as LineSeries).YAxisKey == x.cs.Key))
                    {
                        (PlotModel.Series[j] as LineSeries).Points.Add(new DataPoint(DateTimeAxis.ToDouble(datetime), x.cs.Points[x.cs.Points.Count - 1]));
                    }
                }

                // Min and Max span the whole stored history, so the axis range follows the
                // extremes, not just the latest value.
                ChartInfo chartinfo = GetTraceInfo(x.cs.Key, x.cs.UoM, x.cs.Points[x.cs.Points.Count - 1], x.cs.Points.Min(), x.cs.Points.Max());

                x.legend = chartinfo.Name;
                // ChartData is a struct, so the legend change on the copy must be written back.
                _chartdata[i] = x;

                if (x.cs.Visible)
                {
                    // Hidden series have no axis, so their computed range is used only for the
                    // legend text.
                    for (int j = 0; j < PlotModel.Axes.Count; j++)
                    {
                        if (((PlotModel.Axes[j] as LinearAxis).Key == x.cs.Key))
                        {
                            PlotModel.Axes[j].Minimum = chartinfo.Min;
                            PlotModel.Axes[j].Maximum = chartinfo.Max;
                            // The major step spans the whole axis, so major gridlines sit only at
                            // its ends. Example: voltage readings up to 12 give 0 to 15, a major
                            // step of 15 and a minor step of 3.
                            PlotModel.Axes[j].MajorStep = chartinfo.Max < chartinfo.Min ? Math.Abs(chartinfo.Min - chartinfo.Max) : Math.Abs(chartinfo.Max - chartinfo.Min);
                            PlotModel.Axes[j].MinorStep = PlotModel.Axes[j].MajorStep / 5.0;
                        }
                    }
                }
            }

            // Changing Data Labels
            VelocityReading = _chartdata[3].legend;
            SignalQualityReading = _chartdata[2].legend;
            TemperatureReading = _chartdata[1].legend;
            VoltageReading = _chartdata[0].legend;

            // Restores CONNECTED and broadcasts again so all views re-enable after a finished
            // poll.
            _probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool> { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            // Update chart axis
            if (_chartdata[0].cs.Datetimes.Count > 0)
            {
                // Axes[0] is the time axis because CreatePlotModel adds it first. It is stretched
                // from the first to the latest voltage timestamp, so it stays still if voltage
                // never gets a value.
                PlotModel.Axes[0].Minimum = _chartdata[0].cs.Datetimes[0];
                PlotModel.Axes[0].Maximum = _chartdata[0].cs.Datetimes[_chartdata[0].cs.Datetimes.Count - 1];
            }

            // Redraw the plot model
            Application.Current.Dispatcher.Invoke(delegate
            {
                // Passing true makes OxyPlot re-read the series points as well as redraw.
                PlotModel.InvalidatePlot(true);
                _xValue++;
            });

            // Resume measurements if paused
            if (PlotModel.Series.Count > 0 && (PlotModel.Series[0] as LineSeries).Points.Count < 2)
            {
                // While the first visible series has fewer than two points, the counter is set one
                // short of the interval so the next tick polls again. Example: with a 30-tick
                // interval, the first poll leaves one point and sets 29, so a second point arrives
                // one tick later.
                _interval_timer = (measurement_intervals[measurement_interval] - 1);
            }
        }

        /// <summary>
        /// A value type: a copy read from the list shares the same cs object, so edits to cs reach
        /// the list, but legend changes must be stored back by index.
        /// </summary>
        private struct ChartData
        {
            public string legend;
            public ChartSeries cs;
        }

        /// <summary>
        /// Holds the label text and axis bounds GetTraceInfo returns; unset bounds default to 0.
        /// </summary>
        private struct ChartInfo
        {
            public string Name;
            public double Min;
            public double Max;
        }

        /// <summary>
        /// Builds the label from the latest value and picks axis bounds for a series. The min bound
        /// is the first entry of levels_min below a_min, and the max bound the first entry of
        /// levels_max above a_max. A bound keeps its earlier value (fixed, or 0) when no entry
        /// qualifies. Example, mm/s with min -300 and max 800: Min -500 and Max 1000. A key with no
        /// known prefix gets a null name and 0 to 0.
        /// </summary>
        private ChartInfo GetTraceInfo(string a_key, string a_UoM, double a_value, double a_min, double a_max)
        {
            double[] levels_min = { };
            double[] levels_max = { };
            ChartInfo ch = new ChartInfo();

            // :: If Velocity ::
            if (a_key.StartsWith("Velocity"))
            {
                // Change text color if the pipe is flowing in reverse
                if (a_value < 0)
                {
                    // This colour change happens on every call for a velocity key, including the
                    // all-zero call for an empty series.
                    VelocityColour = Brushes.Red;
                }
                else
                {
                    VelocityColour = Brushes.Black;
                }

                if (a_key.EndsWith("mms"))
                {
                    // Each unit has its own label precision and range tables; both tables start at
                    // 0, so a range always includes zero.
                    ch.Name = a_value.ToString("0") + " " + a_UoM;

                    levels_min = new double[] { 0, -250, -500, -1000, -2000, -5000 };
                    levels_max = new double[] { 0, 250, 500, 1000, 2000, 5000 };
                }
                else if (a_key.EndsWith("cms"))
                {
                    ch.Name = a_value.ToString("0.0") + " " + a_UoM;

                    levels_min = new double[] { 0, -25, -50, -100, -200, -500 };
                    levels_max = new double[] { 0, 25, 50, 100, 200, 500 };
                }
                else if (a_key.EndsWith("Ms"))
                {
                    ch.Name = a_value.ToString("0.000") + " " + a_UoM;

                    levels_min = new double[] { 0, -0.25, -0.5, -1, -2, -5 };
                    levels_max = new double[] { 0, 0.25, 0.5, 1, 2, 5 };
                }
                else if (a_key.EndsWith("ins"))
                {
                    ch.Name = a_value.ToString("0.00") + " " + a_UoM;

                    levels_min = new double[] { 0, -10, -25, -50, -100, -250 };
                    levels_max = new double[] { 0, 10, 25, 50, 100, 250 };
                }
                else if (a_key.EndsWith("fts"))
                {
                    ch.Name = a_value.ToString("0.000") + " " + a_UoM;

                    levels_min = new double[] { 0, -1, -2.5, -5, -10, -20 };
                    levels_max = new double[] { 0, 1, 2.5, 5, 10, 20 };
                }
                else if (a_key.EndsWith("ftm"))
                {
                    ch.Name = a_value.ToString("0.0") + " " + a_UoM;

                    levels_min = new double[] { 0, -50, -100, -200, -500, -1000 };
                    levels_max = new double[] { 0, 50, 100, 200, 500, 1000 };
                }
            }

            // :: If Signal Quality ::
            else if (a_key.StartsWith("Signal_Quality"))
            {
                // Both tables are empty, so the range stays fixed at 0 to 100.
                ch.Name = a_value.ToString("0.0") + " " + a_UoM;

                levels_min = new double[] { };
                levels_max = new double[] { };

                ch.Min = 0;
                ch.Max = 100;
            }

            // :: If Temperature ::
            else if (a_key.StartsWith("Temperature"))
            {
                // UoM must be non-empty, as Substring(0, 1) throws on an empty string. The label
                // shows only the first letter, e.g. "21.5 F".
                ch.Name = a_value.ToString("0.0")+ " " + a_UoM.Substring(0, 1);

                levels_min = new double[] { };

                // Any unit not starting with C uses the Fahrenheit table. Example: a Celsius
                // maximum of 22 gives Min 0 and Max 25; readings of 100 or more leave Max at 0.
                if (a_UoM.Substring(0, 1) == "C")
                {
                    levels_max = new double[] { 25, 60, 100 };
                    ch.Min = 0;
                }
                else
                {
                    levels_max = new double[] { 80, 140, 200 };
                    ch.Min = 30;
                }
            }

            // :: If Voltage ::
            else if (a_key.StartsWith("Voltage"))
            {
                ch.Name = a_value.ToString("0.0") + " " + a_UoM;

                levels_min = new double[] { };
                // Max is 30 by default and drops to 15 when every reading is below 15.
                levels_max = new double[] { 15, 30 };

                ch.Min = 0;
                ch.Max = 30;
            }

            // :: Loop to find the best minimum level
            foreach (var i in levels_min)
            {
                if (i < a_min)
                {
                    ch.Min = i;
                    break;
                }
            }

            // :: Loop to find the best maximum level
            foreach (var i in levels_max)
            {
                if (i > a_max)
                {
                    ch.Max = i;
                    break;
                }
            }

            return ch;
        }

        /// <summary>
        /// Rebuilds the entire PlotModel from _chartdata. It first re-syncs keys, trackers and
        /// visibility with the current settings, then stacks one Y axis and one LineSeries per
        /// visible series from bottom to top. It also refreshes every legend and reading label.
        /// </summary>
        private PlotModel CreatePlotModel()
        {
            double height_factor = 1;
            double height_gap = 0;
            int cnt = 0;

            string strVelocityFormat;
            string strVelocity;
            string strTemperature;

            // Same mapping as the constructor, repeated so a settings change takes effect on
            // rebuild.
            switch (Properties.Settings.Default.velocityUnits)
            {
                case "mm/s":
                    strVelocity = "Velocity_mms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                case "cm/s":
                    strVelocity = "Velocity_cms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "m/s":
                    strVelocity = "Velocity_Ms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "in/s":
                    strVelocity = "Velocity_ins";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "ft/s":
                    strVelocity = "Velocity_fts";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "ft/m":
                    strVelocity = "Velocity_ftm";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                default:
                    strVelocity = "Velocity_mms";
                    strVelocityFormat = "{1}: {2}\n{3}: {4:0.#}";
                    break;

            }

            switch (Properties.Settings.Default.temperatureUnits)
            {
                case "Celcius":
                    strTemperature = "Temperature_C";
                    break;
                case "Fahrenheit":
                    strTemperature = "Temperature_F";
                    break;
                default:
                    strTemperature = "Temperature_C";
                    break;
            }

            // Correct UoM on first load
            for (int i = 0; i < _chartdata.Count; i++)
            {
                if(_chartdata[i].cs.Key.StartsWith("Velocity"))
                {
                    _chartdata[i].cs.Key= strVelocity;
                    _chartdata[i].cs.Visible = Properties.Settings.Default.velocityVisible;
                    _chartdata[i].cs.Tracker = strVelocityFormat;
                }
                if (_chartdata[i].cs.Key.StartsWith("Signal_Quality"))
                {
                    _chartdata[i].cs.Visible = Properties.Settings.Default.qualityVisible;
                }
                if (_chartdata[i].cs.Key.StartsWith("Temperature"))
                {
                    _chartdata[i].cs.Key = strTemperature;
                    _chartdata[i].cs.Visible = Properties.Settings.Default.temperatureVisible;
                }
                if (_chartdata[i].cs.Key.StartsWith("Voltage"))
                {
                    _chartdata[i].cs.Visible = Properties.Settings.Default.voltageVisible;
                }
            }

            // Count number of charts to be displayed
            foreach (var ch in _chartdata)
            {
                if (ch.cs.Visible == true)
                {
                    cnt++;
                }
            }

            // Gap is 3% of the chart height
            if (cnt > 1)
            {
                // Example: four visible series give (1 - 0.09) / 4 = 0.2275 each. With 0.03 gaps
                // the axes span 0 to 0.2275, 0.2575 to 0.485, 0.515 to 0.7425 and 0.7725 to 1.
                height_factor = (1.0 - (0.03 * (cnt - 1))) / cnt;
                height_gap = 0.03;
            }
            else
            {
                height_factor = 1.0;
                height_gap = 0;
            }

            PlotModel myPlotModel = new PlotModel();

            // Create the Time Axis at the bottom
            double start;
            double end;

            // The time range follows the voltage timestamps; with none yet, it shows the last ten
            // seconds.
            if (_chartdata[0].cs.Datetimes.Count > 0)
            {
                start = _chartdata[0].cs.Datetimes[0];
                end = _chartdata[0].cs.Datetimes[_chartdata[0].cs.Datetimes.Count - 1];
            }
            else
            {
                start = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-10));
                end = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(0));
            }
            myPlotModel.Axes.Add(new DateTimeAxis
            {
                Title = Language.Time,
                Position = AxisPosition.Bottom,
                Minimum = start,
                Maximum = end,
                MinorStep = 60,
                MinorGridlineStyle = LineStyle.Dot,
                StringFormat = "HH:mm:ss",
                IsZoomEnabled = false,
                IsPanEnabled = false,
            });

            // Create the left Y-axes and plot data
            double start_pos = 0;
            double end_pos = height_factor;

            // Loop through charts and draw data
            for (int i = 0; i < _chartdata.Count; i++)
            {
                ChartData x = _chartdata[i];
                ChartInfo ch;

                // Always true, so zoom and pan are always switched off on the Y axes.
                bool is_Interaction_Enabled = true;

                // Get the chart legend and ranges
                if (x.cs.Points.Count > 0)
                {
                    ch = GetTraceInfo(x.cs.Key, x.cs.UoM, x.cs.Points[x.cs.Points.Count - 1], x.cs.Points.Min(), x.cs.Points.Max());
                }
                else
                {
                    // An empty series gets bounds as if every value were 0; for mm/s velocity that
                    // is -250 to 250.
                    ch = GetTraceInfo(x.cs.Key, x.cs.UoM, 0.0, 0.0, 0.0);
                }
                x.legend = ch.Name;
                _chartdata[i] = x;

                // Hidden series get no axis or LineSeries and do not advance the stacking
                // position.
                if (x.cs.Visible)
                {
                    
                    double major_step = ch.Max < ch.Min ? Math.Abs(ch.Min - ch.Max) : Math.Abs(ch.Max - ch.Min);
                    double minor_step = major_step / 5.0;

                    // When Min equals Max the step would be 0, so Max is used instead, and Maximum
                    // below is raised by 1 to give the axis a span.
                    if (major_step == 0)
                    {
                        major_step = ch.Max;
                    }
                    if (minor_step == 0)
                    {
                        minor_step = ch.Max / 5.0;
                    }

                    myPlotModel.Axes.Add(new LinearAxis
                    {
                        Title = x.cs.Title + "\n(" + x.cs.UoM + ")",
                        Key = x.cs.Key,

                        Minimum = ch.Min,
                        Maximum = ch.Max == ch.Min ? ch.Max + 1 : ch.Max,
                        MajorStep = major_step,
                        MinorStep = minor_step,
                        MajorGridlineStyle = LineStyle.Solid,
                        MinorGridlineStyle = LineStyle.Dot,

                        EndPosition = end_pos,
                        StartPosition = start_pos,

                        IsZoomEnabled = !is_Interaction_Enabled,
                        IsPanEnabled = !is_Interaction_Enabled,
                    });

                    // The series title carries the latest value with one decimal; it is set only
                    // here, not by the timer.
                    if (x.cs.Points.Count() > 0)
                    {
                        myPlotModel.Series.Add(new LineSeries
                        {
                            Title = x.cs.Title + " " + x.cs.Points[x.cs.Points.Count - 1].ToString("0.0"),
                            YAxisKey = x.cs.Key,
                            TrackerFormatString = x.cs.Tracker,
                            Color = x.cs.Color,
                        });

                        // Index j pairs both lists, which stay the same length because the timer
                        // appends to them together.
                        for (int j = 0; j < x.cs.Points.Count(); j++)
                        {
                            (myPlotModel.Series[myPlotModel.Series.Count - 1] as LineSeries).Points.Add(new DataPoint(x.cs.Datetimes[j], x.cs.Points[j]));
                        }
                    }
                    else
                    {
                        myPlotModel.Series.Add(new LineSeries
                        {
                            Title = x.cs.Title,
                            YAxisKey = x.cs.Key,
                            TrackerFormatString = x.cs.Tracker,
                            Color = x.cs.Color,
                        });
                    }

                    // Moves to the slot above: one chart height plus the gap.
                    start_pos = start_pos + (height_factor + height_gap);
                    end_pos = start_pos + height_factor;
                }
            }

            // Changing Data Labels
            VelocityReading = _chartdata[3].legend;
            SignalQualityReading = _chartdata[2].legend;
            TemperatureReading = _chartdata[1].legend;
            VoltageReading = _chartdata[0].legend;

            return myPlotModel;
        }


        /// <summary>
        /// Converts the stored history of velocity and temperature in place from each series' UoM
        /// to the current setting, then rebuilds the plot. Every unit involved must be a key in the
        /// conversion tables, since a missing key throws. conversion_factor carries over between
        /// series and unit parts.
        /// </summary>
        public void RedrawPlot(object arg)
        {
            double conversion_factor = 0.0;

            // Recalculate chart data using settings:
            foreach (ChartData x in _chartdata)
            {
                if (x.cs.Key.StartsWith("Velocity"))
                {
                    // Units
                    if (x.cs.UoM != Properties.Settings.Default.velocityUnits)
                    {
                        // Splits units like "ft/s" into distance and time parts, compared position
                        // by position.
                        string[] arrChartUnits = x.cs.UoM.Split('/');
                        string[] arrSettings = Properties.Settings.Default.velocityUnits.Split('/');

                        for (int i = 0; i < arrSettings.Length; i++)
                        {
                            if (arrSettings[i] != arrChartUnits[i])
                            {
                                if (i == 0)
                                {
                                    // Example, mm/s to cm/s: 10 / 1 = 10, so 500 becomes 50.
                                    conversion_factor = DISTANCE_CONVERSIONS[arrSettings[i]] / DISTANCE_CONVERSIONS[arrChartUnits[i]];
                                }
                                else if (i == 1)
                                {
                                    // Inverted ratio because time is the divisor. Example, ft/s to
                                    // ft/m: 1 / 60, and dividing by it turns 2 into 120.
                                    conversion_factor = TIME_CONVERSIONS[arrChartUnits[i]] / TIME_CONVERSIONS[arrSettings[i]];
                                }

                                // Apply conversion factor:
                                for (int j = 0; j < x.cs.Points.Count; j++)
                                {
                                    x.cs.Points[j] /= conversion_factor;
                                }
                            }

                            x.cs.UoM = Properties.Settings.Default.velocityUnits;
                        }
                    }
                }

                if (x.cs.Key.StartsWith("Temperature"))
                {
                    if (x.cs.UoM != Properties.Settings.Default.temperatureUnits)
                    {
                        string strTempChart = x.cs.UoM;
                        string strTempSettings = Properties.Settings.Default.temperatureUnits;

                        if (strTempSettings != strTempChart)
                        {
                            // Example, Celsius to Fahrenheit: 9 / 5, so 20 becomes 20 × 1.8 + 32 =
                            // 68. The reverse subtracts 32 before multiplying by 5/9, so 68 gives
                            // 20.
                            conversion_factor = TEMPERATURE_CONVERSIONS[strTempSettings] / TEMPERATURE_CONVERSIONS[strTempChart];

                            // Convert to Fahrenheit
                            if (TEMPERATURE_CONVERSIONS[strTempSettings] > TEMPERATURE_CONVERSIONS[strTempChart])
                            {
                                for (int i = 0; i < x.cs.Points.Count; i++)
                                {
                                    x.cs.Points[i] *= conversion_factor;
                                    x.cs.Points[i] += 32;
                                }
                            }

                            // Convert to Celcius
                            else
                            {
                                for (int i = 0; i < x.cs.Points.Count; i++)
                                {
                                    x.cs.Points[i] -= 32;
                                    x.cs.Points[i] *= conversion_factor;
                                }
                            }

                            // Update Settings
                            x.cs.UoM = Properties.Settings.Default.temperatureUnits;
                        }
                    }
                }
            }

            // Redraw Chart
            PlotModel = CreatePlotModel();

            // InvalidatePlot is sent to the UI thread because RedrawPlot is a Mediator handler and
            // may be called from any thread.
            Application.Current.Dispatcher.Invoke(delegate
            {
                PlotModel.InvalidatePlot(true);
            });


        }

        /// <summary>
        /// Raises the Probe and IsEnabled notices on every call. Only a DISCONNECTED status clears
        /// the history of visible series and rebuilds an empty plot; hidden series keep their
        /// points and timestamps.
        /// </summary>
        public void MeasurementViewModelUpdateGUI(object arg)
        {
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");

            if (_probe.Status == MainProbe.State.DISCONNECTED)
            {
                foreach (ChartData cs in _chartdata)
                {
                    if (cs.cs.Visible == true)
                    {
                        cs.cs.Points.Clear();
                        cs.cs.Datetimes.Clear();
                    }
                }

                PlotModel = CreatePlotModel();

                Application.Current.Dispatcher.Invoke(delegate
                {
                    PlotModel.InvalidatePlot(true);
                });
            }
        }
    }
}
