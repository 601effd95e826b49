using System;
using System.Collections;

namespace BranoTec {
    /// <summary>
    /// Static helpers for the family-10 sensor: fixed resolution, a fixed conversion time and a
    /// reading that uses the count bytes for the fraction.
    /// </summary>
    public static class DS18S20 {
        #region "Constants"

        /// <summary>
        /// Does this sensor allow programmable resolution?
        /// </summary>
        /// <returns>True if this sensor can have its resolution programmed, false otherwise.</returns>
        public static bool CanSetResolution() { return false; }

        /// <summary>
        /// Gets the minimum documented temperature reading
        /// </summary>
        /// <returns>Minimum temperature reading, in degrees C</returns>
        public static double GetMinTemp() { return -55d; }

        /// <summary>
        /// Gets the maximum documented temperature reading
        /// </summary>
        /// <returns>Maximum temperature reading, in degrees C</returns>
        public static double GetMaxTemp() { return 125d; }

        /// <summary>
        /// Gets the temperature reading from the device's scratchpad
        /// </summary>
        /// <param name="CurrentScratchPad">Data from the device</param>
        /// <returns>Temperature as float (in degrees C), or Not A Number if not valid.</returns>
        public static float GetTemperatureReading_C(byte[] CurrentScratchPad)
        {
            // From Maxim's 1-wire TMEX description for the 1820, available at:
            // http://pdfserv.maxim-ic.com/en/an/AN1923.pdf
            double TempReading;    // in degrees C

            // Step 1 - Get the info from the correct bits (0=LSB, 7=MSB), EXCLUDING the LSB
            // LSB is bit 0 (for this step)
            BitArray InfoByte = new BitArray(new byte[] { CurrentScratchPad[0] });
            // Weights 2^(i-1) give bit 0 the value 0.5, so a raw byte of 0x32 (50) reads 25.0.
            // This value is not used in the returned result.
            TempReading = 0;
            for (int i = 0; i <= 7; i++) {
                if (InfoByte.Get(i) == true) {
                    TempReading = TempReading + (Math.Pow(2, i - 1));
                }
            }

            // Step 2 - Complete the temperature value
            double FullTempReading;
            // Bit 0 is dropped here, so 0x32 gives 25 whole degrees before the fraction is added.
            double LSB = 0;    //Info byte 1, least significant bit(1 = 0.5, 0 = 0)
            for (int i = 1; i <= 7; i++) {
                if (InfoByte.Get(i) == true) {
                    LSB = LSB + (Math.Pow(2, i - 1));
                }
            }
            // Subtract 0.25 C from the truncated integer portion
            LSB = LSB - 0.25;
            // Byte 6 is the remaining count and byte 7 the count per degree. A zero in byte 7
            // makes the division give NaN or infinity, and the checks below reject that.
            double C_Remaining = CurrentScratchPad[6];
            double C_Count_Per_C = CurrentScratchPad[7];
            // Calculated as total count per degree C - count
            FullTempReading = LSB + ((C_Count_Per_C - C_Remaining) / C_Count_Per_C);

            // Step 3 - Negative Numbers are in two's complement(Use only the MSB)
            BitArray InfoByte3 = new BitArray(new byte[] { CurrentScratchPad[1] });
            // A set top bit of byte 1 means a negative reading, so 128 is taken off. For example
            // 0xCE (whole part 103) becomes -25.
            if (InfoByte3.Get(7)) {
                TempReading = TempReading - 128;
                FullTempReading = FullTempReading - 128;
            }

            // The theoretical (unrounded) temperature value is FullTempReading
            double testValue = FullTempReading;
            // Every invalid or out-of-range value comes back as NaN and never as a clamped value.
            if (double.IsNaN(testValue)) { return float.NaN; }
            if (double.IsInfinity(testValue)) { return float.NaN; }
            if (testValue < GetMinTemp()) { return float.NaN; }
            if (testValue > GetMaxTemp()) { return float.NaN; }

            return (float)testValue;
        }

        /// <summary>
        /// Gets this device's resolution
        /// </summary>
        /// <returns>Resolution, currently always set to 12-bit</returns>
        public static DeviceResolution GetResolution() { return DeviceResolution.Resolution12bit; }

        /// <summary>
        /// Gets this device's conversion time (max) in milliseconds
        /// </summary>
        /// <returns>Conversion time, in ms</returns>
        public static int GetConversionTime_ms()
        {
            // Data-sheet says 750ms, include 20% safety margin, round up to next millisecond
            float SafetyFactor = 1.2f;
            // 750 * 1.2 = 900 ms. The cast truncates, so the result is not rounded up.
            return (int)(750f * SafetyFactor);
        }
        #endregion
    }
}
