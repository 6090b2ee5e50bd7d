/*
 * Rewrites a TMP dropdown's option texts from a stored list of keys, paired with options by index
 * and resolved through SmartString, and swaps the item and caption fonts to the active locale's
 * override font. Keys are captured from the dropdown's current option texts whenever the key count
 * differs from the option count, so those texts act as the keys. OnEnable subscribes to locale
 * changes and OnDisable unsubscribes; OnEnable and Start both capture and localize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace PrivaDex
{
    /// <summary>
    /// Localizes a TMP UI dropdown by transforming it into a dropdown with option keys. 
    /// Does not localize the dropdown's value (int), only its option strings.
    /// </summary>
    [RequireComponent(typeof(TMP_Dropdown))]
    public class PrivaDexTMPDropdown : MonoBehaviour
    {
#pragma warning disable 0649
        [SerializeField]
        private TMP_Dropdown dropdown;

        [SerializeField]
        private List<string> optionKeys = new List<string>();

        [SerializeField]
        private bool localizeOptions = true;

        [SerializeField]
        private bool localizeFonts = true;
#pragma warning restore 0649

        /// <summary>
        /// Fonts saved on the first override so they can be restored when a later locale has no
        /// override font.
        /// </summary>
        private TMP_FontAsset originalCaptionFont;
        private TMP_FontAsset originalItemFont;


        /// <summary>
        /// Changes Font Asset to localized overide one. Stores original at first change attempt, nutalizing the font asset if null.
        /// </summary>
        private void ApplyLocaleFont(TMP_Text text, ref TMP_FontAsset originalFont)
        {
            if (!localizeFonts || text == null || LocalizationSettings.instance == null)
                return;
                TMP_FontAsset _localeFont = LocalizationSettings.instance.GetActiveLocaleInfo().overideSettings.fontAsset;
                if (_localeFont != null)
                {
                    // Only the first override records the original; otherwise a second swap would
                    // save the override font itself as the original.
                    if (originalFont == null)
                        originalFont = text.font;
                    text.font = _localeFont;
                }
                else if(originalFont != null)
                {
                    text.font = originalFont;
                }
                // The mesh is rebuilt even when nothing changed, for example when there is no
                // override and no saved original.
                text.ForceMeshUpdate();
        }

        void Awake()
        {
            if(!dropdown)
                dropdown = GetComponent<TMP_Dropdown>();
        }

        private void OnEnable()
        {
            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.AddListener(LocalizeOptions);

            CaptureCurrentOptionsIfNeeded();
            LocalizeOptions();
        }

        private void OnDisable()
        {
            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.RemoveListener(LocalizeOptions);
        }

        private void Start()
        {
            CaptureCurrentOptionsIfNeeded();
            LocalizeOptions();
        }

        public void CaptureCurrentOptionsAsKeys()
        {
            if (!dropdown)
                dropdown = GetComponent<TMP_Dropdown>();
            // Null options become empty keys, so the list keeps one entry per option index.
            optionKeys = dropdown.options.Select(option => option?.text ?? string.Empty).ToList();
        }

        public void CaptureCurrentOptionsAsKeysAndLocalize()
        {
            CaptureCurrentOptionsAsKeys();
            LocalizeOptions();
        }

        public void CaptureCurrentOptionsIfNeededAndLocalize()
        {
            CaptureCurrentOptionsIfNeeded();
            LocalizeOptions();
        }

        private void CaptureCurrentOptionsIfNeeded()
        {
            if (!dropdown)
                dropdown = GetComponent<TMP_Dropdown>();
            // Only a count mismatch triggers recapture, so replacing the options with the same
            // number of entries keeps the old keys and applies them to the new options.
            if (optionKeys.Count != dropdown.options.Count)
                CaptureCurrentOptionsAsKeys();
        }

        public void LocalizeOptions()
        {
            if (!localizeOptions)
            {
                return;
            }

            if (!dropdown)
                dropdown = GetComponent<TMP_Dropdown>();

            // A mismatch means keys cannot be paired with options by index, so nothing changes,
            // fonts included.
            if (optionKeys.Count != dropdown.options.Count)
            {
                return;
            }

            for (int i = 0; i < dropdown.options.Count; i++)
            {
                if (dropdown.options[i] == null) continue;
                var key = optionKeys[i];
                // Blank keys are written back unchanged rather than resolved: a key of " " stays "
                // ", and a null key becomes "".
                dropdown.options[i].text = (!string.IsNullOrWhiteSpace(key))
                    ? new SmartString(key, null, false).ToString(false)
                    : (key ?? string.Empty);
            }

            ApplyLocaleFont(dropdown.itemText, ref originalItemFont);

            // Refresh the dropdown's visual state to reflect translated options.
            dropdown.RefreshShownValue();

            // The caption font is applied after RefreshShownValue has rewritten the caption with
            // the selected option's new text.
            ApplyLocaleFont(dropdown.captionText, ref originalCaptionFont);
        }
    }
}
