using System;
using System.Collections.Generic;
using DalSemi.Utils;
using System.Threading;

namespace BranoTec
{
    /// <summary>
    /// Works on ROMs as hex strings. The first two characters are the family code.
    /// </summary>
    public static class OneWireDevices
    {
        // ROM code formats
        // 1-byte family code   48-bit serial number     8-bit CRC
        // MSB -------------------------------------------------  LSB

        /// <summary>
        /// Is this device a DS18B20 temp sensor?
        /// </summary>
        /// <param name="ROM">ROM string</param>
        /// <returns>True if device is a DS18B20</returns>
        public static bool IsDS18B20(string ROM)
        {
            DeviceType ROMDeviceType = GetTypeFromROM(ROM);
            return (ROMDeviceType == DeviceType.DS18B20);
        }

        /// <summary>
        /// Is this device a DS18S20 temp sensor?
        /// </summary>
        /// <param name="ROM">ROM string</param>
        /// <returns>True if device is a DS18S20</returns>
        public static bool IsDS18S20(string ROM)
        {
            DeviceType ROMDeviceType = GetTypeFromROM(ROM);
            return (ROMDeviceType == DeviceType.DS18S20);
        }

        /// <summary>
        /// Is this device a DS1822 temp sensor?
        /// </summary>
        /// <param name="ROM">ROM string</param>
        /// <returns>True if device is a DS1822</returns>
        public static bool IsDS1822(string ROM)
        {
            DeviceType ROMDeviceType = GetTypeFromROM(ROM);
            return (ROMDeviceType == DeviceType.DS1822);
        }

        /// <summary>
        /// Extracts device type from ROM
        /// </summary>
        /// <param name="ROM">ROM string</param>
        /// <returns>Device type</returns>
        public static DeviceType GetTypeFromROM(string ROM)
        {
            // Throws if the ROM is null or shorter than two characters. Family codes are matched
            // as upper-case hex text.
            string Family = ROM.Substring(0, 2);
            switch (Family) {
                case "10": return DeviceType.DS18S20;
                case "22": return DeviceType.DS1822;
                case "28": return DeviceType.DS18B20;
            }
            return DeviceType.Unknown;
        }

        /// <summary>
        /// Extracts serial number string from ROM
        /// </summary>
        /// <param name="ROM">ROM string</param>
        /// <returns>Serial number string on success</returns>
        public static string GetSerialNumberFromROM(string ROM)
        {
            // Spaces from Util.ToHex are removed, so "28 AB .." is handled like a 16-character
            // ROM.
            ROM = ROM.Trim().Replace(" ", "");
            // Input that is not 16 hex characters is returned as given, with spaces stripped.
            if (ROM.Length != 16) { return ROM; }
            // The six serial-number bytes at character positions 2 to 13 are reversed, so the most
            // significant byte comes first. The family code and CRC are left out.
            string SerialNum = ROM.Substring(12, 2) + ROM.Substring(10, 2) + ROM.Substring(8, 2) + ROM.Substring(6, 2) + ROM.Substring(4, 2) + ROM.Substring(2, 2);
            // If the serial is all zeros, trimming leaves an empty string, and the cleaned ROM is
            // returned instead.
            SerialNum = SerialNum.TrimStart(new char[] { '0' });
            if (string.IsNullOrEmpty(SerialNum) | string.IsNullOrWhiteSpace(SerialNum)) {
                return ROM;
            }
            else {
                return SerialNum.ToUpperInvariant();
            }
        }
    }


    /// <summary>
    /// Owns a single adapter connection. Each operation that fails disconnects and sets the adapter
    /// to null, and later calls then do nothing.
    /// </summary>
    public class OneWireTempManager
    {
        private DalSemi.OneWire.Adapter.PortAdapter adapter = null;
        private DeviceResolution DesiredResolution;
        private string AdapterName = "";
        private string PortName = "";

