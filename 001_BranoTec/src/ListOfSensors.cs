using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BranoTec
{
    /// <summary>
    /// Only public fields are serialized. The lock object is private and readonly and is made again
    /// for each instance.
    /// </summary>
    [Serializable()]
    public class TempSensorList
    {
        /// <summary>
        /// Not saved; a loaded list always starts with logging on.
        /// </summary>
        [XmlIgnore()]
        public bool SuspendLogging = false;

        public bool AnySensors() {
            lock (SensorsLockingObject) {
                return Sensors.Count > 0;
            }
        }
        public int NumSensors() {
            lock (SensorsLockingObject) {
                return Sensors.Count;
            }
        }
        /// <summary>
        /// Guards Sensors and SystemSensors. The TempSensor objects handed out are shared, and this
        /// lock does not cover them.
        /// </summary>
        private readonly object SensorsLockingObject = new object();
        public System.Collections.Generic.List<string> SystemSensors = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<TempSensor> Sensors = new System.Collections.Generic.List<TempSensor>();

        /// <summary>
        /// Deep clone! (Makes new copy of all values, no shared data between the two)
        /// </summary>
        /// <returns>A clone of this list</returns>
        public TempSensorList Clone()
        {
            // The new clone is private to this call, so locking it as well cannot deadlock with
            // other threads.
            TempSensorList NewClone = null;
            lock (SensorsLockingObject) {
                NewClone = new TempSensorList();
                lock (NewClone.SensorsLockingObject) {
                    foreach (TempSensor Sensor in Sensors) {
                        NewClone.Sensors.Add(Sensor.Clone());
                    }
                }
                NewClone.SystemSensors.AddRange(SystemSensors);
            }
            // Read outside the lock; this flag has no protection of its own.
            NewClone.SuspendLogging = SuspendLogging;
            return NewClone;
        }

        /// <summary>
        /// Removes unneeded ROMs from the SystemSensor list.  Call when sensors are changed, removed, etc.
        /// </summary>
        public void PurgeUnknownSystemSensors()
        {
            // Keeps only names that still match a sensor, rewritten in that sensor's current
            // casing. Duplicates are kept.
            lock (SensorsLockingObject) {
                List<string> NewSensorNames = new List<string>();
                foreach (string SysSensor in SystemSensors) {
                    // The lock is re-entrant on the same thread, so the nested lock in
                    // GetSensorByName does not block.
                    TempSensor Sensor = GetSensorByName(SysSensor);
                    if (Sensor != null) {
                        NewSensorNames.Add(Sensor.FunctionalName);
                    }
                }
                SetSystemSensors(NewSensorNames);
            }
        }

        public bool IsSystemSensor_ByROM(string aROM)
        {
            // Sensors with an empty name can never be system sensors.
            string Name = GetFunctionalName(aROM);
            if (string.IsNullOrEmpty(Name)) { return false; }
            return GetSystemSensors().Contains(Name);
        }

        public void SetSystemSensor_ByROM(string aROM, bool NewState)
        {
            string FunctionalName = GetFunctionalName(aROM);
            if (string.IsNullOrEmpty(FunctionalName)) { return; }

            lock (SensorsLockingObject) {
                // Set new state
                if (NewState) {
                    // Name matching here is exact, unlike GetSensorByName, which ignores case and
                    // surrounding spaces.
                    if (!SystemSensors.Contains(FunctionalName)) {
                        SystemSensors.Add(FunctionalName);
                    }
                }
                else {
                    if (SystemSensors.Contains(FunctionalName)) {
                        SystemSensors.Remove(FunctionalName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy so callers can iterate it without holding the lock.
        /// </summary>
        public List<string> GetSystemSensors()
        {
            List<string> NewNames = new List<string>();
            lock (SensorsLockingObject) {
                NewNames.AddRange(SystemSensors);
            }
            return NewNames;
        }

        public void SetSystemSensors(List<string> NewSystemSensors)
        {
            lock (SensorsLockingObject) {
                SystemSensors.Clear();
                SystemSensors.AddRange(NewSystemSensors);
            }
        }

        /// <summary>
        /// Returns a list of unique sensor names.  If two entries have the same name, the name will only be returned once.
        /// </summary>
        public List<string> GetListOfNames()
        {
            List<string> List = new List<string>();
            lock (SensorsLockingObject) {
                foreach (TempSensor Item in Sensors) {
                    if (!List.Contains(Item.FunctionalName)) {
                        List.Add(Item.FunctionalName);
                    }
                }
            }
            return List;
        }

        /// <summary>
        /// Returns a list of all device ROMs.
        /// </summary>
        public List<string> GetListOfROMs()
        {
            List<string> List = new List<string>();
            lock (SensorsLockingObject) {
                foreach (TempSensor Item in Sensors) {
                    if (!List.Contains(Item.SensorROM)) {
                        List.Add(Item.SensorROM);
                    }
                }
            }
            return List;
        }

        /// <summary>
        /// Returns the sensor based upon ROM, or null if ROM not found
        /// </summary>
        /// <param name="ROM">ROM</param>
        /// <returns>Matching TempSensor, or null if not found</returns>
        public TempSensor GetSensorByROM(string ROM)
        {
            lock (SensorsLockingObject) {
                foreach (TempSensor Item in Sensors) {
                    // Matching ignores case and surrounding spaces. Throws if a stored ROM or the
                    // argument is null.
                    if (Item.SensorROM.Trim().ToLowerInvariant() == ROM.Trim().ToLowerInvariant()) {
                        return Item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the sensor as a TempSensor object, or creates a new sensor
        /// </summary>
        /// <param name="ROM">ROM</param>
        public TempSensor GetOrCreateSensorByROM(string ROM)
        {
            // The lookup and the add share one lock, so two threads cannot both create the same
            // ROM.
            lock (SensorsLockingObject) {
                // Try to get
                TempSensor Sensor = GetSensorByROM(ROM);
                if (Sensor != null) { return Sensor; }

                // New
                TempSensor NewSensor = new TempSensor(ROM);
                Sensors.Add(NewSensor);
                return NewSensor;
            }
        }

        /// <summary>
        /// Returns the sensor based upon Name, or null if not found
        /// </summary>
        /// <param name="FunctionalName">Name</param>
        /// <returns>Matching TempSensor, or null if not found</returns>
        public TempSensor GetSensorByName(string FunctionalName)
        {
            lock (SensorsLockingObject) {
                foreach (TempSensor Item in Sensors) {
                    // A null stored name or argument throws. Names that are empty after trimming
                    // match each other.
                    if (Item.FunctionalName.Trim().ToLowerInvariant() == FunctionalName.Trim().ToLowerInvariant()) {
                        return Item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ROM for a specified sensor, or null if not found
        /// </summary>
        /// <param name="FunctionalName">Functional Name</param>
        /// <returns>Matching ROM, or null if sensor not found</returns>
        public string GetROM(string FunctionalName)
        {
            TempSensor Sensor = GetSensorByName(FunctionalName);
            if (Sensor == null) { return null; }
            return Sensor.SensorROM;
        }

        /// <summary>
        /// Returns the description for the specified ROM, or null if not found
        /// </summary>
        /// <param name="ROM">ROM</param>
        /// <returns>Matching description, or null if not found</returns>
        public string GetDescription(string ROM)
        {
            TempSensor Sensor = GetSensorByROM(ROM);
            if (Sensor == null) { return null; }
            return Sensor.Description;
        }

        /// <summary>
        /// Returns the functional name for the specified ROM, or null if the ROM is not found
        /// </summary>
        /// <param name="ROM">ROM</param>
        /// <returns>Functional Name, or null if ROM is not found</returns>
        public string GetFunctionalName(string ROM)
        {
            TempSensor Sensor = GetSensorByROM(ROM);
            if (Sensor == null) { return null; }
            return Sensor.FunctionalName;
        }

        /// <summary>
        /// Sets the functional name for the given ROM
        /// </summary>
        /// <param name="ROM">ROM of device</param>
        /// <param name="FunctionalName">Functional Name to give to device</param>
        public void SetSensorName(string ROM, string FunctionalName)
        {
            TempSensor Sensor = GetOrCreateSensorByROM(ROM);
            // Any sensor returned by these setters is changed outside the list lock.
            Sensor.FunctionalName = FunctionalName;
        }

        /// <summary>
        /// Sets the description for the given ROM
        /// </summary>
        /// <param name="ROM">ROM of device</param>
        /// <param name="Description">Description to give to device</param>
        public void SetDescription(string ROM, string Description)
        {
            TempSensor Sensor = GetOrCreateSensorByROM(ROM);
            Sensor.Description = Description;
        }

        /// <summary>
        /// Sets the sensor type for the given ROM
        /// </summary>
        /// <param name="ROM">ROM of device</param>
        /// <param name="SensorType">Sensor type</param>
        public void SetSensorType(string ROM, TempSensorType SensorType)
        {
            TempSensor Sensor = GetOrCreateSensorByROM(ROM);
            Sensor.SensorType = SensorType;
        }

        /// <summary>
        /// Ensures all sensors in the list are, at least, known quantities
        /// </summary>
        /// <param name="SensorROMs">List of known sensor ROM strings</param>
        public void ReconcileList(List<string> SensorROMs)
        {
            if (SensorROMs == null) { return; }
            foreach (string ROM in SensorROMs) {
                TempSensor Sensor = GetSensorByROM(ROM);
                // A new entry gets an empty name, which sorts ahead of named sensors.
                if (Sensor == null) {
                    // Create an entry
                    SetSensorName(ROM, "");
                }
            }
        }

        /// <summary>
        /// Removes a sensor from the list, if present
        /// </summary>
        /// <param name="ROM">Sensor ROM to remove</param>
        public void RemoveSensor(string ROM)
        {
            lock (SensorsLockingObject) {
                TempSensor sensor = GetSensorByROM(ROM);
                // If the ROM is not found, sensor is null and Remove does nothing.
                Sensors.Remove(sensor);
            }
        }

        /// <summary>
        /// Removes all sensors from the list
        /// </summary>
        public void ClearSensors()
        {
            lock (SensorsLockingObject) {
                Sensors.Clear();
            }
        }

        public void SortSensors()
        {
            lock (SensorsLockingObject) {
                // Sorts by FunctionalName. A sensor with a null name throws when it is compared.
                Sensors.Sort();
            }
        }
    }

    [Serializable()]
    public class TempSensor : IComparable<TempSensor>
    {
        public string FunctionalName;
        public string SensorROM;
        public TempSensorType SensorType;
        public string Description;

        public TempSensor() { }
        /// <summary>
        /// Every constructor sets the string fields to non-null values. The parameterless one is
        /// for XmlSerializer and leaves them null.
        /// </summary>
        public TempSensor(string _SensorROM, string _FunctionalName, TempSensorType _SensorType, string _Description) { SensorROM = _SensorROM; FunctionalName = _FunctionalName; SensorType = _SensorType; Description = _Description; }
        public TempSensor(string _SensorROM, string _FunctionalName, TempSensorType _SensorType) { SensorROM = _SensorROM; FunctionalName = _FunctionalName; SensorType = _SensorType; Description = ""; }
        public TempSensor(string _SensorROM, string _FunctionalName) { SensorROM = _SensorROM; FunctionalName = _FunctionalName; SensorType = TempSensorType.Unknown; Description = ""; }
        public TempSensor(string _SensorROM) { SensorROM = _SensorROM; FunctionalName = ""; SensorType = TempSensorType.Unknown; Description = ""; }
        public TempSensor(string _SensorROM, TempSensorType _SensorType) { SensorROM = _SensorROM; SensorType = _SensorType; FunctionalName = ""; Description = ""; }

        public TempSensor Clone() { return new TempSensor() { FunctionalName = this.FunctionalName, SensorROM = this.SensorROM, SensorType = this.SensorType, Description = this.Description }; }

        /// <summary>
        /// Culture-sensitive ordinal ordering by name. A null name on this side throws.
        /// </summary>
        public int CompareTo(TempSensor other) { return this.FunctionalName.CompareTo(other.FunctionalName); }
    }
}
