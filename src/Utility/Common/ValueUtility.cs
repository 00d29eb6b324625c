using System;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Checks on values shared by the framework
    /// </summary>
    public static class ValueUtility
    {
        /// <summary>
        /// True for a string that is neither null nor empty
        /// </summary>
        public static bool IsNotEmptyOrNullString(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Throws ArgumentNullException, naming the argument, when the value is null
        /// </summary>
        /// <param name="name">The name of the argument</param>
        /// <param name="value">The value to check</param>
        public static void AssertNotNullObject(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
