namespace TrackIt.Utility.Common
{
    /// <summary>
    /// A stopwatch that is running from the moment it is made
    /// </summary>
    public class Stopwatch : System.Diagnostics.Stopwatch
    {
        /// <summary>
        /// Constructor, starts the stopwatch
        /// </summary>
        public Stopwatch()
        {
            Start();
        }
    }
}
