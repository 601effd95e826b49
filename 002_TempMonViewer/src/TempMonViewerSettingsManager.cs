using System;
using System.IO.Ports;


using System.IO;
using System.Xml.Serialization;


namespace TempMonViewer
{
    /// <summary>
    /// Handles settings the serialisation and deserialisation of settings
    /// </summary>
    public static class TempMonViewerSettingsManager
    {
        /// <summary>
        /// Stored under the common application data folder, so all Windows users share one settings
        /// file.
        /// </summary>
        public static string SettingsFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvotec Scientific", "TempMon", "tempmonsettings.xml");

        /// <summary>
        /// Replaced wholesale by LoadSettings, so callers should read this field each time rather
        /// than keep a copy.
        /// </summary>
        public static TempMonViewerSettings Settings = new TempMonViewerSettings();

        /// <summary>
        /// Serialise and store all settings. Return true on OK
        /// </summary>
        public static bool SaveSettings(out string ErrorMessage)
        {
            // Check whether directory for storing settings file exists and attempt to create it if not
            try
            {
                // The folder is created first because FileStream cannot create missing
                // directories.
                string DataDir = Path.GetDirectoryName(SettingsFilename);
                if (!Directory.Exists(DataDir))
                {
                    Directory.CreateDirectory(DataDir);
                }
            }
            catch (System.Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
            try
            {
                // writing file...
                XmlSerializer serializer = new XmlSerializer(typeof(TempMonViewerSettings));

                // FileMode.Create truncates an existing file, so a failure while serialising can
                // leave it partly written.
                using (FileStream fileStream = new FileStream(SettingsFilename, FileMode.Create))
                {
                    serializer.Serialize(fileStream, Settings);
                }
                serializer = null;

                ErrorMessage = "";
                return true;
            }
            catch (System.Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Load and deserialise all the settings. Return false in case of error
        /// </summary>
        /// <param name="ErrorMessage"></param>
        /// <returns></returns>
        public static bool LoadSettings(out string ErrorMessage)
        {
            // A missing file is not an error: defaults are used and true is returned.
            if (File.Exists(SettingsFilename))
            {
                try
                {
                    //opening file...
                    using (FileStream fileStream = new FileStream(SettingsFilename, FileMode.Open))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(TempMonViewerSettings));
                        // On a deserialise failure Settings keeps its previous object, and the
                        // error text is returned.
                        Settings = (TempMonViewerSettings)serializer.Deserialize(fileStream);
                        serializer = null;
                    }
                }
                catch (System.Exception e)
                {
                    ErrorMessage = e.Message;
                    return false;

                }
            }
            else
            {
                Settings = new TempMonViewerSettings();
            }

            ErrorMessage = "";
            return true;
        }

    }
}
