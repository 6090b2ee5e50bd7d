namespace PrivaDex
{
    /// <summary>
    /// A text element that shows a SmartString. LocalizationSettings uses it to take over text that was set directly on the element.
    /// </summary>
    public interface ISmartStringSettable
    {
        /// <summary>
        /// The text the element shows now.
        /// </summary>
        string text { get; }

        SmartString smartString { get; set; }

        bool isLocalizationActive { get; }

        /// <summary>
        /// Set while the element changes its own text, so that the change is not taken as a new SmartString.
        /// </summary>
        bool ignoreTextChangeEvent { get; set; }

        bool scraping { get; }
    }
}
