/*
 * Summarises a list of temperature values into a count, average, standard deviation and extremes,
 * and derives two-sigma bands and offsets relative to the average from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TempMonViewer.Skookum;


namespace TempMonViewer
{
    /// <summary>
    /// Holds summary data about (averaged) temperature readings
    /// </summary>
    public class TempStats
    {
        public int N;
        public double Average;
        public double StDev;
        public double Max;
        public double Min;

        /// <summary>
        /// With Average 20 and StDev 0.5, Upper2Sigma is 21 and Lower2Sigma is 19, giving offsets
        /// of +1 and -1.
        /// </summary>
        public double Upper2Sigma { get { return Average + (2 * StDev); } }
        public double Upper2SigmaOffset { get { return Upper2Sigma - Average; } }
        public double Lower2Sigma { get { return Average - (2 * StDev); } }
        public double Lower2SigmaOffset { get { return Lower2Sigma - Average; } }

        public double MaxOffset { get { return Max - Average; } }
        public double MinOffset { get { return Min - Average; } }

        public double Range { get { return Max - Min; } }

        public TempStats(List<double> Values)
        {
            N = Values.Count;
            // An empty list leaves N at 0 and every other field at 0, so every derived property
            // also reads 0.
            if (Values.Count > 0)
            {
                Average = Stats.getAverage(Values);
                StDev = Stats.getStandardDeviation(Values);
                Max = Values.Max();
                Min = Values.Min();
            }
        }

    }
}
