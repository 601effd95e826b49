using System;
using System.Collections.Generic;
using BranoTec;

namespace BranoTecExample
{
    /// <summary>
    /// Reads every probe on PORT, names them from the sensor list in LISTFILE and saves the list back.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 2) {
                Console.WriteLine("Usage: BranoTecExample PORT LISTFILE");
                return;
            }
            OneWireTempManager Manager = new OneWireTempManager();
            Manager.InitAdapter("DS9097U", args[0], DeviceResolution.Resolution12bit);

            // A missing file gives an empty list
            TempSensorList SensorList;
            TempMonSettingManager.LoadSettings(args[1], out SensorList);

            List<OWTempMeasurement> Measurements = Manager.TempConversionAllDevices();
            SensorList.ReconcileList(Measurements.ConvertAll(Measurement => Measurement.DeviceROM));
            foreach (OWTempMeasurement Measurement in Measurements) {
                Console.WriteLine(SensorList.GetFunctionalName(Measurement.DeviceROM) + "\t" + Measurement.ToString());
            }

            if (Measurements.Count > 0) {
                Console.WriteLine("Once more: " + Manager.TempConversionSingleDevice(Measurements[0].DeviceROM).ToString());
            }

            TempMonSettingManager.SaveSettings(args[1], SensorList);
        }
    }
}
