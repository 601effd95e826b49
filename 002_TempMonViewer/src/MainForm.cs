using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using BranoTec;
using ZedGraph;

namespace TempMonViewer
{
    /// <summary>
    /// The main window: banner, menu, probe table, chart period and chart. Probes are polled on a
    /// background thread and their readings averaged once per reporting interval.
    /// </summary>
    public class MainForm : Form
    {
        // The chart periods, in the order that LastUsedChartDurationIndex counts
        private static readonly string[] PeriodNames = { "1 minute", "2 minutes", "10 minutes", "30 minutes", "1 hour", "6 hours", "24 hours" };
        private static readonly TimeSpan[] Periods = { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromHours(24) };

        internal readonly Sensors Sensors = new Sensors();
        private readonly BindingSource SensorBinding = new BindingSource();
        internal readonly DataGridView Grid = new DataGridView();
        internal readonly ComboBox PeriodBox = new ComboBox();
        internal readonly ZedGraphControl Chart = new ZedGraphControl();
        private readonly System.Windows.Forms.Timer ReportTimer = new System.Windows.Forms.Timer();
        private readonly ManualResetEvent StopPolling = new ManualResetEvent(false);
        private readonly Thread PollingThread;

        public MainForm()
        {
            Text = "TempMonViewer";
            Size = new Size(900, 700);

            MenuStrip Menu = new MenuStrip();
            Menu.Items.Add("Settings…", null, (s, e) => ShowSettings());
            ToolStripMenuItem SensorsMenu = new ToolStripMenuItem("Sensors");
            SensorsMenu.DropDownItems.Add("Clear readings", null, (s, e) => { Sensors.ClearAllMeasurements(); RefreshView(); });
            SensorsMenu.DropDownItems.Add("Clear selected sensor", null, (s, e) => ClearSelectedSensor());
            SensorsMenu.DropDownItems.Add("Remove disconnected sensors", null, (s, e) => { Sensors.RemoveDisconnectedSensors(); RefreshView(); });
            SensorsMenu.DropDownItems.Add("Remove all sensors", null, (s, e) => { Sensors.RemoveAllSensors(); RefreshView(); });
            Menu.Items.Add(SensorsMenu);
            MainMenuStrip = Menu;

            PictureBox Banner = new PictureBox { Image = Properties.Resources.TelteFen_BannerA_white, Dock = DockStyle.Top, Height = 80, SizeMode = PictureBoxSizeMode.Zoom };

            // One column for each aspect; the user edits Show on plot, Functional name and Description
            Grid.AutoGenerateColumns = false;
            Grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "AspectShowOnPlot", HeaderText = "Show on plot" });
            string[,] Columns = {
                { "AspectFunctionalName", "Functional name" }, { "AspectDescription", "Description" },
                { "AspectTemperature", "Temperature" }, { "AspectMaxTemperature", "Max" }, { "AspectMinTemperature", "Min" },
                { "AspectAverageTemperature", "Average" }, { "AspectSensorType", "Type" },
                { "AspectSerialNumber", "Serial number" }, { "AspectROM", "ROM" } };
            for (int i = 0; i < Columns.GetLength(0); i++)
            {
                Grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = Columns[i, 0], HeaderText = Columns[i, 1], ReadOnly = i > 1 });
            }
            Grid.AllowUserToAddRows = false;
            Grid.AllowUserToDeleteRows = false;
            Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Grid.Dock = DockStyle.Top;
            Grid.Height = 180;
            SensorBinding.DataSource = Sensors.Data;
            Grid.DataSource = SensorBinding;
            // A ticked box counts at once, not when the cell is left
            Grid.CellContentClick += (s, e) => { if (Grid.CurrentCell is DataGridViewCheckBoxCell) { Grid.EndEdit(); } };
            Grid.CellValueChanged += (s, e) => DrawChart();

            Panel PeriodPanel = new Panel { Dock = DockStyle.Top, Height = 30 };
            PeriodPanel.Controls.Add(new System.Windows.Forms.Label { Text = "Chart period", AutoSize = true, Location = new Point(6, 8) });
            PeriodBox.DropDownStyle = ComboBoxStyle.DropDownList;
            PeriodBox.Location = new Point(100, 4);
            PeriodBox.Items.AddRange(PeriodNames);
            PeriodPanel.Controls.Add(PeriodBox);

            Chart.Dock = DockStyle.Fill;
            Chart.GraphPane.Title.Text = "Temperature";
            Chart.GraphPane.XAxis.Title.Text = "Time";
            Chart.GraphPane.XAxis.Type = AxisType.Date;
            Chart.GraphPane.XAxis.Scale.Format = "HH:mm:ss";

            // Docked from the last added: menu, banner, table, period, then the chart fills the rest
            Controls.AddRange(new Control[] { Chart, PeriodPanel, Grid, Banner, Menu });

            PeriodBox.SelectedIndexChanged += (s, e) =>
            {
                TempMonViewerSettingsManager.Settings.LastUsedChartDurationIndex = PeriodBox.SelectedIndex;
                Sensors.SetStatsTimePeriod(Periods[PeriodBox.SelectedIndex]);
                RefreshView();
            };
            PeriodBox.SelectedIndex = TempMonViewerSettingsManager.Settings.LastUsedChartDurationIndex;

            ReportTimer.Interval = (int)(TempMonViewerSettingsManager.Settings.ReportingInterval_s * 1000);
            ReportTimer.Tick += (s, e) =>
            {
                Sensors.CollateAndLog();
                // A failed log write shows in the title, so that nobody takes it for logging
                Text = (Sensors.LogError == "") ? "TempMonViewer" : "TempMonViewer - logging failed: " + Sensors.LogError;
                RefreshView();
            };
            ReportTimer.Start();

            if (TempMonViewerSettingsManager.Settings.StartMinimised)
            {
                WindowState = FormWindowState.Minimized;
            }

            PollingThread = new Thread(Poll) { IsBackground = true };
            PollingThread.Start();
        }

        /// <summary>
        /// Converts all probes every PollingInterval_ms and hands each valid reading to the collator
        /// </summary>
        private void Poll()
        {
            OneWireTempManager Manager = new OneWireTempManager();
            DateTime Next;
            do
            {
                Next = DateTime.Now.AddMilliseconds((double)TempMonViewerSettingsManager.Settings.PollingInterval_ms);
                // Set up each time, so that a port changed in the settings counts at once
                Manager.InitAdapter("DS9097U", TempMonViewerSettingsManager.Settings.ComPort, DeviceResolution.Resolution12bit);
                foreach (OWTempMeasurement Measurement in Manager.TempConversionAllDevices())
                {
                    if (Measurement.IsValid())
                    {
                        Sensors.AddToCollator(Measurement.DeviceROM, Measurement.TempReading());
                    }
                }
            } while (!StopPolling.WaitOne(Math.Max(0, (int)(Next - DateTime.Now).TotalMilliseconds)));
        }

        private void ClearSelectedSensor()
        {
            SensorData Selected = (Grid.CurrentRow == null) ? null : Grid.CurrentRow.DataBoundItem as SensorData;
            if (Selected != null)
            {
                Sensors.ClearMeasurements(Selected.AspectROM);
                RefreshView();
            }
        }

        private void ShowSettings()
        {
            using (SettingsForm Dialog = new SettingsForm())
            {
                if (Dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ReportTimer.Interval = (int)(TempMonViewerSettingsManager.Settings.ReportingInterval_s * 1000);
                    RefreshView();
                }
            }
        }

        private void RefreshView()
        {
            // A refresh while a cell is edited would throw the edit away
            if (!Grid.IsCurrentCellInEditMode)
            {
                SensorBinding.ResetBindings(false);
            }
            DrawChart();
        }

        /// <summary>
        /// One line for each probe shown on the plot, over the chosen period up to now
        /// </summary>
        private void DrawChart()
        {
            GraphPane Pane = Chart.GraphPane;
            Pane.CurveList.Clear();
            ColorSymbolRotator Colours = new ColorSymbolRotator();
            lock (Sensors.LockingObject)
            {
                foreach (SensorData Sensor in Sensors.Data)
                {
                    if (!Sensor.AspectShowOnPlot)
                    {
                        continue;
                    }
                    PointPairList Points = new PointPairList();
                    lock (Sensor.LockingObject)
                    {
                        foreach (TempReading Reading in Sensor.Readings)
                        {
                            Points.Add(new XDate(Reading.TimeStamp), Reading.Temperature);
                        }
                    }
                    Pane.AddCurve(Sensor.AspectFunctionalName, Points, Colours.NextColor, SymbolType.None);
                }
            }

            Pane.XAxis.Scale.Min = new XDate(DateTime.Now - Periods[PeriodBox.SelectedIndex]);
            Pane.XAxis.Scale.Max = new XDate(DateTime.Now);
            Pane.YAxis.Title.Text = "Temperature (" + TempMonViewerSettingsManager.Settings.GetCurrentUnitsString() + ")";
            if (Sensors.AnySensorsVisible())
            {
                // A degree either side, so that a steady temperature still has an axis
                double MaxTemp, MinTemp;
                Sensors.GetVisibleTempRange(out MaxTemp, out MinTemp);
                Pane.YAxis.Scale.Min = MinTemp - 1;
                Pane.YAxis.Scale.Max = MaxTemp + 1;
            }
            Chart.AxisChange();
            Chart.Invalidate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            ReportTimer.Stop();
            StopPolling.Set();
            PollingThread.Join();

            // Keeps the names given to probes and the chart period
            string ErrorMessage;
            if (!TempMonViewerSettingsManager.SaveSettings(out ErrorMessage))
            {
                MessageBox.Show(ErrorMessage, "TempMonViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            base.OnFormClosing(e);
        }
    }
}