        /// <summary>
        /// Initialize adapter and COM port
        /// </summary>
        /// <param name="_AdapterName">Name of desired adapter from DalSemi.OneWire.AccessProvider.AvailableAdapters()</param>
        /// <param name="_PortName">Name of desired port from DalSemi.OneWire.AccessProvider.EnumeratePorts()</param>
        /// <param name="_DesiredResolution">Desired resolution of sensors</param>
        public void InitAdapter(string _AdapterName, string _PortName, DeviceResolution _DesiredResolution)
        {
            // Only stores the settings. Nothing talks to the hardware until ConnectAdapter is
            // called.
            AdapterName = _AdapterName;
            PortName = _PortName;
            DesiredResolution = _DesiredResolution;
        }

        /// <summary>
        /// Connect to specified adapter and port
        /// </summary>
        /// <returns>True on success, false on failure</returns>
        public bool ConnectAdapter()
        {
            try {
                // Close previous adapter
                if (adapter != null) { DisconnectAdapter(); }

                // GetAdapter can return null. In that case this method still returns true, and the
                // calls that follow do nothing.
                adapter = DalSemi.OneWire.AccessProvider.GetAdapter(AdapterName, PortName);
                if (adapter != null) {
                    // Takes exclusive use of the port until DisconnectAdapter calls EndExclusive.
                    adapter.BeginExclusive(true);
                }

                return true;
            }
            catch (Exception ex) {
                DisconnectAdapter();
                return false;
            }
        }

