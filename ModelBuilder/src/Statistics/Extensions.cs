using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Statistics
{
    public static class Extensions
    {
        /// <summary>
        /// Calculate the average value of a list of numbers
        /// </summary>
        /// <param name="list">The list of numbers to process</param>
        public static float Mean(this IEnumerable<float> list)
        {
            // Average throws on an empty sequence.
            return list.Average();
        }

        /// <summary>
        /// Given a list of numbers, return the median
        /// </summary>
        /// <param name="list">Numbers to be processed</param>
        public static float Median(this IEnumerable<float> list)
        {
            // Sorts a copy; for an even count the median is the mean of the two middle values,
            // e.g. {1,2,3,4} gives (2+3)/2 = 2.5.
            List<float> sortedList = list.OrderBy(numbers => numbers).ToList();
            int itemCount = sortedList.Count;
            float median;
            if (itemCount % 2 == 0)
            {
                int tmp = (itemCount / 2);
                median = (sortedList.ElementAt(tmp - 1) + sortedList.ElementAt(tmp)) / 2;
            }
            else
            {
                // For an odd count, e.g. 5 items, 5/2 = 2.5 rounds away from zero to 3, so element
                // 2 (the middle one) is taken.
                float tmp = (itemCount / 2.00f);
                tmp = (float)Math.Round(tmp, MidpointRounding.AwayFromZero);
                median = sortedList.ElementAt((int)tmp - 1);
            }
            return median;
        }

        /// <summary>
        /// Given a list of numbers, return the Modes
        /// </summary>
        /// <param name="list">List of numbers</param>
        public static IEnumerable<float> Modes(this IEnumerable<float> list)
        {
            var groups = list.GroupBy(values => values)
                            .Select(valueCluster => new
                            {
                                Value = valueCluster.Key,
                                Occurrence = valueCluster.Count()
                            }).ToList();
            // Max throws on an empty list; when no value occurs more than once the result is empty
            // rather than every value.
            int maxOccurrence = groups.Max(g => g.Occurrence);
            return groups.Where(x => x.Occurrence == maxOccurrence && maxOccurrence > 1).Select(x => x.Value);
        }

        
    }
}
