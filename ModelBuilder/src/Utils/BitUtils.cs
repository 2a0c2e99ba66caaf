namespace ModelBuilder.Utils
{
    /// <summary>
    /// Helper class containing utility functions for data bit manipulation
    /// </summary>
    public class BitUtils
    {
        /// <summary>
        /// Holds no members, so constructing it has no effect.
        /// </summary>
        public BitUtils()
        {

        }

    }
}
