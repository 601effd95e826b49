using System;
using System.IO.Ports;
using System.Collections.Generic;


using System.IO;
using System.Xml.Serialization;


namespace TempMonViewer
{
    [Serializable]
    public class TempMonViewerSettings
    {
        // port name e.g. "COM4"
        public String ComPort = "COM1";
        // model of the temperature monitor, e.g. "NSTM10"
        public string TempMonModel  = "NSTM10";

        // if true, log to disk
        public bool LogToDisk = false;
        // if true, app is configured to start on Windows Startup
        public bool StartWithWindows = false;
        // if true, main window starts minimized
        public bool StartMinimised = false;

        // measured in seconds
        public decimal ReportingInterval_s = 30;
        // measured in milliseconds
        public decimal PollingInterval_ms = 1000;
        // the temperature units to display in. 0=C, 1=F, 2=K
        public int Units = 0; // celsius

        // Where to write the log files to
        public String LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvotec Scientific", "TempMon", "log");


        // the index of the chart duration combo box
        public int LastUsedChartDurationIndex = 3;

        // a List of KnownSensors who's names may be changed
        public List<TempMonViewerSensorName> KnownSensors = new List<TempMonViewerSensorName>();


        public TempMonViewerSettings()
        {
            
        }

        /// <summary>
        /// If this ROM is in the list of known sensors, return the previously given name. Else return null. 
        /// </summary>
        /// <param name="ROM"></param>
        /// <returns></returns>
        public string GetKnownSensorName(string ROM)
        {
            // Linear scan with exact, case-sensitive ROM match; the first entry found wins if
            // duplicates exist.
            foreach(TempMonViewerSensorName i in KnownSensors)
            {
                if(ROM == i.ROM)
                {
                    return i.FunctionalName;
                }
            }
            // Null means no name was ever stored, and callers then fall back to the serial number.
            return null;
        }

        /// <summary>
        /// Store the known or given name for this sensors ROM
        /// </summary>
        /// <param name="ROM"></param>
        /// <param name="Name"></param>
        public void SetKnownSensorName(string ROM, string Name)
        {
            // Updates in place when the ROM is already listed, so the list keeps at most one entry
            // per ROM added here.
            foreach (TempMonViewerSensorName i in KnownSensors)
            {
                if (ROM == i.ROM)
                {
                    i.FunctionalName = Name;
                    return;
                }
            }
            // A new ROM is appended, and the change persists only when the settings are next
            // saved.
            KnownSensors.Add(new TempMonViewerSensorName(ROM, Name));
        }


        /// <summary>
        /// Get the temperature units value in text form e.g. "C" or "F"
        /// </summary>
        /// <returns></returns>
        public string GetCurrentUnitsString()
        {
            return GetUnitString(Units);
        }

        /// <summary>
        /// Get the unit symbol string for the given unit id
        /// </summary>
        /// <param name="Unit"></param>
        /// <returns></returns>
        public string GetUnitString(int Unit)
        {
            // Unknown unit ids fall through to Celsius, matching ConvertToUnits, so the label and
            // value stay consistent.
            switch (Unit)
            {
                // celcius
                case 0:
                    return "°C";
                // farenheit
                case 1:
                    return "°F";
                // kelvin
                case 2:
                    return "K";
            }
            return "°C";
        }

        /// <summary>
        /// Convert the value into the currently selected units. Value is in celsius
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public double ConvertToCurrentUnits(double Value)
        {
            return ConvertToUnits(Value, Units);
        }

        /// <summary>
        /// Convert the value to the given unit. Value is in celsius
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Unit"></param>
        /// <returns></returns>
        public double ConvertToUnits(double Value, int Unit)
        {
            // Input is always Celsius; e.g. 25 gives 77 for unit 1 and 298.15 for unit 2.
            switch (Unit)
            {
                // celcius
                case 0:
                    return Value;
                // farenheit
                case 1:
                    return (Value * 1.8) + 32.0;
                    
                // kelvin
                case 2:
                    return Value + 273.15;
            }
            // Any id other than 1 or 2 leaves the value unchanged, as Celsius.
            return Value;
        }

    }
}
