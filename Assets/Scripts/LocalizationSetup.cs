/*
 * Wires a TMP dropdown to the localization settings and picks the starting locale when Active is
 * set. Choosing an entry sets the locale by that entry's native name, swaps the caption font to
 * the locale's override font or back to the original, and saves the choice. At start it tries the
 * system language through languagesToLocales if enabled, and otherwise selects the entry matching
 * the already active locale.
 */
using System;
using UnityEngine;
using PrivaDex;
using TMPro;

public class LocalizationSetup : MonoBehaviour
{
    public TMP_Dropdown dropdown;
    TMP_FontAsset originalFontAsset;

    public bool CheckForSystemLanguage = false;

    [Serializable] public class valStorage : SerializableDictionary.Storage<string> { }
    public SerializableDictionary<SystemLanguage, string, valStorage> languagesToLocales;

    public bool Active = false;

    void Awake()
    {
        if (!Active) { return; }
        // Captured before any swap so locales without an override font can fall back to it.
        originalFontAsset = dropdown.captionText.font;
        dropdown.onValueChanged.AddListener((int x) =>
            {
                if (LocalizationSettings.instance.SetActiveLocaleFromNativeName(dropdown.options[x].text))
                {
                    var localeInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
                    dropdown.captionText.font = localeInfo.overideSettings.fontAsset ?? originalFontAsset;
                    LocalizationSettings.instance.SaveActiveLocalePreference();
                }
            }
        );

        bool languageFound = false;
        if (CheckForSystemLanguage && languagesToLocales.TryGetValue(Application.systemLanguage, out var locale)
            && LocalizationSettings.instance.SetActiveLocale(locale))
        {
            languageFound = true;
            var localeInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
            dropdown.captionText.font = localeInfo.overideSettings.fontAsset ?? originalFontAsset;
        }
        if (!languageFound)
        {
            var localeInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
            int index = dropdown.options.FindIndex(x => x.text == localeInfo.nativeName);
            // A miss (-1) and index 0 both leave the value and font untouched; setting a new value
            // fires onValueChanged, so the listener above also runs and saves the preference.
            if (index > 0)
            {
                dropdown.value = index;
                dropdown.captionText.font = localeInfo.overideSettings.fontAsset ?? originalFontAsset;
            }
        }
    }
}
