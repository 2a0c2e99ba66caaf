using System;
using System.Threading;

namespace ModelBuilder.Utils
{
    public class BeeperUtils
    {
        /// <summary>
        /// Beeps aCount times on a background thread, so the caller is not held up.
        /// </summary>
        public static void Beep(int aFrequency, int aDuration, int aCount)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    for (int i = 0; i < aCount; i++)
                        Console.Beep(aFrequency, aDuration);
                }
                catch (Exception) { }
            });
        }
    }
}