        /// <summary>
        /// Disconnect adapter
        /// </summary>
        public void DisconnectAdapter()
        {
            if (adapter != null) {
                try {
                    // Exceptions here are swallowed. If EndExclusive throws, Dispose is skipped
                    // and the adapter field keeps its value.
                    adapter.EndExclusive();
                    adapter.Dispose();    // Call Dispose to release the serial port
                    adapter = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds connected 1-wire devices
        /// </summary>
        /// <returns>A list of found temperature sensors (by ROM)</returns>
        /// <remarks>Finds all device families, then selects only supported temperature sensor devices</remarks>
        public List<string> FindDevices()
        {
            List<string> TempSensorROMs = new List<string>();
            if (adapter != null) {
                try {
                    // Searching happens at regular speed, and every family is targeted; only the
                    // supported temperature sensors are kept.
                    adapter.Speed = DalSemi.OneWire.Adapter.OWSpeed.SPEED_REGULAR;
                    adapter.TargetAllFamilies();
                    byte[] CurrentROM = new byte[8];
                    if (adapter.GetFirstDevice(CurrentROM, 0)) {
                        do {
                            // The ROM is stored as space-separated hex, in the order the bytes
                            // were received.
                            string ROM = Util.ToHex(CurrentROM, 0, 8);
                            if (OneWireDevices.GetTypeFromROM(ROM) != DeviceType.Unknown) { TempSensorROMs.Add(ROM); }
                        } while (adapter.GetNextDevice(CurrentROM, 0));
                    }
                }
                catch (Exception ex) {
                    // Something unexpected happened
                    DisconnectAdapter();
                }
            }
            // Gives an empty list when there is no adapter or the search fails.
            return TempSensorROMs;
        }

        /// <summary>
        /// Resets the 1-wire bus
        /// </summary>
        /// <remarks>Must be called prior to addressing any device or group of devices</remarks>
        public void ResetBus()
        {
            if (adapter != null) {
                try {
                    // The speed is set again before each reset, so every transaction starts at
                    // regular speed.
                    adapter.Speed = DalSemi.OneWire.Adapter.OWSpeed.SPEED_REGULAR;
                    adapter.Reset();
                }
                catch (Exception ex) {
                    // Something unexpected happened
                    DisconnectAdapter();
                }
            }
        }

        /// <summary>
        /// Sends a block of data out via the 1-wire bus
        /// </summary>
        /// <param name="NumBytes">Number of bytes to read</param>
        /// <returns>Requested bytes from 1-wire bus</returns>
        /// <remarks>Reads from sensor as a RAW operation, which is a bit iffy for certain devices (alarm signal is dropped).</remarks>
        public byte[] ReadData(int NumBytes)
        {
            // The buffer is filled with 0xFF so the master sends read slots during the block
            // exchange; the bus replies overwrite those bytes.
            byte[] Data = new byte[NumBytes];
            for (int i = 0; i < Data.Length; i++) {
                Data[i] = 0xFF;
            }

            if (adapter != null) {
                try {
                    // If the exchange fails, the 0xFF bytes come back unchanged, and the CRC check
                    // in OWTempMeasurement then rejects them.
                    adapter.DataBlock(Data, 0, Data.Length);
                }
                catch (Exception ex) {
                    // Something unexpected happened
                    DisconnectAdapter();
                }
            }

            return Data;
        }

        /// <summary>
        /// Sends bytes to 1-wire bus
        /// </summary>
        /// <param name="BytesAsHex">Bytes, as ASCII hex string, to send</param>
        public void WriteData(string BytesAsHex)
        {
            if (adapter != null) {
                try {
                    // An empty string sends nothing. A null string throws, is caught, and
                    // disconnects the adapter.
                    if (BytesAsHex.Length > 0) {
                        byte[] Data = Util.FromHex(BytesAsHex);
                        adapter.DataBlock(Data, 0, Data.Length);
                    }
                }
                catch (Exception ex) {
                    // Something unexpected happened
                    DisconnectAdapter();
                }
            }
        }

        /// <summary>
        /// Sets the resolution of the 1-wire device
        /// </summary>
        /// <param name="ROM">ROM of device</param>
        /// <param name="CurrentScratchPad">Current ScratchPad of device</param>
        /// <param name="Resolution">Resolution to set</param>
        /// <remarks>The device ROM must match the current ScratchPad, or the operation will fail!</remarks>
        public void SetResolution(string ROM, byte[] CurrentScratchPad, DeviceResolution Resolution)
        {
            // Families that cannot set resolution leave through the default case before anything
            // is written to the bus.
            byte[] NewScratchPad = CurrentScratchPad;

            switch (OneWireDevices.GetTypeFromROM(ROM)) {
                case DeviceType.DS18B20:
                    NewScratchPad = DS18B20.SetResolutionOnScratchPad(CurrentScratchPad, Resolution);
                    break;

                case DeviceType.DS1822:
                    NewScratchPad = DS1822.SetResolutionOnScratchPad(CurrentScratchPad, Resolution);
                    break;

                default:    // Other devices can't set resolution
                    // A null result from SetResolutionOnScratchPad (bad input) reaches the ToHex
                    // call and throws.
                    return; 
            }

            // The order matters: reset, Match ROM, the ROM bytes, Write Scratchpad with Th, Tl and
            // config (bytes 2 to 4), then Copy Scratchpad to store the values in EEPROM.
            ResetBus();
            WriteData("55");                // Match ROM
            WriteData(ROM);                 // ROM
            WriteData("4E");                // Write Scratchpad
            WriteData(Util.ToHex(NewScratchPad, 2, 3));          // Th, Tl, Config of new ScratchPad, as ASCII Hex bytes
            WriteData("48");                // Copy Scratchpad
            ResetBus();
        }

        /// <summary>
        /// Performs a temp conversion on all devices
        /// </summary>
        /// <returns>A list of all devices and their temperature</returns>
        public List<OWTempMeasurement> TempConversionAllDevices()
        {
            // This method always opens a fresh connection and always closes it, even when the
            // adapter was already open.
            List<OWTempMeasurement> Measurements = new List<OWTempMeasurement>();
            try {
                // The return value is ignored. If connecting fails, FindDevices sees a null
                // adapter and returns an empty list.
                ConnectAdapter();

                List<string> TempSensorROMs = FindDevices();

                if (TempSensorROMs.Count > 0) {
                    // Load all sensors at once
                    ResetBus();
                    // Skip ROM with Convert T starts conversion on every device at once, so a
                    // single wait covers them all.
                    WriteData("CC");    // Skip ROM
                    WriteData("44");    // Convert T
                    ResetBus();

                    // Need to wait for all sensors to complete the conversion, use "slowest" conversion
                    int LongestConversionTimeNeeded_ms = 0;
                    // Unknown families add 0 ms. A DS18S20 always needs 900 ms, whatever
                    // resolution was asked for.
                    foreach (string ROM in TempSensorROMs) {
                        int ConvTimeNeeded_ms = 0;
                        switch (OneWireDevices.GetTypeFromROM(ROM)) {
                            case DeviceType.DS18B20:
                                ConvTimeNeeded_ms = DS18B20.GetConversionTime_ms(DesiredResolution);
                                break;

                            case DeviceType.DS18S20:
                                ConvTimeNeeded_ms = DS18S20.GetConversionTime_ms();
                                break;

                            case DeviceType.DS1822:
                                ConvTimeNeeded_ms = DS1822.GetConversionTime_ms(DesiredResolution);
                                break;
                        }
                        if (ConvTimeNeeded_ms > LongestConversionTimeNeeded_ms) {
                            LongestConversionTimeNeeded_ms = ConvTimeNeeded_ms;
                        }
                    }

                    // Wait for the conversion to complete
                    Thread.Sleep(LongestConversionTimeNeeded_ms);

                    // Read data from each sensor
                    foreach (string ROM in TempSensorROMs) {
                        // Each read can also rewrite the resolution, and that change takes effect
                        // from the next conversion.
                        OWTempMeasurement NewMeasurement = ReadTempFromDevice(ROM);
                        Measurements.Add(NewMeasurement);
                    }
                }
                // If an exception happens, the catch below skips this line and the adapter stays
                // open.
                DisconnectAdapter();
            }
            catch (Exception ex) {

            }

            return Measurements;
        }

        /// <summary>
        /// Performs a temperature conversion on a single device
        /// </summary>
        /// <param name="ROM">Device to get data from</param>
        /// <returns>Temperature reading</returns>
        public OWTempMeasurement TempConversionSingleDevice(string ROM)
        {
            // Only a connection opened by this call is closed here; a connection the caller
            // already had stays open.
            bool CloseWhenDone = false;
            if (adapter == null) {
                ConnectAdapter();
                CloseWhenDone = true;
            }

            ResetBus();
            WriteData("55");                // Match ROM
            WriteData(ROM);                 // ROM
            WriteData("44");                // Convert T
            ResetBus();

            // DS1822 uses the same times as DS18B20; only DS18S20 needs its own fixed time.
            int ConvTime = DS18B20.GetConversionTime_ms(DesiredResolution);
            if (OneWireDevices.IsDS18S20(ROM)) { ConvTime = DS18S20.GetConversionTime_ms(); }
            Thread.Sleep(ConvTime);

            OWTempMeasurement NewMeasurement = ReadTempFromDevice(ROM);

            if (CloseWhenDone) {
                DisconnectAdapter();
            }

            return NewMeasurement;
        }

        /// <summary>
        /// Reads temp from a device
        /// </summary>
        /// <param name="ROM">ROM of device to read</param>
        /// <returns>Temperature measurement</returns>
        public OWTempMeasurement ReadTempFromDevice(string ROM)
        {
            // The Read Scratchpad sequence here needs no wait. The caller must already have waited
            // out a conversion.
            bool CloseWhenDone = false;
            if (adapter == null) {
                ConnectAdapter();
                CloseWhenDone = true;
            }

            ResetBus();
            WriteData("55");                // Match ROM
            WriteData(ROM);                 // ROM
            WriteData("BE");                // Read Scratchpad
            // 8 data bytes followed by a CRC byte, in the layout OWTempMeasurement.IsValid checks.
            byte[] RAM = ReadData(9);     // ScratchPad has 9 bytes
            OWTempMeasurement NewMeasurement = new OWTempMeasurement(ROM, RAM);

            // Resolution is fixed with the scratchpad just read, only when that read passed its
            // CRC, so bytes garbled on the bus are never written back.
            if (NewMeasurement.IsValid() && OneWireDevices.IsDS18B20(ROM)) {
                // Check resolution, update if needed
                if (DS18B20.GetResolutionFromScratchPad(RAM) != DesiredResolution) {
                    SetResolution(ROM, RAM, DesiredResolution);
                }
            }
            if (NewMeasurement.IsValid() && OneWireDevices.IsDS1822(ROM)) {
                // Check resolution, update if needed
                if (DS1822.GetResolutionFromScratchPad(RAM) != DesiredResolution) {
                    SetResolution(ROM, RAM, DesiredResolution);
                }
            }

            if (CloseWhenDone) {
                DisconnectAdapter();
            }

            return NewMeasurement;
        }
    }
}
