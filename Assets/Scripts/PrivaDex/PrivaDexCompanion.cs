/*
 * Localizes a TextMeshPro text from beside it on the same GameObject. It holds a SmartString and
 * writes that string's active-locale text into the TMP_Text, applying the locale's direction and
 * font. Awake turns the element's initial text into the SmartString. OnEnable registers the
 * element in the static registry and refreshes it, and OnDisable unregisters it. Setting
 * smartString or isLocalizationActive rewrites the text. Around its own write, UpdateTextElement
 * raises ignoreTextChangeEvent, so that write is not taken for new text.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PrivaDex
{
    /// <summary>
    /// Localizes a plain TMP_Text (one that is not a PrivaDexTMPro_Text/TextUI) from beside it on the same GameObject. <br/>
    /// The text found on the element when it wakes up becomes its SmartString; text set on the element later is taken over by LocalizationSettings.ON_TEXT_CHANGED.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public class PrivaDexCompanion : MonoBehaviour, ISmartStringSettable
    {
        /// <summary>
        /// Every enabled companion by the text it localizes.
        /// </summary>
        public static Dictionary<TMP_Text, PrivaDexCompanion> allTMProLocalizersCompainions = new Dictionary<TMP_Text, PrivaDexCompanion>();

        [SerializeField]
        TMP_Text textElement;

        [SerializeField]
        SmartString loc_text;

        [SerializeField]
        private bool _active = true;

        [SerializeField]
        bool _scraping = false;

        /// <summary>
        /// Remembers the element's own font the first time a locale font replaces it, so it can be
        /// restored when a locale without a font override becomes active.
        /// </summary>
        TMProOverideSettings originalOverrideSettings;

        /// <summary>
        /// The locale the text was last shown in.
        /// </summary>
        public string lastActiveLocale { get; set; }

        public bool isLocalizationActive
        {
            get => _active;
            set
            {
                // Only a real change refreshes the text.
                if (_active != value)
                {
                    _active = value;
                    UpdateTextElement();
                }
            }
        }

        public bool ignoreTextChangeEvent { get; set; }

        public bool scraping
        {
            get => _scraping;
            set
            {
                _scraping = value;
            }
        }

        public string text => textElement ? textElement.text : string.Empty;

        public SmartString smartString
        {
            get => loc_text;
            set
            {
                // SmartString defines no equality, so this compares references. Assigning the same
                // object again does nothing, while an equal but new SmartString is applied.
                if (loc_text != value)
                {
                    loc_text = value;
                    // A SmartString without a library is bound to the default library when
                    // settings exist, which also gives Scrape a library to record into.
                    if (loc_text != null && loc_text.ProprietorLibrary == null && LocalizationSettings.instance != null)
                        loc_text.ProprietorLibrary = LocalizationSettings.instance.defaultLibrary;
                    Scrape();
                    UpdateTextElement();
                }
            }
        }

        void Awake()
        {
            if (!textElement)
                textElement = GetComponent<TMP_Text>();
            // A serialized SmartString with an empty format is replaced by the text typed on the
            // element, which then serves as the key.
            if (loc_text == null || string.IsNullOrEmpty(loc_text.GetFormat()))
                loc_text = new SmartString(textElement ? textElement.text : string.Empty);
            Scrape();
        }

        void OnEnable()
        {
            if (!textElement)
                textElement = GetComponent<TMP_Text>();
            // Keyed by the text element: a later companion enabled on the same text overwrites the
            // entry.
            if (textElement)
                allTMProLocalizersCompainions[textElement] = this;
            if (LocalizationSettings.instance != null)
                lastActiveLocale = LocalizationSettings.instance.activeLocale;
            UpdateTextElement();
        }

        void OnDisable()
        {
            // Removes the entry only while it still points to this companion, so disabling one
            // companion never unregisters another that took over the same text.
            if (textElement && allTMProLocalizersCompainions.TryGetValue(textElement, out var companion) && companion == this)
                allTMProLocalizersCompainions.Remove(textElement);
        }

        void Scrape()
        {
            // Scraping runs only when the scraping flag is set and a library is bound. The format
            // and each argument are passed to the library's Scrape.
            if (loc_text?.ProprietorLibrary != null && scraping)
            {
                loc_text.ProprietorLibrary.Scrape(loc_text.GetFormat());
                foreach (var arg in loc_text.GetArguments())
                {
                    loc_text.ProprietorLibrary.Scrape(arg);
                }
            }
        }

        /// <summary>
        /// Shows the SmartString on the text element in the active locale, with the locale's direction and font.
        /// </summary>
        public void UpdateTextElement()
        {
            // Does nothing in edit mode, or without an element or a SmartString, so serialized
            // text is never rewritten in the editor.
            if (!Application.isPlaying || !textElement || loc_text == null)
                return;
            ignoreTextChangeEvent = true;
            // A disabled companion writes nothing; OnEnable refreshes the text when it is enabled
            // again.
            if (isActiveAndEnabled)
            {
                // With localization off this passes true, so the format is shown as written and
                // filled with the raw arguments; otherwise it is translated.
                textElement.text = loc_text.ToString(!isLocalizationActive);
                if (LocalizationSettings.instance != null)
                {
                    LocaleInfo localeInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
                    // Only left and right alignments are mirrored; centred and justified
                    // alignments stay as they are.
                    if (localeInfo.rightToLeft && textElement.horizontalAlignment == HorizontalAlignmentOptions.Left)
                        textElement.horizontalAlignment = HorizontalAlignmentOptions.Right;
                    else if (!localeInfo.rightToLeft && textElement.horizontalAlignment == HorizontalAlignmentOptions.Right)
                        textElement.horizontalAlignment = HorizontalAlignmentOptions.Left;
                    textElement.isRightToLeftText = localeInfo.rightToLeft;
                    if (localeInfo.overideSettings.fontAsset != null)
                    {
                        // Only the first override records the original font, so switching between
                        // two locale fonts never loses the element's own font.
                        if (originalOverrideSettings.fontAsset == null)
                            originalOverrideSettings.fontAsset = textElement.font;
                        textElement.font = localeInfo.overideSettings.fontAsset;
                    }
                    else if (originalOverrideSettings.fontAsset != null)
                    {
                        textElement.font = originalOverrideSettings.fontAsset;
                    }
                }
                // Rebuilds the TMP mesh at once, so the new text, direction and font show without
                // waiting for TMP's own update.
                textElement.ForceMeshUpdate();
            }
            ignoreTextChangeEvent = false;
        }
    }
}
