/*
 * Drives whole jobs through the view models against ProbeSimulator. The simulator answers the
 * probe's Modbus frames from registers the tests store by address, and records every frame sent in
 * Sent and every published token in Published. The probe and the Home and Config view models are
 * static, so state carries over from test to test, and each test attaches the simulator and stores
 * what it will read. Connecting reads the stored registers into ModbusMemory, and the view models
 * turn those values into the text and selections the tests assert.
 */
using System.Globalization;
using Manager.Models;
using Manager.Operations;
using Manager.Properties;
using Manager.ViewModels;
using Xunit;

namespace Manager.Tests
{
    /// <summary>
    /// One test a job, through the view models as MainViewModel joins them: one probe shared by
    /// the tabs, and one view model of each kind, since Mediator keeps every subscription for the run.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Created once for the run; every test that connects reuses this probe.
        /// </summary>
        private static readonly MainProbe Probe = new MainProbe();
        private static readonly HomeViewModel Home = new HomeViewModel(Probe);
        private static readonly ConfigViewModel Config = new ConfigViewModel(Probe);
        /// <summary>
        /// The single simulator instance on every access, so Sent and Published are shared by all
        /// tests.
        /// </summary>
        private static ProbeSimulator Sim => ProbeSimulator.Instance;

        /// <summary>A probe with sane values in every register the connect and the tabs read.</summary>
        private static void StoreSampleProbe()
        {
            // Addresses are those of the register map: 40034 is Serial_Number, 40050
            // Firmware_Version and 40054 Hardware_Version.
            Sim.StoreText(40034, "SN00042");
            Sim.StoreText(40050, "1.2.3");
            Sim.Store(40054, (byte)'A', (byte)'7');
            Sim.StoreText(40714, "HW-778");
            // Hardware_Manufacture_Date as four bytes, year 20 24, then day 15 and month 03, which
            // the Home tab shows as 15/03/2024; the next line gives 01/02/2025 in the same way.
            Sim.Store(40730, 0x20, 0x24, 0x15, 0x03);
            Sim.Store(40732, 0x20, 0x25, 0x01, 0x02);
            Sim.StoreText(40990, "Probe one");
            Sim.StoreText(41006, "Sewer");
            // Locale 5 shows as "US" on the Home tab.
            Sim.StoreInt(41022, 5);
            Sim.StoreText(41136, "FLOW");
            // Address and value pairs for the remaining INT registers, 41140 to 41356; the
            // velocity settings among them are what the Load test checks.
            int[,] ints = { { 41140, 1 }, { 41142, 1 }, { 41144, 3 }, { 41156, 2 }, { 41158, 1 }, { 41160, 8 }, { 41334, 3 }, { 41338, 5 }, { 41340, 2 }, { 41344, 1 }, { 41346, 2 }, { 41348, 3 }, { 41352, 1 }, { 41354, 0 }, { 41356, 1 } };
            for (int i = 0; i < ints.GetLength(0); i++)
                Sim.StoreInt(ints[i, 0], ints[i, 1]);
        }

        private static void ConnectSampleProbe()
        {
            // The sample is stored after Attach and before Connect, so that the connect reads it.
            ProbeSimulator.Attach(Probe);
            StoreSampleProbe();
            ProbeSimulator.Connect(Probe);
        }

        [Fact]
        public void ConnectShowsTheProbeIdentity()
        {
            ConnectSampleProbe();

            // Called directly with no argument, as the mediator would call it, to copy the probe's
            // values into the bound properties.
            Home.HomeViewModelUpdateGUI(null!);

            Assert.Equal("SN00042", Home.UnitSerialNumber);
            Assert.Equal("1.2.3", Home.UnitFirmwareVersion);
            Assert.Equal("A7", Home.HardwareVersion);
            Assert.Equal("Probe one", Home.UnitDeviceName);
            Assert.Equal("15/03/2024", Home.HardwareMfrDate);
            Assert.Equal("01/02/2025", Home.UnitMfrDate);
            Assert.Equal("US", Home.UnitLocale);
            Assert.Equal("FLOW", Home.HardwareProductType);
        }

