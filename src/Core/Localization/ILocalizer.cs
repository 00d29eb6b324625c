using System.Globalization;

namespace TrackIt.Core.Localization
{
    /// <summary>
    /// Localizes for one culture
    /// </summary>
    public interface ILocalizer
    {
        /// <summary>
        /// The culture the localizer works in
        /// </summary>
        CultureInfo Culture { get; }
    }
}
