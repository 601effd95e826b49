/*
 * Keeps each sensor's temperature history and summary statistics, and turns raw samples into
 * averaged readings and CSV log rows. Raw samples enter through Sensors.AddToCollator, already
 * converted to the current units and grouped by ROM. A periodic CollateAndLog averages each group
 * into one reading stamped with a shared time and marks that sensor connected. It can also append
 * the reading to a per-sensor CSV file, and it then empties the collator. Each SensorData holds a
 * bounded, time-ordered reading list and rebuilds its TempStats over a trailing time window after
 * every stats-updating add. Sensors methods take their own lock before any SensorData lock and
 * never the other way round, so nested locking always follows one order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TempMonViewer;
using BranoTec;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using TempMonViewer.Skookum;

namespace TempMonViewer
{
    
    /// <summary>
    /// One sensor's identity, reading history and latest stats. LockingObject guards Readings and
    /// TemperatureStats in the add, clear and stats methods, while the Aspect getters read them
    /// without taking it.
    /// </summary>
    public class SensorData
    {
        /// <summary>
        /// Set false at the start of every Sensors.CollateAndLog pass and back to true only for
        /// sensors that had samples collated in that pass; RemoveDisconnectedSensors drops the ones
        /// left false.
        /// </summary>
        public bool Connected;
        public TempSensor Sensor;
        /// <summary>
        /// Kept oldest first: appends go to the end, an out-of-order timestamped add re-sorts the
        /// list, and trimming removes from index 0.
        /// </summary>
        public List<TempReading> Readings;
        public TempStats TemperatureStats;
        public readonly Object LockingObject = new Object();

        /// <summary>
        /// True only when the list exists and holds at least one entry; TemperatureStats is not
        /// checked, so it can still be null when this returns true.
        /// </summary>
        public Boolean AnyData()
        {
            lock (LockingObject)
            {
                if (Readings == null)
                    return false;
                if (Readings.Count <= 0)
                    return false;

                return true;
            }
        }
        /// <summary>
        /// Read from the application settings when the object is built; each add removes from the
        /// front until Count is no more than this, so with a cap of 1000 a 1001st reading drops the
        /// oldest.
        /// </summary>
        public int MaxNumReadings = Properties.Settings.Default.InternalBufferSize;

        // Usually for statistics calculations - how far back from now do we care about temperature readings
        public TimeSpan StatsTimePeriod = TimeSpan.FromSeconds(120);


        // Whether this sensor's temperature readings appear in the ZedGraph chart
        public bool PlottingShow = true;


        /// <summary>
        /// The display name comes from the persisted known-sensor list when it holds a non-empty
        /// name for this ROM, otherwise from the serial number derived from the ROM.
        /// </summary>
        public SensorData(String ROM)
        {
            Sensor = new TempSensor(ROM);
            string KnownName = TempMonViewerSettingsManager.Settings.GetKnownSensorName(ROM);
            if (!string.IsNullOrEmpty(KnownName))
            {
                Sensor.FunctionalName = KnownName;
            }
            else
            {
                Sensor.FunctionalName = OneWireDevices.GetSerialNumberFromROM(ROM);
            }

            Readings = new List<TempReading>();
        }

        #region Methods

        public void Clear()
        {
             lock(LockingObject) 
             {
                 Readings.Clear();
                 // Nulling the stats makes the min, max and average Aspect getters show "--" until
                 // the next stats-updating add.
                 TemperatureStats = null;
             }
        }

        // Add a reading with no stats recalculation for performance (e.g. loading from disk)
        public void Add_NoStatsUpdate(double Temperature)
        {
            lock (LockingObject)
            {
                // The one-argument TempReading constructor leaves TimeStamp at its default value,
                // DateTime.MinValue.
                Readings.Add(new TempReading(Temperature));
                // TemperatureStats keeps whatever it held before; calling CollateStats after a
                // bulk load brings it up to date.
                while (Readings.Count > MaxNumReadings)
                    Readings.RemoveAt(0);
            }
        }

        public void Add(double Temperature)
        {
            lock (LockingObject)
            {
                Readings.Add(new TempReading(Temperature));
                // Stats are rebuilt after the append and before trimming.
                CollateStats();
                while (Readings.Count > MaxNumReadings)
                    Readings.RemoveAt(0);
            }
        }

        public void Add(double Temperature, DateTime TimeStamp)
        {
            lock (LockingObject)
            {
                bool bOutOfOrder = false;
                // Only the last entry needs checking because the list is already sorted. For
                // example, with the last entry at 12:00:10, a new reading at 12:00:05 is appended
                // and then sorted in before it; an equal timestamp is not out of order.
                if (Readings.Count > 0)
                {
                    if (TimeStamp < Readings[Readings.Count - 1].TimeStamp)
                    {
                        bOutOfOrder = true;
                    }
                }
                Readings.Add(new TempReading(Temperature, TimeStamp));
                if (bOutOfOrder)
                {
                    // List.Sort uses TempReading's IComparable implementation, which orders by
                    // TimeStamp alone.
                    Readings.Sort();
                }
                CollateStats();
                while (Readings.Count > MaxNumReadings)
                    Readings.RemoveAt(0);
            }
        }

        // Recalculate the statistics over the readings within the stats time period
        public void CollateStats()
        {
            lock (LockingObject)
            {
                DateTime Now = DateTime.Now;
                DateTime Then;

                // The window includes both ends, from Now minus StatsTimePeriod up to Now, and
                // readings stamped after Now are excluded. With 120 s and Now at 12:02:00,
                // readings from 12:00:00 through 12:02:00 count.
                Then = Now - StatsTimePeriod;

                List<double> LatestValues = new List<double>(Readings.Count);
                
                for (int i = 0; i < Readings.Count; ++i)
                {
                    if((Readings[i].TimeStamp >= Then) && Readings[i].TimeStamp <= Now)
                        LatestValues.Add(Readings[i].Temperature);
                }

                // An empty window still produces a TempStats object, with N at 0 and zeroed
                // values, not null.
                TemperatureStats = new TempStats(LatestValues);
            }
        }

        #endregion

        #region Aspects

        /// <summary>
        /// Whether this temperature sensors readings appear in the ZedGraph chart
        /// </summary>
        public Boolean AspectShowOnPlot
        {
            get
            {
                return PlottingShow;
            }
            set
            {
                PlottingShow = value;
            }
        }

        public String AspectROM
        {
            get
            {
                return Sensor.SensorROM;
            }
        }

        public String AspectSensorType
        {
            get
            {
                return OneWireDevices.GetTypeFromROM(Sensor.SensorROM).ToString();
            }
        }

        public String AspectSerialNumber
        {
            get
            {
                return OneWireDevices.GetSerialNumberFromROM(Sensor.SensorROM);
            }
        }

        // Simple description of the sensor
        public String AspectDescription
        {
            get
            {
                return Sensor.Description;
            }
            set
            {
                // Keeps only the first 255 characters, so a 300-character value is stored as 255.
                if(value.Length > 255)
                    value = value.Substring(0, 255);
                Sensor.Description = value;
            }
        }

        // Functional name of the sensor - uses the serial number unless set by user
        public String AspectFunctionalName
        {
            get
            {
                return Sensor.FunctionalName;
            }
            set
            {
                if (value.Length > 255)
                    value = value.Substring(0, 255);
                Sensor.FunctionalName = value;

                // The name goes into the in-memory known-sensor list, which reaches disk only when
                // settings are saved. CollateAndLog builds the CSV file name from this name, so
                // later rows go to a file under the new name.
                TempMonViewerSettingsManager.Settings.SetKnownSensorName(Sensor.SensorROM, Sensor.FunctionalName);
            }
        }

        // The last recorded temperature for this sensor
        public String AspectTemperature
        {
            get
            {
                if (Readings == null)
                    return "--";
                if (Readings.Count <= 0)
                    return "--";
                // The last entry is the newest because of the ordering. Two decimals plus the
                // current units string are shown, so 21.5 in Celsius gives "21.50°C".
                return Readings[Readings.Count - 1].Temperature.ToString("F2") + TempMonViewerSettingsManager.Settings.GetCurrentUnitsString();
            }

        }

        // The maximum temperature this sensor has reported within the stats time period
        public String AspectMaxTemperature
        {
            get
            {
                if (Readings == null)
                    return "--";
                if (Readings.Count <= 0)
                    return "--";
                // Stats are null after Clear and before the first stats-updating add.
                if(TemperatureStats == null)
                    return "--";
                return TemperatureStats.Max.ToString("F2") + TempMonViewerSettingsManager.Settings.GetCurrentUnitsString();
            }
        }

        // The minimum temperature this sensor has reported within the stats time period
        public String AspectMinTemperature
        {
            get
            {
                if (Readings == null)
                    return "--";
                if (Readings.Count <= 0)
                    return "--";
                if (TemperatureStats == null)
                    return "--";
                return TemperatureStats.Min.ToString("F2") + TempMonViewerSettingsManager.Settings.GetCurrentUnitsString();
            }
        }

        // The average temperature this sensor has reported within the stats time period
        public String AspectAverageTemperature
        {
            
            get
            {
                if (Readings == null)
                    return "--";
                if (Readings.Count <= 0)
                    return "--";
                if (TemperatureStats == null)
                    return "--";
                return TemperatureStats.Average.ToString("F2") + TempMonViewerSettingsManager.Settings.GetCurrentUnitsString();
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds the SensorData for every ROM seen, matched without regard to case, plus the per-ROM
    /// samples gathered between logging passes.
    /// </summary>
    public class Sensors
    {
        public readonly Object LockingObject = new Object();
        public List<SensorData> Data = new List<SensorData>();
        /// <summary>
        /// Copied into each newly created sensor's StatsTimePeriod and replaced through
        /// SetStatsTimePeriod.
        /// </summary>
        public TimeSpan DefaultStatsTimeSpan = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Keys here are compared exactly, so ROM strings that differ only in case form separate
        /// groups, while GetSensor maps them to the same SensorData.
        /// </summary>
        private Dictionary<String, List<Double>> Collator = new Dictionary<String, List<Double>>();
        /// <summary>
        /// Why a log write failed in the last interval, or "" when none did.
        /// </summary>
        public String LogError = "";

        public Boolean AnyData()
        {
            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    if (i.AnyData())
                        return true;
                }
            }
            return false;
        }

        public Boolean AnySensorsVisible()
        {
            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    if (i.PlottingShow)
                        return true;
                }
            }
            return false;
        }

        public SensorData GetOrCreateSensor(String ROM)
        {
            // Lookup and creation happen under one lock, so two threads cannot both create a
            // sensor for the same ROM.
            lock (LockingObject)
            {
                SensorData Sensor = GetSensor(ROM);
                if (Sensor == null)
                {
                    // no prior sensor exists for that ROM, create one
                    Sensor = new SensorData(ROM);
                    Sensor.StatsTimePeriod = DefaultStatsTimeSpan;
                    Data.Add(Sensor);
                }
                return Sensor;
            }

        }

        public SensorData GetSensor(String ROM)
        {
            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    // Linear scan comparing lower-cased ROM strings.
                    if (i.Sensor.SensorROM.ToLowerInvariant() == ROM.ToLowerInvariant())
                        return i;
                }
                return null;
            }
        }

        public void ClearAllMeasurements()
        {
            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    i.Clear();
                }
            }
        }

        public void RemoveDisconnectedSensors()
        {
            lock (LockingObject)
            {
                // Removals are collected first because removing from Data inside its own foreach
                // would invalidate the enumerator.
                List<SensorData> ToRemove = new List<SensorData>();
                foreach (SensorData i in Data)
                {
                    if (!i.Connected)
                    {
                        ToRemove.Add(i);
                    }
                }
                foreach (SensorData i in ToRemove)
                {
                    Data.Remove(i);
                }

            }
        }

        public void RemoveAllSensors()
        {
            lock (LockingObject)
            {
                Data.Clear();
            }
        }
        public void ClearMeasurements(String ROM)
        {
            // GetSensor takes and releases the collection lock before Clear takes the sensor's own
            // lock.
            SensorData Sensor = GetSensor(ROM);
            if (Sensor != null)
            {
                Sensor.Clear();
            }
        }

        // Add temperature to the Sensor with that ROM 
        public void Add(String ROM, double Temperature)
        {
            lock (LockingObject)
            {
                // Monitor locks are re-entrant, so the nested lock inside GetOrCreateSensor does
                // not block this thread.
                GetOrCreateSensor(ROM).Add(Temperature);
            }
        }

        // Add temperature to the Sensor with that ROM 
        public void Add(String ROM, double Temperature, DateTime TimeStamp)
        {
            lock (LockingObject)
            {
                GetOrCreateSensor(ROM).Add(Temperature, TimeStamp);
            }
        }

        public void SetStatsTimePeriod(TimeSpan StatsTimePeriod)
        {
            lock (LockingObject)
            {
                DefaultStatsTimeSpan = StatsTimePeriod;
                foreach (SensorData i in Data)
                {
                    // Only sensors whose period actually changes rebuild their stats.
                    if (i.StatsTimePeriod != StatsTimePeriod)
                    {
                        i.StatsTimePeriod = StatsTimePeriod;
                        i.CollateStats();
                    }
                }
            }
        }

        /// <summary>
        /// The range comes from each visible sensor's stats window, not its whole history. If no
        /// sensor has data, the range is 0 to 1. If data exists but no visible sensor holds any,
        /// the outputs keep their float.MaxValue and float.MinValue seeds. Visible sensors with
        /// stats of 20–25 and 18–22 give Min 18 and Max 25.
        /// </summary>
        public void GetVisibleTempRange(out double MaxTemp, out double MinTemp)
        {
            if (!AnyData())
            {
                MinTemp = 0;
                MaxTemp = 1;
                return;
            }

            MinTemp = float.MaxValue;
            MaxTemp = float.MinValue;


            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    if (i.PlottingShow && i.AnyData())
                    {
                        if (i.TemperatureStats.Max > MaxTemp)
                            MaxTemp = i.TemperatureStats.Max;
                        if (i.TemperatureStats.Min < MinTemp)
                            MinTemp = i.TemperatureStats.Min;
                    }
                }
            }
        }

        /// <summary>
        /// Same as GetVisibleTempRange except that PlottingShow is ignored.
        /// </summary>
        public void GetTempRange(out double MaxTemp, out double MinTemp)
        {
            if (!AnyData())
            {
                MinTemp = 0;
                MaxTemp = 1;
                return;
            }

            MinTemp = float.MaxValue;
            MaxTemp = float.MinValue;


            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    if (i.AnyData())
                    {
                        if (i.TemperatureStats.Max > MaxTemp)
                            MaxTemp = i.TemperatureStats.Max;
                        if (i.TemperatureStats.Min < MinTemp)
                            MinTemp = i.TemperatureStats.Min;
                    }
                }
            }
        }

        public void AddToCollator(String ROM, double Temperature)
        {
            // Conversion happens on arrival, so collated averages and log rows are in the units
            // that were selected when each sample came in.
            Temperature = TempMonViewerSettingsManager.Settings.ConvertToCurrentUnits(Temperature);
            lock (LockingObject)
            {
                if (!Collator.ContainsKey(ROM))
                {
                    Collator[ROM] = new List<double>();
                }
                Collator[ROM].Add(Temperature);
            }
        }

        /// <summary>
        /// Order of work: ensure the log directory, reset Connected flags, average each ROM's
        /// samples, store each average at one shared Now, append the log row, then clear the
        /// collator. A failure to create the directory is ignored here, and the file write that
        /// follows reports into LogError.
        /// </summary>
        public void CollateAndLog()
        {
            if (TempMonViewerSettingsManager.Settings.LogToDisk)
            {
                if (!Directory.Exists(TempMonViewerSettingsManager.Settings.LogFilePath))
                {
                    try
                    {
                        Directory.CreateDirectory(TempMonViewerSettingsManager.Settings.LogFilePath);
                    }
                    catch
                    { }
                }
            }

            lock (LockingObject)
            {
                foreach (SensorData i in Data)
                {
                    // zero off sensor connection status before logging
                    i.Connected = false;
                }

                DateTime Now = DateTime.Now;
                // LogError is reset every pass; if several files fail, only the last message is
                // kept.
                LogError = "";

                foreach (KeyValuePair<String, List<Double>> i in Collator)
                {
                    string ROM = i.Key;
                    double Temperature = Stats.getAverage(i.Value);

                    // Add creates the sensor when the ROM is new, so the GetSensor call below
                    // finds it.
                    Add(i.Key, Temperature, Now);

                    SensorData Sensor = GetSensor(ROM);
                    // If I record a reading then I am connected
                    Sensor.Connected = true;

                    if (TempMonViewerSettingsManager.Settings.LogToDisk)
                    {
                        // Logging enabled
                        try
                        {
                            string Filename = Path.Combine(TempMonViewerSettingsManager.Settings.LogFilePath, Sensor.AspectSerialNumber + "_" + Sensor.AspectFunctionalName + ".csv");

                            DateTime DatasetStartTime = Now;

                            // In an existing file, the second line is the first data row, and its
                            // timestamp, parsed in the same invariant format written below, marks
                            // the dataset start. A new file gets only the header, and its start
                            // stays at Now, so its first row shows 0 seconds.
                            if(File.Exists(Filename))
                            {
                                string FirstLine;
                                string SecondLine;
                                using(StreamReader sr = new StreamReader(Filename))
                                {
                                    FirstLine = sr.ReadLine() ?? "";
                                    SecondLine = sr.ReadLine() ?? "";
                                }
                                string[] parts = SecondLine.Split(new[]{","}, StringSplitOptions.RemoveEmptyEntries);
                                DatasetStartTime = DateTime.ParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                File.WriteAllText(Filename, "Time Stamp,Seconds From Start,Temperature,Units" + Environment.NewLine, Encoding.UTF8);
                            }

                            // With the first row at 12:00:00 and Now at 12:05:30, this is 330;
                            // "F0" writes it as a whole number.
                            double TimeFromStart = (Now - DatasetStartTime).TotalSeconds;
                            File.AppendAllText(Filename, Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," + TimeFromStart.ToString("F0", CultureInfo.InvariantCulture) + "," + Temperature.ToString("F3", CultureInfo.InvariantCulture) + "," +  TempMonViewerSettingsManager.Settings.GetCurrentUnitsString() + Environment.NewLine, Encoding.UTF8);

                        }
                        catch (Exception ex)
                        {
                            LogError = ex.Message;
                        }
                    }
                }

                // The collator is cleared even when logging failed, so that pass's samples are not
                // carried into the next one.
                Collator.Clear();
            }

        }

    }
}