        [Fact]
        public void LoginWritesTheAccessCodeAndSetsTheLevel()
        {
            ProbeSimulator.Attach(Probe);

            Home.Password = "1234";
            Home.Button_Login.Execute(null);

            Assert.Equal(AccessLevels.ENGINEER, Probe.Access);
            // The four-byte payload takes function 0x10, followed by start 0x048B, count 2, byte
            // count 4, and then the code's digits 1234 as bytes 0x12 0x34; only these first nine
            // bytes are checked.
            byte[] frame = Assert.Single(Sim.Sent);
            // Access_Code is 41164: register 1163 (0x048B) on the wire.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x04, 0x8B, 0x00, 0x02, 0x04, 0x12, 0x34 }, frame.Take(9));

            Home.Password = "";
            // An empty code, and one with a non-hex digit, send nothing and keep the level.
            Home.Button_Login.Execute(null);
            Home.Password = "12G4";
            Home.Button_Login.Execute(null);
            Assert.Single(Sim.Sent);
            Assert.Equal(AccessLevels.ENGINEER, Probe.Access);

            // A code that the probe does not acknowledge gives no level.
            Probe.ModbusAddr = 0;
            // With address 0 the encoder builds no frame and sets MODBUS_ADDR_NOT_SET, so nothing
            // is acknowledged and the level drops to USER.
            Home.Password = "5678";
            Home.Button_Login.Execute(null);
            Assert.Equal(AccessLevels.USER, Probe.Access);
        }

        [Fact]
        public async Task LoadShowsTheVelocitySettingsOfTheProbe()
        {
            ConnectSampleProbe();
            // Cleared so that the count below covers only Load's reads.
            Sim.Sent.Clear();

            // Tab 2 is the one whose Load reads the velocity settings checked below.
            Config.SelectedTab = 2;
            await Config.Button_Load.ExecuteAsync(null);

            // Nine read frames with function 0x03, as many as there are velocity settings from
            // 41334 to 41356.
            Assert.Equal(9, Sim.Sent.Count(frame => frame[1] == 0x03));
            // Stored values map to list entries: interval 3 to index 3, time 5 to index 4,
            // suppression 2 to index 2 and MAMS 1 to index 1.
            Assert.Equal(Config.MeasurementIntervals[3], Config.SelectedMeasurementIntervals);
            Assert.Equal(Config.MeasurementTimes[4], Config.SelectedMeasurementTimes);
            Assert.Equal(Config.NoiseSuppression[2], Config.SelectedNoiseSuppression);
            Assert.Equal(Config.MAMSCycleCount[1], Config.SelectedMAMSCycleCount);
            // These two are not among the connect's block reads: only Load reads them.
            Assert.Equal("20%", Config.SelectedSignalQualityCutOff);
            // Hold-off 3 shows as "3"; the 1, 0 and 1 stored for reversal, bi-directional velocity
            // and averaging give true, false and true.
            Assert.Equal("3", Config.SelectedFailHoldOffCount);
            Assert.True(Config.DirectionReversal);
            Assert.False(Config.BidirectionVelocity);
            Assert.True(Config.HistogramAveraging);
            Assert.Equal(MainProbe.State.CONNECTED, Probe.Status);
        }

        [Fact]
        public void ProductionRecordShowsTheBoardRowBesideTheProbeValues()
        {
            string path = Path.Combine(Path.GetTempPath(), $"boards-{Guid.NewGuid()}.csv");
            File.WriteAllLines(path, new[]
            {
                string.Join(",", Database.HEADERS.Keys),
                "# boards of the first batch",
                "7,Acme,MS-1001,15/03/2024,PCB4,,,FLOW,,,,,,,0",
            });
            // ProductionViewModel reads the board rows from the file this setting names.
            Settings.Default.productionDB = path;

            var production = new ProductionViewModel();
            // The "index" entry selects row 7; the other entries are the probe's values.
            production.UpdateDatabase(new Dictionary<string, string>
            {
                { "FWVersion", "1.2.3" }, { "index", "7" }, { "BuildDate", "01/02/2025" }, { "Serial_Number", "MP00007" }, { "DeviceLocale", "US" },
            });

            Assert.Equal("MS-1001", production.DtbsMfrSerialNumber);
            Assert.Equal("15/03/2024", production.DtbsMfrDate);
            Assert.Equal("PCB4", production.DtbsPCBVersion);
            // The blank unit serial field shows as an empty string.
            Assert.Equal("", production.DtbsUnitSerialNumber);
            // The unit serial comes from the probe values passed in, not from the board row.
            Assert.Equal("MP00007", production.UnitSerialNumber);
            Assert.Equal("US", production.DeviceLocale);
            File.Delete(path);
        }

