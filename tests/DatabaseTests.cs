/*
 * Exercises Database loading and writing against a CSV file in the temp folder, and checks
 * Mediator's subscription rules. xUnit creates a new instance of the test class for each test, so
 * each test gets a fresh Database and its own file, which Dispose deletes afterwards.
 */
using System.Globalization;
using Manager.Operations;
using Xunit;

namespace Manager.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Built from Database.HEADERS in its key order, so the file header matches whatever
        /// columns Load expects.
        /// </summary>
        private static readonly string Header = string.Join(",", Database.HEADERS.Keys);
        /// <summary>
        /// The Guid keeps each test's file apart from files used by tests running at the same time.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"boards-{Guid.NewGuid()}.csv");
        private readonly Database _db = new Database();

        public void Dispose()
        {
            File.Delete(_path);
        }

        private int Load(params string[] a_lines)
        {
            File.WriteAllLines(_path, a_lines);
            return _db.Load(_path);
        }

        private int LoadGoodFile()
        {
            // Fifteen fields a row; the '#' line is skipped, row 7 leaves the unit fields blank,
            // and row 8 fills them and ends with update history 1.
            return Load(Header, "# first batch", "7,Acme,MS-1001,15/03/2024,PCB4,,,FLOW,,,,,,,0", "8,Acme,MS-1002,01/04/2024,PCB4,SN00008,01/05/2024,FLOW,1.2.3,US,,,,,1");
        }

        [Fact]
        public void AGoodFileLoadsItsRowsByIdentifier()
        {
            // Day first even where the culture puts the month first.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            // Under en-US, 15/03/2024 has no month 15, so OKAY shows the date was read day first;
            // the finally restores en-GB for the other tests.
            try { Assert.Equal((int)Database.ERROR_CODES.OKAY, LoadGoodFile()); }
            finally { CultureInfo.CurrentCulture = new CultureInfo("en-GB"); }

            Assert.Equal(new[] { 7, 8 }, _db.product_db.Keys);
            dynamic[] row = _db.product_db[7];
            Assert.Equal("MS-1001", row[(int)Database.Index.MFR_SERIAL_NO]);
            Assert.Equal(new DateTime(2024, 3, 15), row[(int)Database.Index.MFR_DATE]);
            // An empty field loads as null, not as an empty string.
            Assert.Null(row[(int)Database.Index.UNIT_SERIAL_NO]);
            // The last column loads as a float, so the text 1 comes back as 1f.
            Assert.Equal(1f, _db.product_db[8][(int)Database.Index.UPDATE_HISTORY]);
        }

        [Fact]
        public void AHeaderMismatchKeepsTheRowsAndABlankIdentifierEmptiesThem()
        {
            LoadGoodFile();

            // Only the header's "Hardware version" column is renamed; Load answers HEADER and
            // keeps the two rows loaded before, without adding row 9.
            Assert.Equal((int)Database.ERROR_CODES.HEADER, Load(Header.Replace("Hardware version", "HW"), "9,Acme,MS-1003,15/03/2024,PCB4,,,FLOW,,,,,,,0"));
            Assert.Equal(2, _db.product_db.Count);

            // A blank identifier fails with TYPE and, unlike a header mismatch, clears the rows
            // already held.
            Assert.Equal((int)Database.ERROR_CODES.TYPE, Load(Header, ",Acme,MS-1003,15/03/2024,PCB4,,,FLOW,,,,,,,0"));
            Assert.Empty(_db.product_db);

            LoadGoodFile();
            // A row of only four fields fails the same way.
            Assert.Equal((int)Database.ERROR_CODES.TYPE, Load(Header, "9,Acme,MS-1003,15/03/2024"));
            Assert.Empty(_db.product_db);

            // So does an identifier that appears twice in one file.
            Assert.Equal((int)Database.ERROR_CODES.TYPE, Load(Header, "9,Acme,MS-1003,15/03/2024,PCB4,,,FLOW,,,,,,,0", "9,Acme,MS-1004,15/03/2024,PCB4,,,FLOW,,,,,,,0"));
            Assert.Empty(_db.product_db);

            Assert.Equal((int)Database.ERROR_CODES.FILE_DOES_NOT_EXIST, _db.Load(_path + ".missing"));
        }

        [Fact]
        public void WrittenRowsLoadBack()
        {
            LoadGoodFile();
            _db.product_db[7][(int)Database.Index.UNIT_SERIAL_NO] = "MP00007";
            _db.product_db[7][(int)Database.Index.UPDATE_HISTORY] = 1;
            // A comma and quotes inside one field check that it survives the write and reload as a
            // single value.
            _db.product_db[8][(int)Database.Index.MFR] = "Acme, \"North\"";

            // Write takes no path; the reread below shows that it writes to the file last loaded.
            Assert.True(_db.Write());
            var reread = new Database();
            Assert.Equal((int)Database.ERROR_CODES.OKAY, reread.Load(_path));

            Assert.Equal("MP00007", reread.product_db[7][(int)Database.Index.UNIT_SERIAL_NO]);
            // The int 1 stored before writing reads back as 1f.
            Assert.Equal(1f, reread.product_db[7][(int)Database.Index.UPDATE_HISTORY]);
            Assert.Equal("MS-1002", reread.product_db[8][(int)Database.Index.MFR_SERIAL_NO]);
            Assert.Equal("Acme, \"North\"", reread.product_db[8][(int)Database.Index.MFR]);
            Assert.Equal(new DateTime(2024, 3, 15), reread.product_db[7][(int)Database.Index.MFR_DATE]);
        }
    }

    /// <summary>
    /// Mediator is static, so these tests use their own token names and a static counter that is
    /// reset at the start.
    /// </summary>
    public class MediatorTests
    {
        private static int _calls;

        private static void Count(object a_args)
        {
            _calls++;
        }

        [Fact]
        public void OneMethodRunsOnceAndStopsWhenUnregistered()
        {
            _calls = 0;
            Mediator.Subscribe("MediatorTests.Count", Count);
            // The same method subscribed twice still runs only once per publish.
            Mediator.Subscribe("MediatorTests.Count", Count);

            Mediator.Publish("MediatorTests.Count", null!);
            Assert.Equal(1, _calls);

            Mediator.Unregister("MediatorTests.Count", Count);
            Mediator.Publish("MediatorTests.Count", null!);
            // Publishing a token that nobody subscribed to does nothing.
            Mediator.Publish("MediatorTests.NobodyListens", null!);
            Assert.Equal(1, _calls);

            // The same method on two instances reaches both.
            var first = new List<object>();
            var second = new List<object>();
            // first.Add and second.Add are the same method on different targets; both
            // subscriptions are kept.
            Mediator.Subscribe("MediatorTests.Add", first.Add);
            Mediator.Subscribe("MediatorTests.Add", second.Add);
            Mediator.Publish("MediatorTests.Add", "x");
            Assert.Equal((1, 1), (first.Count, second.Count));
        }
    }
}
