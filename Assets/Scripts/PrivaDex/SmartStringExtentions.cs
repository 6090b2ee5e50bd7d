namespace PrivaDex
{
    public static class SmartStringExtentions
    {
        /// <summary>
        /// The active locale's text for this key (the key itself when there is none). The text is used verbatim, braces are not placeholders.
        /// </summary>
        /// <param name="library">The library to look in, null for the default one.</param>
        /// <param name="ignoreWarnings">Do not report a missing translation.</param>
        public static string SKTranslateFromString(this string text, LocalizationLibrary library = null, bool ignoreWarnings = false)
        {
            if (text == null)
            {
                return null;
            }
            return new SmartString(text, library, ignoreWarnings).ToString(false);
        }

        /// <summary>
        /// Same as SKTranslateFromString().
        /// </summary>
        public static string SKTranslate(this string text)
        {
            return text.SKTranslateFromString();
        }

        /// <summary>
        /// Same as SKTranslateFromString().
        /// </summary>
        public static string L(this string text)
        {
            return text.SKTranslateFromString();
        }

        /// <summary>
        /// Wraps the text in a SmartString (translated when shown).
        /// </summary>
        public static SmartString AsSmartString(this string text)
        {
            return text == null ? null : new SmartString(text);
        }
    }
}
