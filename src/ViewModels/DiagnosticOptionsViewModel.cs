/*
 * Lets the user pick velocity units and a signal-quality range from fixed lists, preselecting the
 * values stored in application settings. The constructor fills both lists, matches each against
 * its stored setting and wires the save command. SaveMeasurementOptions writes the selections
 * back, persists the settings and publishes a RedrawHistogram message through Mediator. Selected
 * values notify bound views through NotifyPropertyChanged from ViewModelBase.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Manager.Operations;
using Manager.Resources.Languages;
using CommunityToolkit.Mvvm.Input;

namespace Manager.ViewModels
{
    class DiagnosticOptionsViewModel : ViewModelBase
    {
        private ObservableCollection<string> _velocity_units;
        /// <summary>
        /// The list setters raise no notification, so a view sees a replaced list only if it reads
        /// the property again.
        /// </summary>
        public ObservableCollection<string> VelocityUnits
        {
            get { return _velocity_units; }
            set { _velocity_units = value; }
        }

        private ObservableCollection<string> _sig_qual_range;
        public ObservableCollection<string> SignalQualityRange
        {
            get { return _sig_qual_range; }
            set { _sig_qual_range = value; }
        }

        private string _selected_velocity_units;
        public string SelectedVelocityUnits
        {
            get { return _selected_velocity_units; }
            set
            {
                _selected_velocity_units = value;
                NotifyPropertyChanged("SelectedVelocityUnits");
            }
        }

        private string _selected_sig_qual_range;
        public string SelectedSignalQualityRange
        {
            get { return _selected_sig_qual_range; }
            set
            {
                _selected_sig_qual_range = value;
                NotifyPropertyChanged("SelectedSignalQualityRange");
            }
        }


        public ICommand Button_SaveMeasurementOptions { get; set; }

        public DiagnosticOptionsViewModel()
        {
            // The entries are localized strings, so the stored velocityUnits setting holds the
            // text of whichever language was active when it was saved.
            VelocityUnits = new ObservableCollection<string>() {
                Language.UoM_mms,
                Language.UoM_cms,
                Language.UoM_Ms,
                Language.UoM_ins,
                Language.UoM_fts,
                Language.UoM_ftm
            };

            // The loop leaves SelectedVelocityUnits null when the stored setting matches none of
            // the localized unit names, e.g. after the UI language changes the strings; a save
            // then keeps the stored setting.
            for (int i = 0; i < VelocityUnits.Count; i++)
            {
                if (Properties.Settings.Default.velocityUnits == VelocityUnits[i])
                {
                    SelectedVelocityUnits = VelocityUnits[i];
                }
            }

            // The range entries are literal strings, so they compare equal to the stored setting
            // in every language.
            SignalQualityRange = new ObservableCollection<string>() {
                "1%", "2%", "5%", "10%", "20%", "50%", "100%"
            };

            // If the stored range matches no entry, SelectedSignalQualityRange stays null and a
            // later save keeps the stored setting.
            for (int i = 0; i < SignalQualityRange.Count; i++)
            {
                if (Properties.Settings.Default.signalQualityRange == SignalQualityRange[i])
                {
                    SelectedSignalQualityRange = SignalQualityRange[i];
                }
            }

            // ButtonIsEnabled always returns true, so the save command is never disabled.
            Button_SaveMeasurementOptions = new RelayCommand(SaveMeasurementOptions, ButtonIsEnabled);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void SaveMeasurementOptions()
        {
            // A null selection falls back to the current stored value, so saving never writes null
            // into either setting.
            Properties.Settings.Default.velocityUnits = SelectedVelocityUnits ?? Properties.Settings.Default.velocityUnits;
            Properties.Settings.Default.signalQualityRange = SelectedSignalQualityRange ?? Properties.Settings.Default.signalQualityRange;
            // Both settings are assigned before the publish, so a RedrawHistogram handler that
            // reads Settings.Default sees the new values.
            Properties.Settings.Default.Save();
            Mediator.Publish("RedrawHistogram", null);
        }

    }
}
