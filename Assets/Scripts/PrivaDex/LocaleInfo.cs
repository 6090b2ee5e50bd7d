using System;
using TMPro;

namespace PrivaDex
{
    /// <summary>
    /// A locale that the game supports: its code (the localeCode of the LocalizationDictionary holding its texts),
    /// the name it is shown by in its own language, its writing direction and the TMPro settings to use for it.
    /// </summary>
    [Serializable]
    public struct LocaleInfo
    {
        public string localeCode;
        public string nativeName;
        public bool rightToLeft;
        public TMProOverideSettings overideSettings;
    }

    /// <summary>
    /// TMPro settings that a locale overrides on the texts showing it. A null fontAsset keeps the text's own font.
    /// </summary>
    [Serializable]
    public struct TMProOverideSettings
    {
        public TMP_FontAsset fontAsset;
    }
}
