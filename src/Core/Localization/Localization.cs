using System.Globalization;

namespace TrackIt.Core.Localization
{
    /// <summary>
    /// Gives the localizers
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// The localizer for the current UI culture
        /// </summary>
        public static ILocalizer GetDefaultLocalizer()
        {
            return new CultureLocalizer(CultureInfo.CurrentUICulture);
        }

        private class CultureLocalizer : ILocalizer
        {
            public CultureLocalizer(CultureInfo culture)
            {
                Culture = culture;
            }

            public CultureInfo Culture { get; private set; }
        }
    }
}
