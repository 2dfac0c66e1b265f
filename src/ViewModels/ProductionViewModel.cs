/*
 * Shows one production-database row beside the values reported for a newly programmed unit, and
 * writes those unit values back into that row. The constructor loads the database from the path in
 * settings and subscribes UpdateDatabase to the mediator's "UpdateDatabase" message. That handler
 * picks the row from the message's "index" value, copies the stored row into the Dtbs properties
 * and copies the incoming values into the unit properties. SaveDatabase reads the file again into
 * a second Database and refuses to write if any row on disk differs from the loaded copy. It then
 * overwrites row _mui, writes the file, reloads it and publishes "UpdateMUI". LoadDatabase only
 * reloads the file.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Manager.ViewModels
{
    public class ProductionViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only as the trace category in the constructor.
        /// </summary>
        public string msg;
        /// <summary>
        /// The _db_ fields hold what the database row at _mui currently stores, for display next to
        /// the device values below.
        /// </summary>
        private string _db_mfr_serial_number;
        private string _db_mfr_date;
        private string _db_pcb_version;
        private string _db_unit_serial_number;
        private string _db_build_date;
        private string _db_device_locale;
        private string _db_fw_version;
        /// <summary>
        /// In-memory copy of the database: SaveDatabase checks the file against it, edits it and
        /// writes it, and it is reloaded after each successful save and by LoadDatabase.
        /// </summary>
        public Database ProductionDB { get; set; }
        /// <summary>
        /// Row key into product_db, set by UpdateDatabase. Until that has set the device values a
        /// save writes nothing.
        /// </summary>
        private int _mui = 0;
        /// <summary>
        /// Device values from the latest UpdateDatabase message; SaveDatabase treats a null
        /// _unit_serial_number as "no unit programmed yet".
        /// </summary>
        private string _unit_serial_number;
        private string _build_date;
        private string _device_locale;
        private string _fw_version;
        public ICommand Button_LoadDatabase { get; set; }
        public ICommand Button_SaveDatabase { get; set; }

        public string DtbsMfrSerialNumber
        {
            get => _db_mfr_serial_number;
            set
            {
                _db_mfr_serial_number = value;
                NotifyPropertyChanged("DtbsMfrSerialNumber");
            }
        }
        public string DtbsMfrDate
        {
            get => _db_mfr_date;
            set
            {
                _db_mfr_date = value;
                NotifyPropertyChanged("DtbsMfrDate");
            }
        }
        public string DtbsPCBVersion
        {
            get => _db_pcb_version;
            set
            {
                _db_pcb_version = value;
                NotifyPropertyChanged("DtbsPCBVersion");
            }
        }
        public string DtbsUnitSerialNumber
        {
            get => _db_unit_serial_number;
            set
            {
                // A null from the row becomes an empty string, so the view gets text rather than
                // null; the three Dtbs properties above keep null as given.
                if (value == null)
                        _db_unit_serial_number = "";
                else
                    _db_unit_serial_number = value;
                NotifyPropertyChanged("DtbsUnitSerialNumber");
            }
        }
        public string DtbsBuildDate
        {
            get => _db_build_date;
            set
            {
                // Same null-to-empty rule as DtbsUnitSerialNumber.
                if (value == null)
                    _db_build_date = "";
                else
                    _db_build_date = value;
                NotifyPropertyChanged("DtbsBuildDate");
            }
        }
        public string DtbsDeviceLocale
        {
            get => _db_device_locale;
            set
            {
                if (value == null)
                    _db_device_locale = "";
                else
                    _db_device_locale = value;
                NotifyPropertyChanged("DtbsDeviceLocale");
            }
        }
        public string DtbsFWVersion
        {
            get => _db_fw_version;
            set
            {
                if (value == null)
                    _db_fw_version = "";
                else
                    _db_fw_version = value;
                NotifyPropertyChanged("DtbsFWVersion");
            }
        }

        public string UnitSerialNumber
        {
            get => _unit_serial_number;
            set
            {
                _unit_serial_number = value;
                NotifyPropertyChanged("UnitSerialNumber");
            }
        }
        public string BuildDate
        {
            get => _build_date;
            set
            {
                _build_date = value;
                NotifyPropertyChanged("BuildDate");
            }
        }
        public string DeviceLocale
        {
            get => _device_locale;
            set
            {
                _device_locale = value;
                NotifyPropertyChanged("DeviceLocale");
            }
        }
        public string FWVersion
        {
            get => _fw_version;
            set
            {
                _fw_version = value;
                NotifyPropertyChanged("FWVersion");
            }
        }

        public ProductionViewModel() : base()
        {
            System.Diagnostics.Trace.WriteLine("ProductionViewModel", msg);

            // Both commands stay enabled at all times because ButtonIsEnabled returns true.
            Button_LoadDatabase = new RelayCommand(LoadDatabase, ButtonIsEnabled);
            Button_SaveDatabase = new RelayCommand(SaveDatabase, ButtonIsEnabled);
            // The payload of this message is a string dictionary; UpdateDatabase casts it and
            // reads five keys from it.
            Operations.Mediator.Subscribe("UpdateDatabase", UpdateDatabase);
            ProductionDB = new Database();
            // This load is the baseline that SaveDatabase compares the file against until the next
            // reload.
            ProductionDB.Load(Manager.Properties.Settings.Default.productionDB);
        }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void SaveDatabase()
        {
            // The field is null until UnitSerialNumber is assigned, as UpdateDatabase does, so
            // without a programmed unit there is nothing to put in the row.
            if (_unit_serial_number == null)
            {
                MessageBox.Show("No unit to save. Program a unit first.");
                return;
            }
            // A separate reader gets the file's current contents without touching ProductionDB, so
            // the loop below can compare disk against the last load.
            Database db_reader = new();
            // Load signals failure with any nonzero result.
            if(db_reader.Load(Manager.Properties.Settings.Default.productionDB) != 0)
            {
                MessageBox.Show("Failed to load database. Is someone else using it?");
                return;
            }
            // Only rows present in the file are walked, so a row held only in ProductionDB does
            // not stop the save.
            foreach (var item in db_reader.product_db)
            {
                // Except compares as sets. A row counts as changed when it is new or the file holds
                // a value missing from the loaded row, so reordered or duplicated values pass. The
                // row's first value is the one named in the message.
                if(!ProductionDB.product_db.ContainsKey(item.Key) || item.Value.Except(ProductionDB.product_db[item.Key]).Count() != 0)
                {
                    MessageBox.Show(string.Format("Database has changed since last load at MUI {0}. Confirm someone else is not using the database file, and then please refresh the database and try save again.",item.Value[0]));
                    return;
                }
            }
            // Edits go into the in-memory row _mui, with columns chosen by Database.Index values
            // cast to int; for example, after an index of "5", row 5 receives the unit serial,
            // build date, locale and firmware version.
            ProductionDB.product_db[_mui][(int)Database.Index.UNIT_SERIAL_NO] = _unit_serial_number;
            ProductionDB.product_db[_mui][(int)Database.Index.UNIT_MFR_DATE] = _build_date;
            ProductionDB.product_db[_mui][(int)Database.Index.LANGUAGE] = _device_locale;
            ProductionDB.product_db[_mui][(int)Database.Index.FW_VERSION] = _fw_version;
            // UPDATE_HISTORY is set to 1 on every save, whatever it held before.
            ProductionDB.product_db[_mui][(int)Database.Index.UPDATE_HISTORY] = 1;

            // Write returns false on failure; in that case the edits stay in ProductionDB without
            // a reload.
            if(ProductionDB.Write() == false)
            {
                MessageBox.Show("Failed to save the database.");
                return;
            }
            MessageBox.Show("Database saved successfully.");
            // Reloading makes ProductionDB match the file just written, so the next save compares
            // against what is now on disk.
            ProductionDB.Load(Manager.Properties.Settings.Default.productionDB);
            // Sent with no payload, so that subscribers can refresh after a save.
            Operations.Mediator.Publish("UpdateMUI", null);
        }

        private void LoadDatabase()
        {
            // Replaces ProductionDB's contents with the file, which becomes the new baseline for
            // the check in SaveDatabase.
            if(ProductionDB.Load(Manager.Properties.Settings.Default.productionDB) != 0)
            {
                System.Diagnostics.Trace.WriteLine("Failed to load database.");
                MessageBox.Show("Failed to load database.");
                return;
            }
            MessageBox.Show("Reloaded database successfully.");
        }

        public void UpdateDatabase(object a_dictionary)
        {
            // The cast throws if the payload is not a Dictionary<string, string>.
            Dictionary<string, string> new_data = (Dictionary<string, string>)a_dictionary;
            // All five keys must be present; if any one is missing the handler returns before any
            // property changes.
            if (!new_data.ContainsKey("FWVersion") || !new_data.ContainsKey("index") || !new_data.ContainsKey("BuildDate") || !new_data.ContainsKey("Serial_Number") || !new_data.ContainsKey("DeviceLocale"))
            {
                System.Diagnostics.Trace.WriteLine("Missing keys. Escape");
                return;
            }
            System.Diagnostics.Trace.WriteLine("UpdateDatabase", new_data["FWVersion"]);
            System.Diagnostics.Trace.WriteLine("UpdateDatabase", new_data["index"]);
            System.Diagnostics.Trace.WriteLine("UpdateDatabase", new_data["BuildDate"]);
            System.Diagnostics.Trace.WriteLine("UpdateDatabase", new_data["Serial_Number"]);
            System.Diagnostics.Trace.WriteLine("UpdateDatabase", new_data["DeviceLocale"]);

            // Convert.ToInt32 throws on text that is not an integer; "12", for example, selects
            // row 12, and SaveDatabase later writes to that row.
            _mui = Convert.ToInt32(new_data["index"]);

            // The stored row fills the Dtbs properties, so the view shows what the database holds
            // before the save.
            DtbsMfrSerialNumber = ProductionDB.product_db[_mui][(int)Database.Index.MFR_SERIAL_NO];
            // MFR_DATE is turned into text with the "dd/MM/yyyy" format, that is day, month and
            // four-digit year.
            DtbsMfrDate = ProductionDB.product_db[_mui][(int)Database.Index.MFR_DATE].ToString("dd/MM/yyyy");
            DtbsPCBVersion = ProductionDB.product_db[_mui][(int)Database.Index.HW_REV];
            DtbsUnitSerialNumber = ProductionDB.product_db[_mui][(int)Database.Index.UNIT_SERIAL_NO];
            DtbsBuildDate = ProductionDB.product_db[_mui][(int)Database.Index.UNIT_MFR_DATE];
            DtbsDeviceLocale = ProductionDB.product_db[_mui][(int)Database.Index.LANGUAGE];
            DtbsFWVersion = ProductionDB.product_db[_mui][(int)Database.Index.FW_VERSION];

            // The incoming device values go to the unit properties, which SaveDatabase writes into
            // row _mui.
            UnitSerialNumber = new_data["Serial_Number"];
            BuildDate = new_data["BuildDate"];
            DeviceLocale = new_data["DeviceLocale"];
            FWVersion = new_data["FWVersion"];
        }
    }
}
