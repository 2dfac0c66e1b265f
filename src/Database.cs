/*
 * Loads a CSV product database into a dictionary keyed by each row's first column, and writes it
 * back out. Load opens the file with a comma-delimited, quote-aware parser that skips lines
 * starting with "#". Verify then checks the first row against the HEADERS keys, and Parse converts
 * each later row column by column using each header's type tag and nullability. Load stores the
 * path that Write later overwrites, so Write saves to whatever file was last passed to Load. When
 * a row fails, product_db is emptied rather than keeping the rows read before it.
 */
using System.IO;
using System.Globalization;
using Microsoft.VisualBasic.FileIO;
using System.Diagnostics;

namespace Manager
{
    public class Database
    {
        /// <summary>
        /// Load returns one of these cast to int, so OKAY is 0 and FILE_DOES_NOT_EXIST is 3.
        /// </summary>
        public enum ERROR_CODES
        {
            OKAY,
            HEADER,
            TYPE,
            FILE_DOES_NOT_EXIST,
            NULL
        }

        /// <summary>
        /// Second element of each HEADERS entry; NULL lets an empty field stay unset instead of
        /// being converted.
        /// </summary>
        private enum NULLABLE
        {
            NOT_NULL,
            NULL
        }

        /// <summary>
        /// Column positions within each row array, used by Parse to pick the MUI out of a converted
        /// row.
        /// </summary>
        public enum Index
        {
            MUI,
            MFR,
            MFR_SERIAL_NO,
            MFR_DATE,
            HW_REV,
            UNIT_SERIAL_NO,
            UNIT_MFR_DATE,
            PRODUCT_TYPE,
            FW_VERSION,
            LANGUAGE,
            ENCRYPTION_KEY,
            INITIALISATION_VECTOR,
            UNENCRYPTED_PW,
            AUX_KEYS,
            UPDATE_HISTORY
        }

        /// <summary>
        /// Each value is {type tag, NULLABLE}. The keys are the exact header text Verify requires
        /// and Write emits. Parse switches on the tag string, so a new tag needs a matching case
        /// there.
        /// </summary>
        public static IReadOnlyDictionary<string, object[]> HEADERS = new Dictionary<string, object[]>()
            {
                { "Mainstream unique identifier", new object[] { "Int", NULLABLE.NOT_NULL } },
                { "Board manufacturer", new object[] { "String", NULLABLE.NOT_NULL} },
                { "Manufacturers serial number", new object[] { "String", NULLABLE.NOT_NULL } },
                { "Board manufacture date", new object[] { "Date - dd/mm/YYYY", NULLABLE.NOT_NULL } },
                { "Hardware version", new object[] { "String", NULLABLE.NOT_NULL} },
                { "Unit serial number", new object[] { "String", NULLABLE.NULL } },
                { "Unit MFR Date", new object[] { "String", NULLABLE.NULL } },
                { "Product type", new object[] { "String", NULLABLE.NOT_NULL } },
                { "FW Version", new object[] { "String", NULLABLE.NULL } },
                { "Language", new object[] { "String", NULLABLE.NULL } },
                { "Encryption keys", new object[] { "Hex", NULLABLE.NULL } },
                { "Initialisation vector", new object[] { "Hex", NULLABLE.NULL } },
                { "Unencrypted password", new object[] { "Hex", NULLABLE.NULL } },
                { "Auxiliary keys", new object[] { "Hex", NULLABLE.NULL } },
                { "Update history", new object[] { "Float", NULLABLE.NOT_NULL } }
            };

        /// <summary>
        /// Rows keyed by MUI; each array holds HEADERS.Count values, with null left where a
        /// nullable field was empty.
        /// </summary>
        public Dictionary<int, dynamic[]> product_db = new Dictionary<int, dynamic[]>();

        private string _filepath = "";

        public Database()
        {
        
        }

        public int Load(string a_filepath)
        { 
            // The path is kept even when the file is missing, so a later Write creates the file
            // there.
            _filepath = a_filepath;

            if (File.Exists(_filepath) == false) { return (int)ERROR_CODES.FILE_DOES_NOT_EXIST; }

            using (TextFieldParser csv_parser = new TextFieldParser(_filepath))
            {
                csv_parser.CommentTokens = ["#"];
                csv_parser.SetDelimiters([","]);
                csv_parser.HasFieldsEnclosedInQuotes = true;

                // Verify consumes the header row, so Parse starts at the first data row.
                if (!Verify(csv_parser)) { return (int)ERROR_CODES.HEADER; }
                if (!Parse(csv_parser)) { return (int)ERROR_CODES.TYPE; }

                return (int)ERROR_CODES.OKAY;
            }
        }

