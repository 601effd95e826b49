/*
 * Sensor models recorded per TempSensor; these numeric values differ from DeviceType's.
 */
namespace BranoTec
{
    public enum TempSensorType
    {
        Unknown = 0,
        DS18B20 = 1,
        DS18S20 = 2,
        DS1822 = 3
    }
}
