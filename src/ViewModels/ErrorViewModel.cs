/*
 * Collects error reports published through the Mediator under "LogError" into an observable list
 * that a view binds to, with a bold orange header row kept at the top. Each report is a string
 * dictionary carrying Source, Object and Error. Each accepted report becomes a row, added on the
 * UI dispatcher, and makes the panel visible. An optional PopUp flag also asks for the errors
 * window. Clearing resets the list to the header alone and hides the panel, while saving writes
 * every row to a text file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using Manager.Models;
using Manager.Operations;
using CommunityToolkit.Mvvm.Input;

namespace Manager.ViewModels
{
    public class ErrorViewModel : ViewModelBase
    {
        /// <summary>
        /// Held as a string rather than a bool; it starts "Hidden" and becomes "Visible" when the
        /// first error row is added.
        /// </summary>
        public string      Visibility
        {
            get => _visibility;

            set
            {
                _visibility = value;
                NotifyPropertyChanged("Visibility");
            }
        }

        public ObservableCollection<ErrorLog> ErrorLogs
        {
            get => _error_logs;

            set
            {
                _error_logs = value;
                NotifyPropertyChanged("ErrorLogs");
            }
        }

        public ICommand Button_ClearErrorLog { get; set; }
        public ICommand Button_SaveErrorLog { get; set; }

        private ObservableCollection<ErrorLog> _error_logs;
        private string _visibility = "Hidden";

        public ErrorViewModel()
        {
            ErrorLogs = new ObservableCollection<ErrorLog>();
            // The header row is styled orange and bold here and when ClearErrorLog rebuilds it.
            ErrorLogs.Add(new ErrorLog() { Colour = "#f47b2b", FontWeight = "Bold", Source = "Source", Object = "Cause", Error = "Error", });

            Mediator.Subscribe("LogError", LogError);

            Button_ClearErrorLog = new RelayCommand(ClearErrorLog, ButtonIsEnabled);
            Button_SaveErrorLog  = new RelayCommand(SaveErrorLog, ButtonIsEnabled);
        }

        /// <summary>
        /// Both commands are always enabled, so saving also works when only the header row exists.
        /// </summary>
        private bool ButtonIsEnabled() => true;

        private void ClearErrorLog()
        {
            ErrorLogs.Clear();
            ErrorLogs.Add(new ErrorLog() { Colour = "#f47b2b", FontWeight = "Bold", Source = "Source", Object = "Cause", Error = "Error", });
            Visibility = "Hidden";
        }

        /// <summary>
        /// Writes every row, the header first, one line a row with tab-separated Source, Object
        /// and Error. Cancelling the dialog writes nothing.
        /// </summary>
        private void SaveErrorLog()
        {
            SaveFileDialog dlg = new SaveFileDialog() { Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*", FileName = "ErrorLog.txt" };
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllLines(dlg.FileName, ErrorLogs.Select(log => $"{log.Source?.Trim()}\t{log.Object?.Trim()}\t{log.Error?.Trim()}"));
            }
        }

        /// <summary>
        /// The payload is cast without a type check, so anything other than a Dictionary&lt;string,
        /// string&gt; throws here.
        /// </summary>
        private void LogError(object a_dictionary)
        {
            // Get the dictionary values
            Dictionary<string, string> _dict = (Dictionary<string, string>) a_dictionary;

            // A report lacking any of the three keys is dropped, leaving only a trace line.
            if (!_dict.ContainsKey("Source") || !_dict.ContainsKey("Object") || !_dict.ContainsKey("Error"))
            {
                System.Diagnostics.Trace.WriteLine("Missing keys. Escape");
                return;
            }

            // Invoke runs the add on the UI thread and waits for it, because the publisher's
            // thread is unknown and the bound collection must be changed on the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {                
                // Each field gets five trailing spaces; SaveErrorLog trims them off again when
                // writing.
                ErrorLogs.Add(new ErrorLog() { Colour = "Black", FontWeight = "Normal", Source = _dict["Source"] + "     ", Object = _dict["Object"] + "     ", Error = _dict["Error"] + "     " });
                Visibility = "Visible";
            });

            // This runs after Invoke has returned, so the new row is already listed; any PopUp
            // value other than exactly "True" is ignored.
            if (_dict.ContainsKey("PopUp") && _dict["PopUp"] == "True")
            {
                Mediator.Publish("ShowErrorsWindow", null);
            }
        }
    }
}