        private void Update()
        {
        
        }

        /// <summary>
        /// Writes the header line, then one line per row in dictionary order; any exception from
        /// the write makes this return false.
        /// </summary>
        public bool Write()
        {
            // Null fields become empty.
            IEnumerable<string> to_write = product_db.Select(x => string.Join(",", x.Value.Select(ToField)));
            to_write = to_write.Prepend(string.Join(",", HEADERS.Keys.ToArray()));
            try 
            {
                File.WriteAllLines(_filepath, to_write);
            } 
            catch (Exception) 
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// A date is written day first, as Parse reads it; a field holding a comma, a quote or a
        /// line break is quoted, so it stays one column.
        /// </summary>
        private static string ToField(object a_value)
        {
            // Convert.ToString of a float uses the current culture, matching float.Parse in Parse.
            // For example, the field a,b is written as "a,b", and each inner quote is doubled.
            string field = a_value is DateTime date ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : Convert.ToString(a_value) ?? "";
            return field.IndexOfAny([',', '"', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        private bool Verify(TextFieldParser a_csv_parser)
        {
            string[] headers = HEADERS.Keys.ToArray();

            // ReadFields returns null once no data is left, so an empty file fails here.
            string[]? db_headers = a_csv_parser.ReadFields();

            if (db_headers == null || headers.Length != db_headers.Length) { return false; }

            // Before rejecting, each mismatched column is logged with its expected and actual
            // names.
            if (!headers.SequenceEqual(db_headers))
            {
                for (int i = 0; i < db_headers.Length;i++)
                {
                    if(headers[i] != db_headers[i])
                    {
                        Trace.WriteLine("Expected - " + headers[i] + ", Actual - " + db_headers[i]);
                    }
                }
                return false;   
            }

            return true;
        }

        private bool Parse(TextFieldParser a_csv_parser)
        {
            // Cleared first so rows from an earlier load do not mix with this file's rows.
            product_db.Clear();

            while (!a_csv_parser.EndOfData)
            {
                object[] objects = new object[HEADERS.Count];
                int index = 0;
                string[] fields = a_csv_parser.ReadFields()!;
                // A row with fewer fields than the header fails the load like a bad value.
                if (fields.Length < HEADERS.Count) { product_db.Clear(); return false; }

                // attempt to convert all values from string to the expected type stored in HEADERS
                foreach (var item in HEADERS)
                {
                    // An empty nullable field leaves objects[index] null. An empty non-nullable
                    // field goes on to conversion, where Int or Float throws and fails the load
                    // but String stores "". Fields past HEADERS.Count are ignored.
                    if ((fields[index] == "" && (NULLABLE)item.Value[1] == NULLABLE.NULL) == true)
                    {
                        index++;
                        continue;
                    }
                    else
                    {
                        try
                        {
                            switch (item.Value[0] as string)
                            {
                                case "Int":
                                    objects[index] = Int32.Parse(fields[index]);
                                    break;
                                case "Float":
                                    // float.Parse reads the current culture's decimal separator.
                                    objects[index] = float.Parse(fields[index]);
                                    break;
                                case "String":
                                    objects[index] = fields[index];
                                    break;
                                case "Date - dd/mm/YYYY":
                                    // Day first in any culture, so "03/04/2020" is April 3. An
                                    // unparsable date is stored as "" and does not fail the load.
                                    try { objects[index] = DateTime.ParseExact(fields[index], "d/M/yyyy", CultureInfo.InvariantCulture); } catch { objects[index] = ""; }
                                    break;
                                case "Hex":
                                    objects[index] = fields[index];
                                    break;
                                default:
                                    // An unknown tag leaves the column null without failing the
                                    // row.
                                    Trace.WriteLine("Should never get here!");
                                    break;
                            }

                            // Index advances only after a successful conversion, so the catch
                            // below reports the failing column.
                            index++;
                        }
                        catch (Exception e)
                        {
                            foreach (var field in fields)
                            {
                                Trace.WriteLine(field);
                            }

                            // The number logged after the key is the column position within the
                            // row.
                            Trace.WriteLine(string.Format("Failed to convert {0} on row {1} from '{2}' to an {3}", 
                                item.Key, 
                                index, 
                                fields[index], 
                                item.Value[0]));
                            Trace.WriteLine(e.ToString());
                            // Clearing here discards rows already added from this file.
                            product_db.Clear();
                            return false;
                        }
                    }
                }

                // A duplicate MUI fails the load, emptied like a bad value.
                if (!product_db.TryAdd((int)objects[(int)Index.MUI], objects)) { product_db.Clear(); return false; }
            }

            return true;
        }
    }
}
