using System;


namespace TempMonViewer
{
    /// <summary>
    /// Store a temperature value and the date/time at which it was logged
    /// </summary>
    public class TempReading : IComparable<TempReading>
    {
        public DateTime TimeStamp;
        public double Temperature;

        /// <summary>
        /// TimeStamp stays DateTime.MinValue here, so such readings fall outside any stats window.
        /// </summary>
        public TempReading(double _Temperature)
        {
            Temperature = _Temperature;
        }
        public TempReading(double _Temperature, DateTime _TimeStamp)
        {
            Temperature = _Temperature;
            TimeStamp = _TimeStamp;
        }

        /// <summary>
        /// Ordering is by TimeStamp alone, which lets List.Sort restore time order in SensorData.
        /// </summary>
        int IComparable<TempReading>.CompareTo(TempReading other)
        {
            return TimeStamp.CompareTo(other.TimeStamp);
        }
    }

}