        [Fact]
        public void MeasurementOptionsSaveOnlyAUsableAxisRange()
        {
            ProbeSimulator.Attach();
            Settings.Default.velocityUnits = "mm/s";
            Settings.Default.temperatureUnits = "Celsius";
            // Known ranges are set first, so each save below is judged against them.
            Settings.Default.velocityYAxisMin = Settings.Default.qualityYAxisMin = Settings.Default.temperatureYAxisMin = Settings.Default.voltageYAxisMin = 0;
            Settings.Default.velocityYAxisMax = Settings.Default.qualityYAxisMax = 100;
            Settings.Default.temperatureYAxisMax = 50;
            Settings.Default.voltageYAxisMax = 30;
            var options = new MeasurementOptionsViewModel();

            // A minimum of 100 against a maximum of 100 is not a usable range: the save publishes
            // only LogError, and the stored minimum stays 0.
            options.VelocityYAxisMin = 100;
            options.Button_SaveMeasurementOptions.Execute(null);

            Assert.Equal("LogError", Assert.Single(Sim.Published).Token);
            Assert.Equal(0, Settings.Default.velocityYAxisMin);

            options.VelocityYAxisMin = 10;
            options.VelocityYAxisMax = 90;
            // A range of 10 to 90 is saved, and the plot is asked to redraw.
            options.Button_SaveMeasurementOptions.Execute(null);

            Assert.Equal((10, 90), (Settings.Default.velocityYAxisMin, Settings.Default.velocityYAxisMax));
            Assert.Equal("RedrawPlot", Sim.Published.Last().Token);
        }

        [Fact]
        public void DiagnosticOptionsSaveUnitsAndRange()
        {
            ProbeSimulator.Attach();
            Settings.Default.velocityUnits = "mm/s";
            Settings.Default.signalQualityRange = "100%";
            var options = new DiagnosticOptionsViewModel();
            Assert.Equal("mm/s", options.SelectedVelocityUnits);

            options.SelectedVelocityUnits = "ft/s";
            options.SelectedSignalQualityRange = "10%";
            // Saving publishes RedrawHistogram and nothing else.
            options.Button_SaveMeasurementOptions.Execute(null);

            Assert.Equal(("ft/s", "10%"), (Settings.Default.velocityUnits, Settings.Default.signalQualityRange));
            Assert.Equal("RedrawHistogram", Assert.Single(Sim.Published).Token);

            // A unit stored under another display language is kept when only the range changes.
            Settings.Default.velocityUnits = "pouces/s";
            // A new view model reads the units stored as "pouces/s".
            options = new DiagnosticOptionsViewModel();
            options.SelectedSignalQualityRange = "5%";
            options.Button_SaveMeasurementOptions.Execute(null);
            Assert.Equal(("pouces/s", "5%"), (Settings.Default.velocityUnits, Settings.Default.signalQualityRange));
        }

