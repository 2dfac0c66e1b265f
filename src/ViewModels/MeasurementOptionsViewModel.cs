/*
 * Loads the plot display settings for velocity, signal quality, temperature and voltage from the
 * application settings into bindable properties, lets a view edit them, and writes them back when
 * the save command runs. The constructor fills two unit dropdowns with localized text, selects the
 * entry that matches each saved unit, then copies the visibility flags, ordinate locks and Y axis
 * limits. SaveMeasurementOptions copies the edits into Properties.Settings.Default and checks
 * every Y axis range. If a range is bad it publishes a LogError message through the mediator;
 * otherwise it persists the settings and publishes RedrawPlot.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Manager.ViewModels
{
    internal class MeasurementOptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// Plain backing fields for the properties below; none of them has a default other than the
        /// type's own, so every value comes from the constructor.
        /// </summary>
        private bool _velocity_visible;
        private bool _quality_visible;
        private bool _temperature_visible;
        private bool _voltage_visible;
        private bool _velocity_lock_ordinates;
        private bool _quality_lock_ordinates;
        private bool _temperature_lock_ordinates;
        private bool _voltage_lock_ordinates;
        private int _velocity_y_axis_min;
        private int _quality_y_axis_min;
        private int _temperature_y_axis_min;
        private int _voltage_y_axis_min;
        private int _velocity_y_axis_max;
        private int _quality_y_axis_max;
        private int _temperature_y_axis_max;
        private int _voltage_y_axis_max;
        /// <summary>
        /// Both unit lists hold localized display text, not the invariant values kept in the
        /// settings.
        /// </summary>
        private ObservableCollection<string> _velocity_units;
        private ObservableCollection<string> _temperature_units;
        private string _selected_velocity_units;
        private string _selected_temperature_units;

        public bool VelocityVisible { get { return _velocity_visible; } set { _velocity_visible = value; } }

        public bool SignalQualityVisible { get { return _quality_visible; } set { _quality_visible = value; } }

        public bool TemperatureVisible { get {  return _temperature_visible; } set {  _temperature_visible = value; } }

        public bool VoltageVisible { get {  return _voltage_visible; } set {  _voltage_visible = value; } }


        public bool VelocityLockOrdinates { get { return _velocity_lock_ordinates; } set { _velocity_lock_ordinates = value; } }

        public bool SignalQualityLockOrdinates { get {  return _quality_lock_ordinates; } set {  _quality_lock_ordinates = value; } }

        public bool TemperatureLockOrdinates { get { return _temperature_lock_ordinates; } set { _temperature_lock_ordinates = value; } }

        public bool VoltageLockOrdinates { get {  return _voltage_lock_ordinates; } set {  _voltage_lock_ordinates = value; } }

        public int VelocityYAxisMin { get {  return _velocity_y_axis_min; } set {  _velocity_y_axis_min = value; } }

        public int SignalQualityYAxisMin { get {  return _quality_y_axis_min; } set {  _quality_y_axis_min = value; } }

        public int TemperatureYAxisMin { get {  return _temperature_y_axis_min; } set {  _temperature_y_axis_min = value; } }

        public int VoltageYAxisMin { get {  return _voltage_y_axis_min; } set {  _voltage_y_axis_min = value; } }


        public int VelocityYAxisMax { get { return _velocity_y_axis_max; } set { _velocity_y_axis_max = value; } }

        public int SignalQualityYAxisMax { get {  return _quality_y_axis_max; } set {  _quality_y_axis_max = value; } }

        public int TemperatureYAxisMax { get { return _temperature_y_axis_max; } set {  _temperature_y_axis_max = value; } }

        public int VoltageYAxisMax { get {  return _voltage_y_axis_max; } set {  _voltage_y_axis_max = value; } }


        public ObservableCollection<string> VelocityUnits { get {  return _velocity_units; } set {  _velocity_units = value; } }

        public ObservableCollection<string> TemperatureUnits { get {  return _temperature_units; } set {  _temperature_units = value; } }

        /// <summary>
        /// Unlike the plain properties above, this setter and the temperature one raise
        /// NotifyPropertyChanged, so a selection set in the constructor reaches the bound dropdown.
        /// </summary>
        public string SelectedVelocityUnits { get { return _selected_velocity_units; } set { _selected_velocity_units = value; NotifyPropertyChanged(nameof(SelectedVelocityUnits)); } }

        public string SelectedTemperatureUnits { get {  return _selected_temperature_units; } set {  _selected_temperature_units = value; NotifyPropertyChanged(nameof(SelectedTemperatureUnits)); } }

        /// <summary>
        /// Bound to the save button; built in the constructor as a RelayCommand over
        /// SaveMeasurementOptions.
        /// </summary>
        public ICommand Button_SaveMeasurementOptions { get; set; }

        public MeasurementOptionsViewModel()
        {
            // Select the dropdown entries that match the user saved settings.

            this.TemperatureUnits = new ObservableCollection<string>() { Resources.Languages.Language.UoM_Celsius, Resources.Languages.Language.UoM_Fahrenheit };

            // Invariant names kept in the same order as TemperatureUnits, so index i in one list
            // means the same unit in the other. The loop runs to TemperatureUnits.Count and
            // indexes this list with the same i, so both lists must keep the same length and
            // order.
            ObservableCollection<string> TemperatureUnitsTiny = new ObservableCollection<string>() { "Celsius", "Fahrenheit" };
            for(int i = 0; i < this.TemperatureUnits.Count; i++)
            {
                // Example: a saved value of "Fahrenheit" matches at i = 1, so the localized
                // Fahrenheit entry becomes the selection whatever the display language is.
                if(Properties.Settings.Default.temperatureUnits == TemperatureUnitsTiny[i])
                {
                    this.SelectedTemperatureUnits = this.TemperatureUnits[i];
                }
            }

            // Six velocity entries; their localized text is both what the user sees and what gets
            // saved.
            this.VelocityUnits = new ObservableCollection<string>() { Resources.Languages.Language.UoM_mms, Resources.Languages.Language.UoM_cms, Resources.Languages.Language.UoM_Ms, Resources.Languages.Language.UoM_ins, Resources.Languages.Language.UoM_fts, Resources.Languages.Language.UoM_ftm };

            for (int i = 0; i < this.VelocityUnits.Count; i++)
            {
                // This compares the localized text with the saved value. A value saved under
                // another display language will not match, the selection then stays null and a
                // save keeps the saved value.
                if (Properties.Settings.Default.velocityUnits == this.VelocityUnits[i])
                {
                    this.SelectedVelocityUnits = this.VelocityUnits[i];
                }
            }


            // Populate the rest of the page with values from the user settings.

            this.VelocityVisible = Properties.Settings.Default.velocityVisible;
            // The settings keys use "quality" where the properties say SignalQuality.
            this.SignalQualityVisible = Properties.Settings.Default.qualityVisible;
            this.TemperatureVisible = Properties.Settings.Default.temperatureVisible;
            this.VoltageVisible = Properties.Settings.Default.voltageVisible;

            this.VelocityLockOrdinates = Properties.Settings.Default.velocityLockOrdinate;
            this.SignalQualityLockOrdinates = Properties.Settings.Default.qualityLockOrdinate;
            this.TemperatureLockOrdinates = Properties.Settings.Default.temperatureLockOrdinate;
            this.VoltageLockOrdinates = Properties.Settings.Default.voltageLockOrdinate;

            // Limits are copied as saved, with no check here; the min-below-max rule is enforced
            // only when saving.
            this.VelocityYAxisMin = Properties.Settings.Default.velocityYAxisMin;
            this.SignalQualityYAxisMin = Properties.Settings.Default.qualityYAxisMin;
            this.TemperatureYAxisMin = Properties.Settings.Default.temperatureYAxisMin;
            this.VoltageYAxisMin = Properties.Settings.Default.voltageYAxisMin;

            this.VelocityYAxisMax = Properties.Settings.Default.velocityYAxisMax;
            this.SignalQualityYAxisMax = Properties.Settings.Default.qualityYAxisMax;
            this.TemperatureYAxisMax = Properties.Settings.Default.temperatureYAxisMax;
            this.VoltageYAxisMax = Properties.Settings.Default.voltageYAxisMax;


            // The second argument is the CanExecute check, which always returns true, so the
            // button is always enabled.
            Button_SaveMeasurementOptions = new RelayCommand(SaveMeasurementOptions, ButtonIsEnabled);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void SaveMeasurementOptions()
        {
            // These settings are assigned before the Y axis checks. If a check fails, the method
            // returns with these values already changed in memory, but Save() is not called and no
            // redraw is published.
            Properties.Settings.Default.velocityVisible = this.VelocityVisible;
            Properties.Settings.Default.qualityVisible = this.SignalQualityVisible;
            Properties.Settings.Default.temperatureVisible = this.TemperatureVisible;
            Properties.Settings.Default.voltageVisible = this.VoltageVisible;
            Properties.Settings.Default.velocityUnits = this.SelectedVelocityUnits ?? Properties.Settings.Default.velocityUnits;

            // IndexOf maps the localized selection back to its position: index 0 is stored as
            // "Celsius", and every other result is stored as "Fahrenheit".
            if (this.TemperatureUnits.IndexOf(this.SelectedTemperatureUnits) == 0) { Properties.Settings.Default.temperatureUnits = "Celsius"; }
            else { Properties.Settings.Default.temperatureUnits = "Fahrenheit";  }

            Properties.Settings.Default.velocityLockOrdinate = this.VelocityLockOrdinates;
            Properties.Settings.Default.qualityLockOrdinate = this.SignalQualityLockOrdinates;
            Properties.Settings.Default.temperatureLockOrdinate = this.TemperatureLockOrdinates;
            Properties.Settings.Default.voltageLockOrdinate = this.VoltageLockOrdinates;


            // Validate the Y Axis mins/maxs and see if they're usable.
            if (this.VelocityYAxisMin >= this.VelocityYAxisMax) { Dictionary<string, string> dict = new Dictionary<string, string>() { { "Source", "MeasurementOptions" }, { "Object", "Y Axis" }, { "Error", "Velocity Min greater than Max." } }; Operations.Mediator.Publish("LogError", dict); return; }
            // The checks run in order, and the first failure logs its message and returns, so
            // later series are not checked on that call. Equal values fail too: min 10 with max 10
            // is rejected, while min 10 with max 11 passes.
            if (this.SignalQualityYAxisMin >= this.SignalQualityYAxisMax) { Dictionary<string, string> dict = new Dictionary<string, string>() { { "Source", "MeasurementOptions" }, { "Object", "Y Axis" }, { "Error", "Quality Min greater than Max." } }; Operations.Mediator.Publish("LogError", dict); return; }
            if (this.TemperatureYAxisMin >= this.TemperatureYAxisMax) { Dictionary<string, string> dict = new Dictionary<string, string>() { { "Source", "MeasurementOptions" }, { "Object", "Y Axis" }, { "Error", "Temperature Min greater than Max." } }; Operations.Mediator.Publish("LogError", dict); return; }
            if (this.VoltageYAxisMin >= this.VoltageYAxisMax) { Dictionary<string, string> dict = new Dictionary<string, string>() { { "Source", "MeasurementOptions" }, { "Object", "Y Axis" }, { "Error", "Voltage Min greater than Max." } }; Operations.Mediator.Publish("LogError", dict); return; }

            // Axis limits are written only after all four ranges have passed, so a rejected save
            // never stores a bad range.
            Properties.Settings.Default.velocityYAxisMin = this.VelocityYAxisMin;
            Properties.Settings.Default.qualityYAxisMin = this.SignalQualityYAxisMin;
            Properties.Settings.Default.temperatureYAxisMin = this.TemperatureYAxisMin;
            Properties.Settings.Default.voltageYAxisMin = this.VoltageYAxisMin;

            Properties.Settings.Default.velocityYAxisMax = this.VelocityYAxisMax;
            Properties.Settings.Default.qualityYAxisMax = this.SignalQualityYAxisMax;
            Properties.Settings.Default.temperatureYAxisMax = this.TemperatureYAxisMax;
            Properties.Settings.Default.voltageYAxisMax = this.VoltageYAxisMax;

            // Writes the settings to storage. The RedrawPlot message that follows is published
            // only after this succeeds, so plots reading the settings see the new values.
            Properties.Settings.Default.Save();

            // Broadcast an update to the plots
            Operations.Mediator.Publish("RedrawPlot", null);
        }

    }
}
