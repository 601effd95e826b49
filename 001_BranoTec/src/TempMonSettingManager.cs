/*
 * Loads and saves a TempSensorList as XML through XmlSerializer, and both methods report failure
 * by returning false instead of throwing. Loading fills the out parameter with an empty list when
 * the file is missing or deserialization throws.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace BranoTec
{
    public static class TempMonSettingManager
    {
        public static bool LoadSettings(string Filename, out TempSensorList Sensors)
        {
            // Assigned before any check, because the out parameter must hold a list on every
            // return path.
            Sensors = new TempSensorList();
            if (!File.Exists(Filename)) { return false; }

            try {
                using (FileStream SettingsFile = new FileStream(Filename, FileMode.Open)) {
                    // The framework caches the serializer built for a type, so repeated loads and
                    // saves do not each make a new assembly.
                    XmlSerializer Serializer = new XmlSerializer(typeof(TempSensorList));
                    // DTD processing is prohibited and no resolver is set, so parsing never
                    // fetches external entities.
                    XmlReaderSettings ReaderSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader Reader = XmlReader.Create(SettingsFile, ReaderSettings)) {
                        Sensors = (TempSensorList)Serializer.Deserialize(Reader);
                    }
                    Serializer = null;
                }
                return true;
            }
            catch (Exception ex) {
                return false;
            }
        }

        public static bool SaveSettings(string Filename, TempSensorList Sensors)
        {
            try {
                XmlSerializer Serializer = new XmlSerializer(typeof(TempSensorList));
                // FileMode.Create truncates an existing file before writing, so a failure partway
                // through leaves a partial file.
                using (FileStream SettingsFile = new FileStream(Filename, FileMode.Create)) {
                    Serializer.Serialize(SettingsFile, Sensors);
                }
                Serializer = null;
                return true;
            }
            catch (Exception ex) {
                return false;
            }
        }
    }
}