        [Fact]
        public void FirmwareUpdateSendsTheImageInNumberedFrames()
        {
            ProbeSimulator.Attach(Probe);
            StoreSampleProbe();
            // Hardware version "2.1", the ST path: the words come back last first.
            Sim.Store(40054, (byte)'1', 0, (byte)'2', (byte)'.');
            ProbeSimulator.Connect(Probe);
            // Cleared so that only the programming frames are counted.
            Sim.Sent.Clear();
            // The constructor lists "Resources\Binaries"; the ST and TI paths read "Resources/Binaries".
            Directory.CreateDirectory("Resources\\Binaries");
            Directory.CreateDirectory("Resources/Binaries/Unique");
            // 298 bytes is not a whole number of four-byte groups, so the image is padded to 300;
            // at 128 bytes a packet, 300 bytes give packets of 128, 128 and 44.
            byte[] image = Enumerable.Range(0, 298).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes("Resources/Binaries/TEST01.bin", image);
            var firmware = new FirmwareUpdateViewModel(Probe);
            int refreshes = 0;
            // Counts the update thread's GUI refreshes, which the wait below uses to tell when the
            // thread has finished.
            Mediator.Subscribe("FirmwareUpdateViewModelUpdateGUI", _ => Interlocked.Increment(ref refreshes));
            // The update thread's last step is the second refresh, after ForceDisconnect.
            void ProgramAndWait()
            {
                int expected = Volatile.Read(ref refreshes) + 2;
                firmware.Button_ProgramDevice.Execute(null);
                // Waits up to ten seconds for both refreshes.
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref refreshes) == expected, TimeSpan.FromSeconds(10)));
            }

            // With no binary selected, programming sends nothing and leaves the probe connected.
            firmware.Button_ProgramDevice.Execute(null);
            Assert.Empty(Sim.Sent);
            Assert.Equal(MainProbe.State.CONNECTED, Probe.Status);

            firmware.SelectedBinary = "TEST01";
            ProgramAndWait();

            Assert.Equal("ForceDisconnect", Assert.Single(Sim.Published).Token);
            // Packet numbers come from bytes 2 and 3 of each 0x69 frame; any other frame maps to
            // -1 and makes the match fail.
            Assert.Equal(new[] { 0, 1, 2 }, Sim.Sent.Select(frame => frame[1] == 0x69 ? frame[2] << 8 | frame[3] : -1));
            // Padded to 300 bytes, each group of four sent last byte first.
            byte[] sent = image.Concat(new byte[2]).Chunk(4).SelectMany(group => group.Reverse()).ToArray();
            // Byte 4 of each frame is its chunk length, and its data starts at byte 5.
            Assert.Equal(sent, Sim.Sent.SelectMany(frame => frame.Skip(5).Take(frame[4])));

            // Y hardware, and "1.5" where the decimal separator is a comma, take the TI path: the
            // second line of the unit's own image.
            var cases = new[] { ("MSP432P401Y", new byte[] { (byte)'0', (byte)'Y', (byte)'1', (byte)'.' }), ("MSP432P4011", new byte[] { (byte)'5', 0, (byte)'1', (byte)'.' }) };
            foreach (var (processor, hardware) in cases)
            {
                // The file name carries the binary name, the processor and the serial SN00042
                // stored for the sample probe.
                string ti = $"Resources/Binaries/Unique/TEST01 - {processor} - ENCRYPTED_SN00042.txt";
                // Only the second line, three hex byte pairs, is sent.
                File.WriteAllLines(ti, new[] { "image", "0A 0B 0C" });
                Sim.Store(40054, hardware);
                // Reconnecting reads the newly stored hardware version.
                ProbeSimulator.Connect(Probe);
                Sim.Sent.Clear();
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try { ProgramAndWait(); }
                finally { CultureInfo.CurrentCulture = new CultureInfo("en-GB"); }
                File.Delete(ti);

                // Three bytes fit in one packet, so exactly one frame goes out.
                Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C }, Sim.Sent.Single().Skip(5).Take(3));
            }
            // Only the image file is removed; the folders stay.
            File.Delete("Resources/Binaries/TEST01.bin");
        }

        [Fact]
        public void SettingsWindowSavesThePortOptions()
        {
            (Settings.Default.baudRate, Settings.Default.parity, Settings.Default.stopBits) = (19200, "Even", 1);
            // 19200, Even and 1 are saved, so Reload would bring them back unless the window saves
            // over them.
            Settings.Default.Save();
            var settings = new SettingsViewModel();

            settings.SettingsSelectedBaudRate = settings.SettingsBaudRates.Single(rate => rate.Baud == "115200");
            settings.SettingsSelectedParity = settings.SettingsParities.Single(parity => parity.Parity == "None");
            settings.SettingsSelectedStopBit = settings.SettingsStopBits.Single(bits => bits.StopBits == "2");
            settings.Button_SaveSettings.Execute(null);
            (Settings.Default.baudRate, Settings.Default.parity, Settings.Default.stopBits) = (9600, "Odd", 1);
            // Reload discards the 9600, Odd and 1 set in memory, so the values asserted are those
            // the save button persisted.
            Settings.Default.Reload();

            Assert.Equal((115200, "None", 2), (Settings.Default.baudRate, Settings.Default.parity, Settings.Default.stopBits));
        }
    }
}
