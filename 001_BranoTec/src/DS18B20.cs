using System;
using System.Collections;

namespace BranoTec {
    /// <summary>
    /// Static helpers for the family-28 sensor: decoding the reading, reading and setting
    /// resolution, and the conversion time for each resolution.
    /// </summary>
    public static class DS18B20 {
        /// <summary>
        /// Does this sensor allow programmable resolution?
        /// </summary>
        /// <returns>True if this sensor can have its resolution programmed, false otherwise.</returns>
        public static bool CanSetResolution() { return true; }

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
            // From Dallas' Guidelines for Reliable Long Line 1-Wire Networks:
            // http://pdfserv.maxim-ic.com/en/an/AN148.pdf
            double FullTempReading;    // in degrees C
            // Bytes 0 and 1 hold the temperature in sixteenths of a degree, split over two bytes.
            BitArray InfoByte0, InfoByte1;

            // Step 1 - Fractional and lower integer bits from the LSB (bit 4 = 1 degree C)
            InfoByte0 = new BitArray(new byte[] { CurrentScratchPad[0] });  // LSB_Temp

            FullTempReading = 0;
            int i;
            for (i = 0; i <= 7; i++) {
                // Bit i is worth 2^(i-4), so bits 0 to 3 give the fraction (0.0625 each). For
                // example 0x91 = 9.0625.
                if (InfoByte0[i]) { FullTempReading += Math.Pow(2, i - 4); }
            }

            // Step 2 - Upper integer bits from bits 0-2 of the MSB
            InfoByte1 = new BitArray(new byte[] { CurrentScratchPad[1] });  // MSB_Temp
            for (i = 0; i <= 2; i++) {
                // MSB bits 0 to 2 are worth 16, 32 and 64. With LSB 0x91 and MSB 0x01 the result
                // is 16 + 9.0625 = 25.0625.
                if (InfoByte1[i]) { FullTempReading += Math.Pow(2, i + 4); }
            }

            // Step 3 - Negative Numbers are in two's complement(Use only the MSB)
            if (InfoByte1[7]) {
                // Only bit 7 carries the sign, and subtracting 128 turns the value into two's
                // complement. MSB bits 3 to 6 are never read.
                FullTempReading = FullTempReading - 128;
            }

            // The theoretical (unrounded) temperature value is FullTempReading
            double testValue = FullTempReading;
            // The value comes only from bit weights, so NaN and infinity cannot occur. The range
            // checks are the ones that apply.
            if (double.IsNaN(testValue)) { return float.NaN; }
            if (double.IsInfinity(testValue)) { return float.NaN; }
            if (testValue < GetMinTemp()) { return float.NaN; }
            if (testValue > GetMaxTemp()) { return float.NaN; }

            return (float)testValue;
        }

