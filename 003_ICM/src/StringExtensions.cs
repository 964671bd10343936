using LandaRia;

namespace ICM
{
    /// <summary>
    /// String helpers called as extensions in this program.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>
        /// The first Length characters, as MELRADEXBase.Left: null or empty gives "", and a length
        /// at least the string's length gives the whole string.
        /// </summary>
        internal static string Left(this string str, int Length)
        {
            return MELRADEXBase.Left(str, Length);
        }
    }
}
