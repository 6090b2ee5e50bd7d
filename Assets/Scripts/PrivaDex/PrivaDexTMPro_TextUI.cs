/*
 * Renders a SmartString into a TextMeshProUGUI canvas text element instead of text being set on it
 * directly. While enabled, each instance sits in a static set that LocalizationSettings walks to
 * re-render every UI text on a locale change. Rendering happens only in play mode. It follows the
 * active locale's reading direction and swaps in that locale's override font, restoring the
 * original font when a locale has none. Assigning a new smart string first scrapes its format and
 * arguments into the owning library when scraping is on.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PrivaDex
{
    public class PrivaDexTMPro_TextUI : TextMeshProUGUI, ISmartStringSettable
    {   
        /// <summary>
        /// Rendering passes the opposite of this flag to SmartString.ToString. Changing it
        /// re-renders the element, while setting the same value does nothing.
        /// </summary>
        public bool isLocalizationActive { 
            get => _active; 
            set
            {
                if (_active != value)
                {
                    _active = value;
                    UpdateTextElement();
                }
            }
        }

        /// <summary>
        /// Set while UpdateTextElement writes the text; LocalizationSettings uses it to tell this
        /// component's own writes apart from edits.
        /// </summary>
        public bool ignoreTextChangeEvent { get; set; }

        [SerializeField]
        bool _scraping = false;
        public bool scraping { 
            get => _scraping; 
            set
            {
                _scraping = value;
            }
        }

        /// <summary>
        /// Keeps the font that was in use before any locale override, so a locale without an
        /// override font gets it back.
        /// </summary>
        TMProOverideSettings originalOverrideSettings;

        [SerializeField]
        SmartString loc_text;

        [SerializeField]
        private bool _active = true;
        public static HashSet<PrivaDexTMPro_TextUI> allSKLocTMProTextUIs = new HashSet<PrivaDexTMPro_TextUI>();

        /// <summary>
        /// The instance is registered before the base enable runs. It is re-rendered only once a
        /// smart string exists.
        /// </summary>
        protected override void OnEnable()
        {
            allSKLocTMProTextUIs.Add(this);
            base.OnEnable();
            if (loc_text != null)
                UpdateTextElement();
        }

        protected override void Awake()
        {
            base.Awake();
            Scrape();
        }

        /// <summary>
        /// Calling Awake and OnEnable again repeats the scrape and registration, and the set
        /// ignores the duplicate add.
        /// </summary>
        public void ReAwake()
        {
            Awake();
            OnEnable();
        }

        protected override void OnDisable()
        {
            allSKLocTMProTextUIs.Remove(this);          
            base.OnDisable();
        }

        public SmartString smartString
        {
            get => loc_text;
            set
            {
                if (loc_text != value)
                {
                    loc_text = value;
                    // A smart string without a library takes the default library from
                    // LocalizationSettings.instance, so that instance has to exist at this point.
                    if (loc_text.ProprietorLibrary == null)
                        loc_text.ProprietorLibrary = LocalizationSettings.instance.defaultLibrary;
                    Scrape();
                    UpdateTextElement();
                }
            }
        }

        void Scrape()
        {
            if (loc_text?.ProprietorLibrary != null && scraping)
            {
                loc_text.ProprietorLibrary.Scrape(loc_text.GetFormat());
                foreach (var arg in loc_text.GetArguments())
                {
                    loc_text.ProprietorLibrary.Scrape(arg);
                }
            }
        }

        public void UpdateTextElement()
        {
            // Outside play mode the serialized text is kept unchanged.
            if (!Application.isPlaying)
                return;
            ignoreTextChangeEvent = true;
            if (isActiveAndEnabled)
            {
                text = smartString.ToString(!isLocalizationActive);
                LocaleInfo localeInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
                // Only Left and Right alignments are mirrored to follow the locale's direction,
                // and Center stays as it is.
                if (localeInfo.rightToLeft && horizontalAlignment == HorizontalAlignmentOptions.Left)
                    horizontalAlignment = HorizontalAlignmentOptions.Right;
                else if (!localeInfo.rightToLeft && horizontalAlignment == HorizontalAlignmentOptions.Right)
                    horizontalAlignment = HorizontalAlignmentOptions.Left;
                isRightToLeftText = localeInfo.rightToLeft;
                if (localeInfo.overideSettings.fontAsset != null)
                {
                    if (originalOverrideSettings.fontAsset == null)
                        originalOverrideSettings.fontAsset = font;
                    font = localeInfo.overideSettings.fontAsset;
                }
                else if (originalOverrideSettings.fontAsset != null)
                {
                    font = originalOverrideSettings.fontAsset;
                }
                ForceMeshUpdate();
            }
            ignoreTextChangeEvent = false;
        }

        public void SetText(string format, params object[] args)
        {
            // Keeps the current library and scraping flag and goes through the setter, so the new
            // format and arguments are scraped and then rendered.
            smartString = new SmartString(false, format, args, smartString.ProprietorLibrary, scraping);
        }
    }
}