        /// <summary>
        /// Updates the resolution bits of the scratchpad
        /// </summary>
        /// <param name="CurrentScratchPad">Data from the device</param>
        /// <param name="DesiredRes">Resolution to set</param>
        /// <returns>Modified ScratchPad, to be written back to the device.  Returns null if input is invalid, original ScratchPad unchanged if nothing to do.</returns>
        public static byte[] SetResolutionOnScratchPad(byte[] CurrentScratchPad, DeviceResolution DesiredRes)
        {
            // Scratchpad organization:
            // Byte 0: LSB of temperature reading
            // Byte 1: Sign   of temperature reading
            // Byte 2 & 3: High and low trip points
            // Byte 4: Configuration byte.  Top 3 bits and bottom 5 bits are always 0!
            // Byte 5,6,7: Devoted to internal calibration data
            // Byte 8:  CRC of overall scratch pad
            // Only need to care about bits 5 and 6 of Byte 4.

            // Basic sanity checking
            if ((CurrentScratchPad == null)) { return null; }
            // The CRC sits in byte 8, so anything that is not 9 bytes long cannot be a scratchpad.
            if ((CurrentScratchPad.Length != 9)) { return null; }
            // Unknown resolution leaves the scratchpad as it is and returns the same array
            // instance.
            if (DesiredRes == DeviceResolution.Unknown) { return CurrentScratchPad; }

            // Done?
            if (GetResolutionFromScratchPad(CurrentScratchPad) == DesiredRes) { return CurrentScratchPad; }

            // Need to change the resistion
            byte ConfigByte = CurrentScratchPad[4];
            // BitArray bit 0 is the least significant bit of the byte, so bits 5 and 6 line up
            // with the R0 and R1 bits of the configuration register.
            BitArray Config = new BitArray(new byte[] { ConfigByte });

            bool b5 = false;
            bool b6 = false;
            // This mapping must stay the inverse of GetResolutionFromScratchPad, or SetResolution
            // will keep rewriting the device on every read.
            switch (DesiredRes) {
                case DeviceResolution.Resolution12bit: b5 = true; b6 = true; break;
                case DeviceResolution.Resolution11bit: b5 = false; b6 = true; break;
                case DeviceResolution.Resolution10bit: b5 = true; b6 = false; break;
                case DeviceResolution.Resolution9bit: b5 = false; b6 = false; break;
            }
            Config.Set(5, b5);
            Config.Set(6, b6);

            // Update device
            byte[] NewScratchPad = new byte[CurrentScratchPad.Length];
            // The input array is never changed; the caller gets a new array.
            CurrentScratchPad.CopyTo(NewScratchPad, 0);
            // Writes only the one modified configuration byte back at offset 4.
            Config.CopyTo(NewScratchPad, 4);
            return NewScratchPad;
        }

        /// <summary>
        /// Extracts resolution from the device's scratchpad
        /// </summary>
        /// <param name="ScratchPad">Data from the device</param>
        /// <returns>Device Resolution</returns>
        public static DeviceResolution GetResolutionFromScratchPad(byte[] ScratchPad)
        {
            // Basic sanity checking
            if ((ScratchPad == null)) { return DeviceResolution.Unknown; }
            if ((ScratchPad.Length != 9)) { return DeviceResolution.Unknown; }

            // Bit 6 is the high bit and bit 5 the low bit: 00 means 9-bit, 01 10-bit, 10 11-bit,
            // 11 12-bit.
            byte ConfigByte = ScratchPad[4];
            BitArray Config = new BitArray(new byte[] { ConfigByte });
            bool b5 = Config.Get(5);
            bool b6 = Config.Get(6);

            // The four cases cover every combination, so the final Unknown return is reached only
            // through the length checks above.
            if ((!b6) & (!b5)) { return DeviceResolution.Resolution9bit; }
            if ((!b6) & (b5)) { return DeviceResolution.Resolution10bit; }
            if ((b6) & (!b5)) { return DeviceResolution.Resolution11bit; }
            if ((b6) & (b5)) { return DeviceResolution.Resolution12bit; }

            // Shouldn't be able to get here
            return DeviceResolution.Unknown;
        }

        /// <summary>
        /// Gets this device's approximate conversion time (max) in milliseconds
        /// </summary>
        /// <param name="Resolution">Resolution of device</param>
        /// <returns>Conversion time, in ms</returns>
        public static int GetConversionTime_ms(DeviceResolution Resolution)
        {
            // Data-sheet says
            // Resolution     ConvTime(ms)
            // 12-bit         750
            // 11-bit         375
            // 10-bit         188
            // 9-bit           94
            //
            // Include 20% safety margin, round up to next millisecond
            float SafetyFactor = 1.2f;
            // Resulting times: 900, 450, 225 and 112 ms. The cast truncates each product.
            switch (Resolution) {
                case DeviceResolution.Resolution12bit: return (int)(750f * SafetyFactor);
                case DeviceResolution.Resolution11bit: return (int)(375f * SafetyFactor);
                case DeviceResolution.Resolution10bit: return (int)(188f * SafetyFactor);
                case DeviceResolution.Resolution9bit: return (int)(94f * SafetyFactor);
            }

            // default conservative guess at conversion time
            return (int)(750f * SafetyFactor);
        }
    }
}
