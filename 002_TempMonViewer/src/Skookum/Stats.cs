using System;
using System.Collections.Generic;
using System.Linq;

namespace TempMonViewer.Skookum
{
    /// <summary>
    /// Summary statistics over a list of values
    /// </summary>
    public static class Stats
    {
        public static double getAverage(List<double> Values)
        {
            return Values.Average();
        }

        /// <summary>
        /// Population standard deviation (divides by N), so a single value gives 0
        /// </summary>
        public static double getStandardDeviation(List<double> Values)
        {
            double Average = getAverage(Values);
            return Math.Sqrt(Values.Sum(Value => (Value - Average) * (Value - Average)) / Values.Count);
        }
    }
}
