/*
 * Holds a table of standard drawing scales and maps an arbitrary scale factor onto one of them.
 * The table lists 1.0 and enlargements first, then reductions, and ends with a custom entry.
 * FindMostSuitableScale tries multipliers 1, 1/1000 and smaller, looking for the closest table
 * value not above the target and within half of it. SpecifyScale is its fallback and takes the
 * first reduction, in table order, not above the target. An index into List is reported only when
 * the match needed no reduction.
 */
using WELBETOR.Plugins.PointCloud.Properties;
using System.Collections.Generic;
using System.Linq;

namespace WELBETOR.Plugins.PointCloud
{

    public static class Scales
    {
        /// <summary>
        /// Order matters, because both searches keep the first of equal candidates. The last entry,
        /// custom with factor 1.0, is left out of every search by the Count - 1 loop bounds.
        /// Factors 0.5 and 0.25 each appear twice, under different resource strings.
        /// </summary>
        public static readonly StandardScale[] List =
        {
            new StandardScale(Resources.IDS_Scale_1_1, 1.0),
            new StandardScale(Resources.IDS_Scale_1_5_1, 1.5),
            new StandardScale(Resources.IDS_Scale_2_1, 2.0),
            new StandardScale(Resources.IDS_Scale_2_5_1, 2.5),
            new StandardScale(Resources.IDS_Scale_4_1, 4.0),
            new StandardScale(Resources.IDS_Scale_5_1, 5.0),
            new StandardScale(Resources.IDS_Scale_10_1, 10.0),
            new StandardScale(Resources.IDS_Scale_20_1, 20.0),
            new StandardScale(Resources.IDS_Scale_25_1, 25.0),
            new StandardScale(Resources.IDS_Scale_50_1, 50.0),
            new StandardScale(Resources.IDS_Scale_100_1, 100.0),
            new StandardScale(Resources.IDS_Scale_0_75_1, 0.75),
            new StandardScale(Resources.IDS_Scale_1_2, 1.0/2.0),
            new StandardScale(Resources.IDS_Scale_0_5_1, 0.5),
            new StandardScale(Resources.IDS_Scale_1_2_5, 2.0/5.0),
            new StandardScale(Resources.IDS_Scale_1_4, 0.25),
            new StandardScale(Resources.IDS_Scale_0_25_1, 0.25),
            new StandardScale(Resources.IDS_Scale_1_5, 1.0/5.0),
            new StandardScale(Resources.IDS_Scale_0_125_1, 0.125),
            new StandardScale(Resources.IDS_Scale_1_8, 1.0/8.0),
            new StandardScale(Resources.IDS_Scale_1_10, 1.0/10.0),
            new StandardScale(Resources.IDS_Scale_1_12, 1.0/12.0),
            new StandardScale(Resources.IDS_Scale_1_15, 1.0/15.0),
            new StandardScale(Resources.IDS_Scale_1_16, 1.0/16.0),
            new StandardScale(Resources.IDS_Scale_1_20, 1.0/20.0),
            new StandardScale(Resources.IDS_Scale_1_25, 1.0/25.0),
            new StandardScale(Resources.IDS_Scale_1_24, 1.0/24.0),
            new StandardScale(Resources.IDS_Scale_1_32, 1.0/32.0),
            new StandardScale(Resources.IDS_Scale_1_40, 1.0/40.0),
            new StandardScale(Resources.IDS_Scale_1_48, 1.0/48.0),
            new StandardScale(Resources.IDS_Scale_1_50, 1.0/50.0),
            new StandardScale(Resources.IDS_Scale_1_64, 1.0/64.0),
            new StandardScale(Resources.IDS_Scale_1_75, 1.0/75.0),
            new StandardScale(Resources.IDS_Scale_1_96, 1.0/96.0),
            new StandardScale(Resources.IDS_Scale_1_100, 1.0/100.0),
            new StandardScale(Resources.IDS_Scale_1_128, 1.0/128.0),
            new StandardScale(Resources.IDS_Scale_1_192, 1.0/192.0),
            new StandardScale(Resources.IDS_Scale_1_200, 1.0/200.0),
            new StandardScale(Resources.IDS_Scale_1_250, 1.0/250.0),
            new StandardScale(Resources.IDS_Scale_1_400, 1.0/400.0),
            new StandardScale(Resources.IDS_Scale_1_500, 1.0/500.0),
            new StandardScale(Resources.IDS_Scale_1_800, 1.0/800.0),
            new StandardScale(Resources.IDS_Scale_1_1000, 1.0/1000.0),



            new StandardScale(Resources.IDS_Scale_Custom, 1.0),
        };

