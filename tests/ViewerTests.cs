/*
 * Tests for the temperature monitor viewer: settings persistence, per-probe reading collation and
 * statistics, CSV logging, and the main and settings windows. Each test gets its own temporary
 * folder, and the static settings file path is pointed into it, so tests neither read nor
 * overwrite a real settings file. Settings live in a static property shared across the code under
 * test. Tests reset that property in the constructor and reload it from disk to check what was
 * saved. The form tests run their timers by pumping Windows messages until a condition holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TempMonViewer;
using Xunit;

namespace Tests
{
    public class ViewerTests : IDisposable
    {
        const string ROM = "28 3A 91 5C 06 00 00 5D";
        const string OtherROM = "10 45 B2 8F 01 08 00 37";
        /// <summary>
        /// A unique folder per test instance, created in the constructor and deleted with its
        /// contents in Dispose.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        static TempMonViewerSettings Settings { get { return TempMonViewerSettingsManager.Settings; } }

        public ViewerTests()
        {
            Directory.CreateDirectory(Folder);
            // The "settings" subfolder is not created here, so the first save in a test must cope
            // with a missing folder.
            TempMonViewerSettingsManager.SettingsFilename = Path.Combine(Folder, "settings", "tempmonsettings.xml");
            // Fresh defaults, so values set by an earlier test on the shared static settings do
            // not leak in.
            TempMonViewerSettingsManager.Settings = new TempMonViewerSettings();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        static void Reload()
        {
            string ErrorMessage;
            // Resetting to defaults before loading means each assertion after a reload reflects
            // the file, not values still held in memory.
            TempMonViewerSettingsManager.Settings = new TempMonViewerSettings();
            Assert.True(TempMonViewerSettingsManager.LoadSettings(out ErrorMessage), ErrorMessage);
        }

        static void Pump(Func<bool> Done)
        {
            // Processes Windows messages, so form timers and data binding can run on this thread.
            // It polls every 20 ms and gives up after 30 seconds, then asserts the condition one
            // last time so a timeout fails the test.
            DateTime Until = DateTime.Now.AddSeconds(30);
            while (!Done() && DateTime.Now < Until) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(Done());
        }

        [Fact]
        public void SavesAndLoadsSettings()
        {
            string ErrorMessage;
            Settings.ComPort = "stubs/onewire-bus.txt";
            Settings.Units = 2;
            Settings.SetKnownSensorName(ROM, "Boiler");
            Assert.True(TempMonViewerSettingsManager.SaveSettings(out ErrorMessage), ErrorMessage);
            Reload();
            Assert.Equal("stubs/onewire-bus.txt", Settings.ComPort);
            Assert.Equal(2, Settings.Units);
            Assert.Equal("Boiler", Settings.GetKnownSensorName(ROM));

            // A truncated XML document: loading must fail with a message and leave the current
            // settings object in place rather than replacing it.
            File.WriteAllText(TempMonViewerSettingsManager.SettingsFilename, "<TempMonViewerSettings>");
            TempMonViewerSettings Before = Settings;
            Assert.False(TempMonViewerSettingsManager.LoadSettings(out ErrorMessage));
            Assert.NotEmpty(ErrorMessage);
            Assert.Same(Before, Settings);

            File.Delete(TempMonViewerSettingsManager.SettingsFilename);
            // With no file on disk, loading still succeeds and yields defaults, such as COM1 for
            // the port.
            Reload();
            Assert.Equal("COM1", Settings.ComPort);
        }

        [Fact]
        public void KnownNamesAndUnits()
        {
            Assert.Null(Settings.GetKnownSensorName(ROM));
            Settings.SetKnownSensorName(ROM, "Boiler");
            // Setting a name for the same ROM again replaces it rather than adding a second entry.
            Settings.SetKnownSensorName(ROM, "Tank");
            Assert.Single(Settings.KnownSensors);
            Assert.Equal("Tank", new SensorData(ROM).AspectFunctionalName);
            // An unnamed probe falls back to a generated name; the test expects this exact string
            // for OtherROM.
            Assert.Equal("8018FB245", new SensorData(OtherROM).AspectFunctionalName);

            // Unit 1 is Fahrenheit: 25 × 9/5 + 32 = 77. Unit 2 is Kelvin: 25 + 273.15 = 298.15. An
            // unknown unit such as 7 leaves the value in Celsius.
            Assert.Equal(77, Settings.ConvertToUnits(25, 1), 6);
            Assert.Equal(298.15, Settings.ConvertToUnits(25, 2), 6);
            Assert.Equal(25, Settings.ConvertToUnits(25, 7));
            Assert.Equal("°F", Settings.GetUnitString(1));
            Assert.Equal("°C", Settings.GetUnitString(7));
        }

        [Fact]
        public void CollatesAveragesPerProbe()
        {
            Settings.Units = 1;
            Sensors Sensors = new Sensors();
            Sensors.AddToCollator(ROM, 20);
            Sensors.AddToCollator(ROM, 22);
            Sensors.AddToCollator(OtherROM, -3.5);
            // Pending values for each probe are averaged into a single reading. For ROM, (20 + 22)
            // / 2 = 21 °C, which is 21 × 9/5 + 32 = 69.8 °F with Units set to 1.
            Sensors.CollateAndLog();

            SensorData Probe = Sensors.GetSensor(ROM);
            Assert.True(Probe.Connected);
            Assert.Equal(69.8, Probe.Readings.Single().Temperature, 6);
            Assert.Equal("69.80°F", Probe.AspectAverageTemperature);
            // With only one reading in the stats window, the standard deviation is zero.
            Assert.Equal(0, Probe.TemperatureStats.StDev);
            Assert.Equal("DS18S20", Sensors.GetSensor(OtherROM).AspectSensorType);

            // A probe with no reading in the interval is disconnected
            Sensors.AddToCollator(OtherROM, 0);
            Sensors.CollateAndLog();
            Assert.False(Probe.Connected);
            // A disconnected probe keeps its earlier readings; only its Connected flag changes.
            Assert.Single(Probe.Readings);
            Sensors.RemoveDisconnectedSensors();
            Assert.Null(Sensors.GetSensor(ROM));
            Assert.NotNull(Sensors.GetSensor(OtherROM));
        }

        [Fact]
        public void StatsCoverTheChosenPeriod()
        {
            Sensors Sensors = new Sensors();
            Sensors.Add(ROM, 10, DateTime.Now.AddMinutes(-5));
            Sensors.Add(ROM, 30, DateTime.Now.AddSeconds(-10));
            Sensors.Add(ROM, 20, DateTime.Now.AddSeconds(-30));
            SensorData Probe = Sensors.GetSensor(ROM);
            // Readings are kept in timestamp order, not insertion order, so the reading from five
            // minutes ago comes first.
            Assert.Equal(new double[] { 10, 20, 30 }, Probe.Readings.Select(Reading => Reading.Temperature));
            // The default stats period is shorter than five minutes, so only 30 and 20 count. The
            // average is 25, and the population standard deviation is 5, since each value is 5
            // away from the mean.
            Assert.Equal(2, Probe.TemperatureStats.N);
            Assert.Equal(25, Probe.TemperatureStats.Average);
            Assert.Equal(5, Probe.TemperatureStats.StDev);
            Assert.Equal("20.00°C", Probe.AspectMinTemperature);

            Sensors.SetStatsTimePeriod(TimeSpan.FromMinutes(10));
            Assert.Equal(3, Probe.TemperatureStats.N);
            Assert.Equal("10.00°C", Probe.AspectMinTemperature);
            Assert.Equal("30.00°C", Probe.AspectMaxTemperature);
            // A sensor created after SetStatsTimePeriod inherits the new period.
            Assert.Equal(TimeSpan.FromMinutes(10), Sensors.GetOrCreateSensor(OtherROM).StatsTimePeriod);

            // The oldest reading goes first when the buffer is full
            Probe.MaxNumReadings = 2;
            Sensors.Add(ROM, 40, DateTime.Now);
            // With capacity 2, adding 40 evicts 10 and 20, the two oldest readings.
            Assert.Equal(new double[] { 30, 40 }, Probe.Readings.Select(Reading => Reading.Temperature));
        }

        [Fact]
        public void VisibleTempRangeLeavesHiddenProbesOut()
        {
            Sensors Sensors = new Sensors();
            double Max, Min;
            Sensors.GetVisibleTempRange(out Max, out Min);
            // With no visible probes, the range falls back to max 1 and min 0.
            Assert.Equal(new double[] { 1, 0 }, new[] { Max, Min });

            Sensors.Add(ROM, 20, DateTime.Now);
            Sensors.Add(ROM, 22, DateTime.Now);
            Sensors.Add(OtherROM, -3.5, DateTime.Now);
            Sensors.GetSensor(OtherROM).AspectShowOnPlot = false;
            Sensors.GetVisibleTempRange(out Max, out Min);
            // The hidden probe's -3.5 is excluded here, but GetTempRange below still includes it.
            Assert.Equal(new double[] { 22, 20 }, new[] { Max, Min });
            Sensors.GetTempRange(out Max, out Min);
            Assert.Equal(new double[] { 22, -3.5 }, new[] { Max, Min });

            Sensors.GetSensor(ROM).AspectShowOnPlot = false;
            Assert.False(Sensors.AnySensorsVisible());
        }

        [Fact]
        public void LogsEachProbeToItsOwnCsvFile()
        {
            Settings.LogToDisk = true;
            Settings.LogFilePath = Path.Combine(Folder, "log");
            Sensors Sensors = new Sensors();
            Sensors.AddToCollator(ROM, 21.5);
            Sensors.AddToCollator(OtherROM, -3.5);
            Sensors.CollateAndLog();
            // Each probe gets its own file named from two parts joined by an underscore. An
            // unnamed probe repeats the generated name in both parts.
            string[] Lines = File.ReadAllLines(Path.Combine(Settings.LogFilePath, "65C913A_65C913A.csv"));
            Assert.Equal("Time Stamp,Seconds From Start,Temperature,Units", Lines[0]);
            // The first data row is 0 seconds from start, and the temperature is written with
            // three decimals followed by the unit string.
            Assert.EndsWith(",0,21.500,°C", Lines[1]);
            Assert.EndsWith(",0,-3.500,°C", File.ReadAllLines(Path.Combine(Settings.LogFilePath, "8018FB245_8018FB245.csv"))[1]);

            // Seconds are counted from the file's first row
            string Started = DateTime.Now.AddSeconds(-60).ToString("yyyy-MM-dd HH:mm:ss");
            string Renamed = Path.Combine(Settings.LogFilePath, "65C913A_Boiler.csv");
            // Pre-seeds the file that renaming the probe will target, with a first row dated 60
            // seconds ago.
            File.WriteAllText(Renamed, Lines[0] + Environment.NewLine + Started + ",0,20.000,°C" + Environment.NewLine);
            Sensors.GetSensor(ROM).AspectFunctionalName = "Boiler";
            Sensors.AddToCollator(ROM, 22);
            Sensors.CollateAndLog();
            // The new row's seconds are measured from the seeded first row. The pattern accepts 60
            // or 61 to allow for a second boundary passing during the test.
            Assert.Matches(",6[01],22.000,°C$", File.ReadAllLines(Renamed)[2]);
        }

        [Fact]
        public void ClearsAndRemovesSensors()
        {
            Sensors Sensors = new Sensors();
            Sensors.Add(ROM, 20, DateTime.Now);
            Sensors.Add(OtherROM, -3.5, DateTime.Now);
            Sensors.ClearMeasurements(ROM);
            Assert.False(Sensors.GetSensor(ROM).AnyData());
            // A sensor with no readings shows "--" as its current temperature.
            Assert.Equal("--", Sensors.GetSensor(ROM).AspectTemperature);
            Assert.True(Sensors.GetSensor(OtherROM).AnyData());

            Sensors.ClearAllMeasurements();
            Assert.False(Sensors.AnyData());
            // Clearing measurements keeps the sensors themselves; only RemoveAllSensors empties
            // the list.
            Assert.Equal(2, Sensors.Data.Count);
            Sensors.RemoveAllSensors();
            Assert.Empty(Sensors.Data);
        }

        [Fact]
        public void MainWindowPollsChartsAndKeepsNames()
        {
            // The stub bus lists four ROMs, and the last has no temperature. The grid is expected
            // to show only the three probes that report a reading.
            Settings.ComPort = LibraryTests.WriteBus("28 3A 91 5C 06 00 00 5D 21.5\n22 7E 14 C3 01 00 00 67 19.25\n10 45 B2 8F 01 08 00 37 -3.5\n01 9C 2D 71 0F 00 00 9D\n");
            Settings.ReportingInterval_s = 1;
            // A short reporting interval and fast polling let the pump below see rows within its
            // 30-second limit.
            Settings.PollingInterval_ms = 100;
            using (MainForm Form = new MainForm()) {
                Form.Show();
                // Index 3 of the period box corresponds to the 30-minute default stats span
                // checked next.
                Assert.Equal(3, Form.PeriodBox.SelectedIndex);
                Assert.Equal(TimeSpan.FromMinutes(30), Form.Sensors.DefaultStatsTimeSpan);
                Pump(() => Form.Grid.Rows.Count == 3);
                Assert.Equal(new[] { "21.50°C", "19.25°C", "-3.50°C" }, Form.Grid.Rows.Cast<DataGridViewRow>().Select(Row => Row.Cells[3].Value));
                Assert.Equal(3, Form.Chart.GraphPane.CurveList.Count);

                Form.PeriodBox.SelectedIndex = 0;
                // Choosing index 0 changes every sensor's stats period to one minute.
                Assert.Equal(TimeSpan.FromMinutes(1), Form.Sensors.GetSensor(ROM).StatsTimePeriod);
                ((SensorData)Form.Grid.Rows[0].DataBoundItem).AspectFunctionalName = "Boiler";
                ((SensorData)Form.Grid.Rows[1].DataBoundItem).AspectShowOnPlot = false;
                // Renaming and hiding go through the grid's bound SensorData objects. Hiding the
                // second probe drops its curve, leaving two curves.
                Pump(() => Form.Chart.GraphPane.CurveList.Count == 2);
                Assert.Equal("Boiler", Form.Chart.GraphPane.CurveList[0].Label.Text);
                Form.Close();
            }
            Reload();
            // Closing the form saves both the chosen chart period index and the new probe name, as
            // seen after reloading from disk.
            Assert.Equal(0, Settings.LastUsedChartDurationIndex);
            Assert.Equal("Boiler", new SensorData(ROM).AspectFunctionalName);
        }

        [Fact]
        public void SettingsDialogSavesChoices()
        {
            using (SettingsForm Dialog = new SettingsForm()) {
                Dialog.Show();
                Dialog.ComPort.Text = "stubs/onewire-bus.txt";
                Dialog.LogToDisk.Checked = true;
                Dialog.LogFilePath.Text = Folder;
                Dialog.StartWithWindows.Checked = true;
                Dialog.StartMinimised.Checked = true;
                Dialog.ReportingInterval_s.Value = 5;
                Dialog.PollingInterval_ms.Value = 2000;
                Dialog.Units.SelectedIndex = 1;
                // Accepting the dialog saves the settings and, with StartWithWindows checked,
                // registers the executable under the current user's Run key.
                Dialog.AcceptButton.PerformClick();
                Assert.Equal(DialogResult.OK, Dialog.DialogResult);
            }
            const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Assert.Equal(Application.ExecutablePath, Registry.CurrentUser.OpenSubKey(RunKey).GetValue("TempMonViewer"));

            Reload();
            Assert.Equal("stubs/onewire-bus.txt", Settings.ComPort);
            Assert.True(Settings.LogToDisk && Settings.StartWithWindows && Settings.StartMinimised);
            Assert.Equal(Folder, Settings.LogFilePath);
            Assert.Equal(5, Settings.ReportingInterval_s);
            Assert.Equal(2000, Settings.PollingInterval_ms);
            // Units index 1 in the dialog corresponds to Fahrenheit.
            Assert.Equal("°F", Settings.GetCurrentUnitsString());

            using (SettingsForm Dialog = new SettingsForm()) {
                Dialog.Show();
                Dialog.StartWithWindows.Checked = false;
                Dialog.AcceptButton.PerformClick();
            }
            // Unchecking StartWithWindows and accepting removes the Run key value again.
            Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey).GetValue("TempMonViewer"));
        }
    }
}
