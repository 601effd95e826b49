/*
 * Holds one sensor reading: a timestamp, the sensor's ROM, and either its raw nine-byte scratchpad
 * or a temperature supplied directly. IsValid checks the scratchpad CRC. TempReading decodes the
 * scratchpad by picking a sensor class from the ROM's family code. ToLogFileString and ToString
 * format the reading, working out validity, resolution and temperature again on each call, and
 * LogFileHeader gives the matching column names.
 */
using System;
using System.Text;

namespace BranoTec
{
    public class OWTempMeasurement
    {
        /// <summary>
        /// Taken from the local clock when the object is constructed, not when the sensor finished
        /// converting.
        /// </summary>
        public DateTime Stamp;
        public string DeviceROM;
        public byte[] DeviceScratchPad;

        /// <summary>
        /// Set only by the float constructor, which leaves the scratchpad null. IsValid,
        /// TempReading and ToString then skip the scratchpad, but ToLogFileString still reads it
        /// and logs Unknown resolution.
        /// </summary>
        private bool ForcedMeasurement = false;
        private float ForcedMeasurementValue = 0f;

        /// <summary>
        /// Keeps a reference to the given array without copying or checking it; IsValid judges it
        /// later.
        /// </summary>
        public OWTempMeasurement(string ROM, byte[] ScratchPad)
        {
            Stamp = System.DateTime.Now;
            DeviceROM = ROM;
            DeviceScratchPad = ScratchPad;
        }

        public OWTempMeasurement(string ROM, float Temperature)
        {
            Stamp = System.DateTime.Now;
            DeviceROM = ROM;
            ForcedMeasurement = true;
            ForcedMeasurementValue = Temperature;
        }

        public bool IsValid()
        {
            // A forced reading counts as valid even though it has no scratchpad to check.
            if (ForcedMeasurement) { return true; }

            // Must have a valid CRC on the scratchpad data
            if (DeviceScratchPad == null) { return false; }
            if (DeviceScratchPad.Length != 9) { return false; }

            // CRC8 is computed over bytes 0 through 7 and must equal the CRC the device stored in
            // byte 8.
            byte TestCRC = (byte)DalSemi.Utils.CRC8.Compute(DeviceScratchPad, 0, 8);
            return (TestCRC == DeviceScratchPad[8]);
        }

        /// <summary>
        /// Returns the temperature of the reading, in Celsius, or 0 if not a valid reading
        /// </summary>
        /// <returns>Temperature reading, as a floating point value, in Celsius</returns>
        public float TempReading()
        {
            if (ForcedMeasurement) { return ForcedMeasurementValue; }

            // An invalid reading returns 0 rather than NaN, so call IsValid to tell it apart from
            // a real 0 °C.
            if (!IsValid()) { return 0f; }

            // GetTypeFromROM recognises only the family codes 10, 22 and 28; any other code comes
            // back as Unknown.
            switch (OneWireDevices.GetTypeFromROM(DeviceROM)) {
                case DeviceType.DS18S20:
                    return DS18S20.GetTemperatureReading_C(DeviceScratchPad);

                case DeviceType.DS18B20:
                    return DS18B20.GetTemperatureReading_C(DeviceScratchPad);

                case DeviceType.DS1822:
                    return DS1822.GetTemperatureReading_C(DeviceScratchPad);

                case DeviceType.Unknown:
                    // For a valid, non-forced reading with an unrecognised family code, this
                    // throws, and so do ToString and ToLogFileString, which call TempReading.
                    throw (new Exception("Unknown one wire temperature device."));

                default:
                    // 12bit resolution
                    DeviceResolution R = DS18B20.GetResolutionFromScratchPad(DeviceScratchPad);
                    int Value16 = BitConverter.ToInt16(DeviceScratchPad, 0);
                    float T = 0f;
                    // Device specific solution (DSTT2XX+ doc)
                    switch (DeviceROM.Substring(0, 2)) {
                        case "10": T = float.NaN; break;    // DS1820/DS18S20
                        case "22":
                        case "28":
                            T = (Value16 * 0.0625f); break;       // DS1822/DS18B20
                        default: T = float.NaN; break;
                    }

                    if (float.IsNaN(T)) { return 0f; }
                    if (T < -55) { return float.NaN; }
                    if (T > 125) { return float.NaN; }

                    return T;
            }
        }

        /// <summary>
        /// Returns the header line for ToLogFileString
        /// </summary>
        /// <returns>Header line, comma delimited</returns>
        public string LogFileHeader()
        {
            // Seven columns, in the order ToLogFileString writes them.
            return "Stamp,Date,Time,SecondsSinceStart(s),ROM,Resolution,Temperature(C)";
        }

        /// <summary>
        /// Formats measurement data for file export
        /// </summary>
        /// <param name="StartTime">Calculates the seconds since start based upoon this start time.</param>
        /// <returns>Logfile line, comma delimited</returns>
        public string ToLogFileString(DateTime StartTime)
        {
            // The first column is the measurement's stamp, which is also split into the date and
            // time columns.
            return Stamp.ToString("yyyy-MM-dd HH:mm:ss.f") + "," +
                Stamp.ToString("yyyy-MM-dd") + "," +
                Stamp.ToString("HH:mm:ss.f") + "," +
                (Stamp - StartTime).TotalSeconds.ToString("F1") + "," +
                DeviceROM + "," +
                DS18B20.GetResolutionFromScratchPad(DeviceScratchPad).ToString() + "," +
                TempReading().ToString("F3");
        }

        /// <summary>
        /// Reformats measurement data for human readability
        /// </summary>
        /// <returns>String representation of object</returns>
        public override string ToString()
        {
            // Tab-separated: stamp, ROM, CRC status, resolution, then the temperature to three
            // decimals.
            StringBuilder Sb = new StringBuilder();

            Sb.Append(Stamp.ToString("yyyy-MM-dd HH:mm:ss.f"));
            Sb.Append("\t");
            Sb.Append(DeviceROM);

            Sb.Append("\t");
            if (IsValid()) {
                Sb.Append("OK!");
            }
            else {
                Sb.Append("INVALID!");
            }

            Sb.Append("\t");
            // A forced reading has no scratchpad to decode, so 12-bit is shown in its place.
            if (ForcedMeasurement) { Sb.Append(DeviceResolution.Resolution12bit.ToString()); }
            else { Sb.Append(DS18B20.GetResolutionFromScratchPad(DeviceScratchPad).ToString()); }
            Sb.Append("\t");
            // An invalid reading prints 0.000 here, because TempReading returns 0 for it.
            Sb.Append(TempReading().ToString("F3") + " °C");

            return Sb.ToString();
        }

        private static string ToHex(byte[] buff, int off, int len)
        {
            StringBuilder sb = new StringBuilder(buff.Length * 3);
            for (int i = 0; i < len; i++) {
                if (i > 0) { sb.Append(' '); }
                sb.Append(buff[off + i].ToString("X2"));
            }
            return sb.ToString();
        }

        private static byte[] FromHex(string s)
        {
            s = System.Text.RegularExpressions.Regex.Replace(s.ToUpper(), "[^0-9A-F]", "");
            byte[] data = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2) {
                data[i / 2] = byte.Parse(s.Substring(i, 2),
                  System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return data;
        }
    }
}