        /// <summary>
        /// Absolute rather than relative tolerance, used in every comparison; at a factor of
        /// 0.000001 it is as large as the value itself.
        /// </summary>
        private static double LinearTolerance = 0.000001;

        /// <summary>
        /// Out-of-range indexes, including the custom one, return the custom entry's factor of 1.0;
        /// List.Count(m =&gt; true) is simply the array length.
        /// </summary>
        private static double FindScale(int i)
        {
            int customIndex = List.Count(m => true) - 1;
            if (i < customIndex && i >= 0)
                return List[i].Scale;
            else
                return List[customIndex].Scale;
        }

        /// <summary>
        /// Walks multipliers 1, 1/1000, 1/1000000 and so on with no iteration limit, skipping every
        /// factor of about 1 or more. It returns the first remaining factor times the multiplier
        /// that is not above dScale plus the tolerance. Example: dScale 0.3 rejects 0.75, 1/2, 0.5
        /// and 2/5, then returns 0.25 from the 1/4 entry, with nScaleIndex set because the
        /// multiplier is still 1.
        /// </summary>
        private static double SpecifyScale(double dScale, out int nScaleIndex)
        {
            nScaleIndex = -1;
            double d = 1;
            while (true)
            {
                for (int n = 0; n < List.Count(i => true) - 1; ++n)
                {
                    double s = FindScale(n);
                    if (s > 1 - LinearTolerance)
                        continue;
                    if ((s*d - dScale) <= LinearTolerance)
                    {
                        // self
                        if (d >= 1 - LinearTolerance)
                            nScaleIndex = n;
                        return s*d;
                    }
                }
                d /= 1000;
            }
        }

        /// <summary>
        /// Finds the largest standard scale, optionally reduced by powers of 1000, that does not
        /// exceed dScale and lies within half of it. Example: dScale 0.0045 is met at multiplier 1
        /// by 1/250, whose gap of 0.0005 is below 0.00225, so 1/250 is returned with the index
        /// set.
        /// </summary>
        public static double FindMostSuitableScale(double dScale, out int nScaleIndex)
        {
            nScaleIndex = -1;
            double d = 1;  // ratio of scales
            // At most five multipliers are tried, from 1 down to 1/1000^4.
            for (int nIterations = 0; nIterations < 5; ++nIterations)
            {
                double dclosest = double.MaxValue;
                double dSuitableScale = 1;
                int scaleindex = -1;
                // select one of standard scales
                for (int n = 0; n < List.Count(i => true) - 1; ++n)
                {
                    double s = FindScale(n)*d;
                    double curvalue = s - dScale;
                    // larger scales will not suit us
                    if (curvalue > LinearTolerance)
                        continue;
                    double absVal = System.Math.Abs(curvalue);
                    // The strict comparison keeps the earlier entry on a tie, as with the two 0.25
                    // entries.
                    if (absVal < dclosest)
                    {
                        dclosest = absVal;
                        scaleindex = n;
                        dSuitableScale = s;
                    }
                }
                // The match must lie within half the target; with no candidate at all, dclosest
                // stays at double.MaxValue and fails this test. Example: dScale 1000 finds 100
                // with a gap of 900, which is not below 500, at every multiplier, and so falls
                // through to SpecifyScale.
                if (dclosest < dScale*0.5)
                {
                    // self
                    if (d >= 1 - LinearTolerance)
                        nScaleIndex = scaleindex;
                    return dSuitableScale;
                }
                else
                {
                    d /= 1000;
                }
            }

            // if no suitable value found, specify it
            return SpecifyScale(dScale, out nScaleIndex);
        }
    }
}
