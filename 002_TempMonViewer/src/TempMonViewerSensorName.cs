using System;
using System.IO.Ports;


 
namespace TempMonViewer
{
    /// <summary>
    /// Public fields and a parameterless constructor let XmlSerializer round-trip this inside the
    /// settings file's KnownSensors list.
    /// </summary>
    [Serializable]
    public class TempMonViewerSensorName
    {
        // 64 bit ROM for 1-wire sensor
        public String ROM = "";
        // the custom name given to that sensor
        public String FunctionalName = "";

        public TempMonViewerSensorName()
        {
            
        }

        public TempMonViewerSensorName(string _ROM, string _FunctionalName)
        {
            ROM = _ROM;
            FunctionalName = _FunctionalName;
        }
    }

}
