using System;

namespace BranoTec {
    /// <summary>
    /// The family-22 sensor decodes its reading and sets resolution the same way as DS18B20, so
    /// every member hands off to that class.
    /// </summary>
    public static class DS1822 {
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
            // DS1822 and DS18B20 seem to share the same algorithm
            return DS18B20.GetTemperatureReading_C(CurrentScratchPad);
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

            // Arrgh! It's identical to the algorithm for the DS18B20
            return DS18B20.SetResolutionOnScratchPad(CurrentScratchPad, DesiredRes);
        }

        /// <summary>
        /// Extracts resolution from the device's scratchpad
        /// </summary>
        /// <param name="ScratchPad">Data from the device</param>
        /// <returns>Device Resolution</returns>
        public static DeviceResolution GetResolutionFromScratchPad(byte[] ScratchPad)
        {
            // Gives Unknown for a null scratchpad or one that is not 9 bytes long.
            return DS18B20.GetResolutionFromScratchPad(ScratchPad);
        }

        /// <summary>
        /// Gets this device's approximate conversion time (max) in milliseconds
        /// </summary>
        /// <param name="Resolution">Resolution of device</param>
        /// <returns>Conversion time, in ms</returns>
        public static int GetConversionTime_ms(DeviceResolution Resolution)
        {
            // Unknown resolution falls back to the 12-bit time of 900 ms.
            return DS18B20.GetConversionTime_ms(Resolution);
        }
    }
}
