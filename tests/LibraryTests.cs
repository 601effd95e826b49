using System;
using System.Collections.Generic;
using System.IO;
using BranoTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests
    {
        // A DS18B20 at 21.625 °C and 12 bits, and a DS18S20 at -3.5 °C, with their CRCs
        static readonly byte[] DS18B20Pad = { 0x5A, 0x01, 0x4B, 0x46, 0x7F, 0xFF, 0x0C, 0x10, 0x44 };
        static readonly byte[] DS18S20Pad = { 0xF9, 0xFF, 0x4B, 0x46, 0xFF, 0xFF, 0x04, 0x10, 0x2F };

        public static string WriteBus(string Text)
        {
            string Port = Path.GetTempFileName();
            File.WriteAllText(Port, Text);
            return Port;
        }

        [Fact]
        public void DecodesEachFamilysScratchPad()
        {
            Assert.Equal(25.0625f, DS18B20.GetTemperatureReading_C(new byte[] { 0x91, 0x01, 0, 0, 0, 0, 0, 0, 0 }));
            Assert.Equal(-10.125f, DS18B20.GetTemperatureReading_C(new byte[] { 0x5E, 0xFF, 0, 0, 0, 0, 0, 0, 0 }));
            Assert.Equal(21.625f, DS1822.GetTemperatureReading_C(DS18B20Pad));
            Assert.Equal(-3.5f, DS18S20.GetTemperatureReading_C(DS18S20Pad));
            Assert.Equal(25f, DS18S20.GetTemperatureReading_C(new byte[] { 0x32, 0x00, 0, 0, 0, 0, 0x0C, 0x10, 0 }));
        }

        [Fact]
        public void OutOfRangeGivesNaN()
        {
            Assert.True(float.IsNaN(DS18B20.GetTemperatureReading_C(new byte[] { 0xF0, 0x07, 0, 0, 0, 0, 0, 0, 0 })));   // 127 °C
            Assert.True(float.IsNaN(DS18B20.GetTemperatureReading_C(new byte[] { 0x00, 0xFC, 0, 0, 0, 0, 0, 0, 0 })));   // -64 °C
            Assert.True(float.IsNaN(DS18S20.GetTemperatureReading_C(new byte[] { 0x32, 0x00, 0, 0, 0, 0, 0x0C, 0x00, 0 }))); // no count per degree
        }

        [Fact]
        public void SetsAndReadsResolution()
        {
            foreach (DeviceResolution Resolution in new[] { DeviceResolution.Resolution9bit, DeviceResolution.Resolution10bit, DeviceResolution.Resolution11bit, DeviceResolution.Resolution12bit }) {
                byte[] NewPad = DS1822.SetResolutionOnScratchPad(DS18B20Pad, Resolution);
                Assert.Equal(Resolution, DS18B20.GetResolutionFromScratchPad(NewPad));
                Assert.Equal(DS18B20Pad[3], NewPad[3]);
            }
            Assert.Equal(0x7F, DS18B20Pad[4]);
            Assert.Equal(0x1F, DS18B20.SetResolutionOnScratchPad(DS18B20Pad, DeviceResolution.Resolution9bit)[4]);
        }

        [Fact]
        public void ResolutionRefusesBadInput()
        {
            Assert.Null(DS18B20.SetResolutionOnScratchPad(null, DeviceResolution.Resolution9bit));
            Assert.Null(DS18B20.SetResolutionOnScratchPad(new byte[8], DeviceResolution.Resolution9bit));
            Assert.Same(DS18B20Pad, DS18B20.SetResolutionOnScratchPad(DS18B20Pad, DeviceResolution.Unknown));
            Assert.Same(DS18B20Pad, DS18B20.SetResolutionOnScratchPad(DS18B20Pad, DeviceResolution.Resolution12bit));
            Assert.Equal(DeviceResolution.Unknown, DS1822.GetResolutionFromScratchPad(new byte[8]));
            Assert.Equal(DeviceResolution.Unknown, DS18B20.GetResolutionFromScratchPad(null));
        }

        [Fact]
        public void ConversionTimes()
        {
            Assert.Equal(900, DS18B20.GetConversionTime_ms(DeviceResolution.Resolution12bit));
            Assert.Equal(450, DS18B20.GetConversionTime_ms(DeviceResolution.Resolution11bit));
            Assert.Equal(225, DS18B20.GetConversionTime_ms(DeviceResolution.Resolution10bit));
            Assert.Equal(112, DS1822.GetConversionTime_ms(DeviceResolution.Resolution9bit));
            Assert.Equal(900, DS18B20.GetConversionTime_ms(DeviceResolution.Unknown));
            Assert.Equal(900, DS18S20.GetConversionTime_ms());
        }

        [Fact]
        public void FamilyAndSerialNumberFromROM()
        {
            Assert.Equal(DeviceType.DS18B20, OneWireDevices.GetTypeFromROM("28 3A 91 5C 06 00 00 5D"));
            Assert.True(OneWireDevices.IsDS1822("22 7E 14 C3 01 00 00 67"));
            Assert.True(OneWireDevices.IsDS18S20("10 45 B2 8F 01 08 00 37"));
            Assert.Equal(DeviceType.Unknown, OneWireDevices.GetTypeFromROM("01 9C 2D 71 0F 00 00 9D"));
            Assert.Equal("65C913A", OneWireDevices.GetSerialNumberFromROM("28 3A 91 5C 06 00 00 5D"));
            // An all-zero serial number, or a ROM that is not 16 digits, gives the ROM back without spaces
            Assert.Equal("2800000000000012", OneWireDevices.GetSerialNumberFromROM("28 00 00 00 00 00 00 12"));
            Assert.Equal("28AB", OneWireDevices.GetSerialNumberFromROM("28 AB"));
        }

        [Fact]
        public void MeasurementChecksCrcAndFormats()
        {
            OWTempMeasurement Good = new OWTempMeasurement("28 3A 91 5C 06 00 00 5D", DS18B20Pad);
            Assert.True(Good.IsValid());
            Assert.Equal(21.625f, Good.TempReading());
            Assert.Contains("OK!\tResolution12bit\t21.625 °C", Good.ToString());
            Assert.EndsWith(",28 3A 91 5C 06 00 00 5D,Resolution12bit,21.625", Good.ToLogFileString(Good.Stamp.AddSeconds(-2)));
            Assert.Contains(",2.0,", Good.ToLogFileString(Good.Stamp.AddSeconds(-2)));

            Assert.Equal(-3.5f, new OWTempMeasurement("10 45 B2 8F 01 08 00 37", DS18S20Pad).TempReading());

            byte[] BadPad = (byte[])DS18B20Pad.Clone();
            BadPad[0] ^= 1;
            OWTempMeasurement Bad = new OWTempMeasurement("28 3A 91 5C 06 00 00 5D", BadPad);
            Assert.False(Bad.IsValid());
            Assert.Equal(0f, Bad.TempReading());
            Assert.Contains("INVALID!", Bad.ToString());
            Assert.False(new OWTempMeasurement("28 3A 91 5C 06 00 00 5D", new byte[8]).IsValid());

            Assert.Throws<Exception>(() => new OWTempMeasurement("01 9C 2D 71 0F 00 00 9D", DS18B20Pad).TempReading());
            Assert.Equal(12.5f, new OWTempMeasurement("01 9C 2D 71 0F 00 00 9D", 12.5f).TempReading());
        }

        [Fact]
        public void ConvertsAllProbesOnTheBus()
        {
            string Port = WriteBus("# test bus\n28 3A 91 5C 06 00 00 5D 21.625 9\n2200000000000011 -10.125\n10 45 B2 8F 01 08 00 37 -3.5\n01 9C 2D 71 0F 00 00 9D\n");
            OneWireTempManager Manager = new OneWireTempManager();
            Manager.InitAdapter("DS9097U", Port, DeviceResolution.Resolution12bit);

            List<OWTempMeasurement> First = Manager.TempConversionAllDevices();
            // The ID chip is not a temperature probe
            Assert.Equal(new[] { "28 3A 91 5C 06 00 00 5D", "22 00 00 00 00 00 00 11", "10 45 B2 8F 01 08 00 37" }, First.ConvertAll(M => M.DeviceROM));
            Assert.True(First.TrueForAll(M => M.IsValid()));
            Assert.Equal(new[] { 21.5f, -10.125f, -3.5f }, First.ConvertAll(M => M.TempReading()));
            Assert.Equal(DeviceResolution.Resolution9bit, DS18B20.GetResolutionFromScratchPad(First[0].DeviceScratchPad));

            // The probe was set to 12 bits after it was read
            OWTempMeasurement Next = Manager.TempConversionAllDevices()[0];
            Assert.Equal(DeviceResolution.Resolution12bit, DS18B20.GetResolutionFromScratchPad(Next.DeviceScratchPad));
            Assert.Equal(21.625f, Next.TempReading());

            File.WriteAllText(Port, "10 45 B2 8F 01 08 00 37 30.1\n");
            Assert.Equal(30.125f, Manager.TempConversionSingleDevice("10 45 B2 8F 01 08 00 37").TempReading());

            // A read garbled on the line fails its CRC and writes nothing back: Th and Tl stay 75 and 70
            Port = WriteBus("28 3A 91 5C 06 00 00 5D 21.625 9 noisy\n");
            Manager.InitAdapter("DS9097U", Port, DeviceResolution.Resolution12bit);
            Assert.False(Manager.ReadTempFromDevice("28 3A 91 5C 06 00 00 5D").IsValid());
            File.WriteAllText(Port, "28 3A 91 5C 06 00 00 5D 21.625 9\n");
            OWTempMeasurement Clean = Manager.ReadTempFromDevice("28 3A 91 5C 06 00 00 5D");
            Assert.True(Clean.IsValid());
            Assert.Equal(new byte[] { 75, 70 }, new[] { Clean.DeviceScratchPad[2], Clean.DeviceScratchPad[3] });
        }

        [Fact]
        public void PortWithoutBusGivesNoMeasurements()
        {
            OneWireTempManager Manager = new OneWireTempManager();
            Manager.InitAdapter("DS9097U", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), DeviceResolution.Resolution12bit);
            Assert.Empty(Manager.TempConversionAllDevices());
            Assert.False(Manager.ConnectAdapter());
            Assert.False(Manager.TempConversionSingleDevice("28 3A 91 5C 06 00 00 5D").IsValid());
        }

        static TempSensorList NamedList()
        {
            TempSensorList List = new TempSensorList();
            List.SetSensorName("28 3A 91 5C 06 00 00 5D", "Boiler");
            List.SetDescription("28 3A 91 5C 06 00 00 5D", "Top of the tank");
            List.SetSensorType("28 3A 91 5C 06 00 00 5D", TempSensorType.DS18B20);
            List.SetSensorName("10 45 B2 8F 01 08 00 37", "Attic");
            List.SetSystemSensor_ByROM("10 45 B2 8F 01 08 00 37", true);
            return List;
        }

        [Fact]
        public void SensorListNamesAndReconciles()
        {
            TempSensorList List = NamedList();
            List.ReconcileList(new List<string> { "28 3a 91 5c 06 00 00 5d", "22 7E 14 C3 01 00 00 67" });
            Assert.Equal(new[] { "28 3A 91 5C 06 00 00 5D", "10 45 B2 8F 01 08 00 37", "22 7E 14 C3 01 00 00 67" }, List.GetListOfROMs());
            Assert.Equal("", List.GetFunctionalName("22 7E 14 C3 01 00 00 67"));
            Assert.Equal("10 45 B2 8F 01 08 00 37", List.GetROM(" ATTIC "));
            Assert.Equal("Top of the tank", List.GetDescription("28 3A 91 5C 06 00 00 5D"));
            Assert.Null(List.GetFunctionalName("28 00 00 00 00 00 00 12"));

            List.SortSensors();
            Assert.Equal(new[] { "", "Attic", "Boiler" }, List.GetListOfNames());

            List.RemoveSensor("22 7E 14 C3 01 00 00 67");
            Assert.Equal(2, List.NumSensors());
        }

        [Fact]
        public void SystemSensorsFollowTheirSensors()
        {
            TempSensorList List = NamedList();
            Assert.True(List.IsSystemSensor_ByROM("10 45 B2 8F 01 08 00 37"));
            Assert.False(List.IsSystemSensor_ByROM("28 3A 91 5C 06 00 00 5D"));
            // A sensor without a name cannot be one
            List.SetSensorName("22 7E 14 C3 01 00 00 67", "");
            List.SetSystemSensor_ByROM("22 7E 14 C3 01 00 00 67", true);
            Assert.Equal(new[] { "Attic" }, List.GetSystemSensors());

            List.SetSystemSensors(new List<string> { "attic", "Gone" });
            List.PurgeUnknownSystemSensors();
            Assert.Equal(new[] { "Attic" }, List.GetSystemSensors());
            List.SetSystemSensor_ByROM("10 45 B2 8F 01 08 00 37", false);
            Assert.Empty(List.GetSystemSensors());
        }

        [Fact]
        public void CloneSharesNothing()
        {
            TempSensorList List = NamedList();
            TempSensorList Copy = List.Clone();
            Copy.SetSensorName("28 3A 91 5C 06 00 00 5D", "Copy");
            Copy.SetSystemSensors(new List<string>());
            Assert.Equal("Boiler", List.GetFunctionalName("28 3A 91 5C 06 00 00 5D"));
            Assert.Equal(new[] { "Attic" }, List.GetSystemSensors());
            Assert.Equal("Top of the tank", Copy.GetDescription("28 3A 91 5C 06 00 00 5D"));
        }

        [Fact]
        public void SavesAndLoadsSensorList()
        {
            string Filename = Path.GetTempFileName();
            Assert.True(TempMonSettingManager.SaveSettings(Filename, NamedList()));
            TempSensorList Loaded;
            Assert.True(TempMonSettingManager.LoadSettings(Filename, out Loaded));
            Assert.Equal("Boiler", Loaded.GetFunctionalName("28 3A 91 5C 06 00 00 5D"));
            Assert.Equal(TempSensorType.DS18B20, Loaded.GetSensorByROM("28 3A 91 5C 06 00 00 5D").SensorType);
            Assert.True(Loaded.IsSystemSensor_ByROM("10 45 B2 8F 01 08 00 37"));

            File.WriteAllText(Filename, "<TempSensorList><Sensors>");
            Assert.False(TempMonSettingManager.LoadSettings(Filename, out Loaded));
            Assert.False(TempMonSettingManager.LoadSettings(Filename + ".missing", out Loaded));
            Assert.False(Loaded.AnySensors());
        }
    }
}
