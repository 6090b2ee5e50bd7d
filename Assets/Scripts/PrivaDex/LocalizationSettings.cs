/*
 * Keeps the global list of locales and the active locale code in a ScriptableObject that acts as a
 * single static instance, and keeps every localized TextMeshPro element in step with it. When the
 * asset is enabled it claims the instance slot, restores a saved locale from PlayerPrefs if that
 * locale is still listed, and subscribes to TextMeshPro's text-changed event. Changing the locale
 * first sets up every localization library, then re-renders every registered text component and
 * dropdown, and only then raises OnLocaleChanged. The text-changed handler catches text written
 * straight into a TMP element and rebuilds that element's smart string from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace PrivaDex
{
    public class LocalizationSettings : ScriptableObject
    {
        /// <summary>
        /// The currently loaded instance of LocalizationSettings
        /// </summary>
        public static LocalizationSettings instance;

        /// <summary>
        /// Event called after an active local has been changed and updated
        /// </summary>
        public OnLocaleChangeEvent OnLocaleChanged = new OnLocaleChangeEvent();
        /// <summary>
        /// Raised when this asset becomes the instance in OnEnable, after any saved locale has been
        /// applied; a duplicate that gets destroyed never raises it.
        /// </summary>
        public OnSettingsInitiatedEvent OnSettingsInitiated = new OnSettingsInitiatedEvent();

        /// <summary>
        /// The locales supported, this is global to all libraries, and the index value is the locale ID. 
        /// Editing this list/changing its order will alter the locale ID's
        /// </summary>
        [SerializeField]
        private List<LocaleInfo> locales = new List<LocaleInfo>();

        /// <summary>
        /// The Locale currently active/loaded into the game
        /// </summary>
        public string activeLocale;

        /// <summary>
        /// The default overide TMPro settings to apply to TMPro text elements
        /// </summary>
        public TMProOverideSettings defaultOverrideSettings;

        /// <summary>
        /// The default localization library
        /// </summary>
        public LocalizationLibrary defaultLibrary;

        /// <summary>
        /// The localization library in focus in the settings editor for editting its dictionaries
        /// </summary>
        [HideInInspector]
        public LocalizationLibrary selectedLibrary;

        public bool showInGameLocalePopup = true;

        public const string SAVED_LOCALE_PREF_KEY = "PrivaDex_SavedLocale";

        /// <summary>
        /// Falls back in steps so that a usable LocaleInfo always comes back. With activeLocale
        /// "French" and a list of [English, German], activeLocale is reset to "English". With an
        /// empty list, an entry with the current code is added, so the list is not empty after this
        /// call.
        /// </summary>
        public LocaleInfo GetActiveLocaleInfo()
        {
            if (locales.FirstOrNot(x => x.localeCode == activeLocale, out LocaleInfo activeLocaleInfo))
                return activeLocaleInfo;
            else if (locales.Count > 0)
            {
                activeLocale = locales[0].localeCode;
                return locales[0];
            }
            else
            {
                LocaleInfo defaultInfo = new LocaleInfo { localeCode = activeLocale };
                locales.Add(defaultInfo);
                return defaultInfo;
            }
        }

        public IEnumerable<string> GetAvailableLocales()
        {
            return locales.Select(x => x.localeCode);
        }

        public IEnumerable<LocaleInfo> GetAvailableLocaleInfos()
        {
            return locales;
        }

        /// <summary>
        /// Overwrites the stored entries index by index, so the stored list must be at least as
        /// long as the incoming one, and stored entries past its length stay as they are. When the
        /// code at an index changes, every dictionary in every library that carries the old code is
        /// renamed.
        /// </summary>
        public void SetAvailableLocaleInfos(List<LocaleInfo> locales)
        {
            // Stops a dictionary from being renamed twice. If codes A and B swap places, step 0
            // renames the A dictionaries to B and adds them here, and step 1 then renames only the
            // dictionaries that were B from the start.
            var renamedDictionaries = new HashSet<LocalizationDictionary>();
            for (int i = 0; i < locales.Count(); i++)
            {
                string oldLocaleCode = this.locales[i].localeCode;
                string newLocaleCode = locales[i].localeCode;
                this.locales[i] = locales[i];
                if (oldLocaleCode != newLocaleCode)
                {
                    foreach (var library in LocalizationLibrary.allLocalizationLibraries)
                    {
                        foreach (var dit in library.dictionaries)
                        {
                            if (dit.localeCode == oldLocaleCode && renamedDictionaries.Add(dit))
                                dit.localeCode = newLocaleCode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first matching entry is removed, and every later locale moves down one index,
        /// which changes its locale ID.
        /// </summary>
        public void RemoveLocale(string localeCode)
        {
            var removeIdx = locales.FindIndex(x => x.localeCode == localeCode);
            if (removeIdx >= 0)
                locales.RemoveAt(removeIdx);
        }

        public void AddLocaleFromCultureInfo(CultureInfo c)
        {
            // Uses the culture's English name as the locale code, not its culture name.
            locales.Add(new LocaleInfo { localeCode = c.EnglishName, nativeName = c.NativeName, rightToLeft = c.TextInfo.IsRightToLeft, overideSettings = defaultOverrideSettings });
        }

        public void AddLocaleInfo(string localeCode)
        {
            //Try find localCode information from CultureInfo
            var info = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(x => x.EnglishName == localeCode || x.Name == localeCode || x.NativeName == localeCode);
            // The lookup matches English, culture or native name against neutral cultures only, so
            // "fr" and "French" both find the French culture. When nothing matches, nativeName is
            // left unset and the text runs left to right.
            if (info != default)
                locales.Add(new LocaleInfo { localeCode = localeCode, rightToLeft = info.TextInfo.IsRightToLeft, nativeName = info.NativeName, overideSettings = defaultOverrideSettings });
            else
                locales.Add(new LocaleInfo { localeCode = localeCode, rightToLeft = false, overideSettings = defaultOverrideSettings });
        }

        /// <summary>
        /// Returns true only when the locale actually changes. Selecting the locale that is already
        /// active still refreshes everything but returns false, and a name that isn't listed does
        /// nothing.
        /// </summary>
        public bool SetActiveLocaleFromNativeName(string nativeLocaleName)
        {
            if (locales.FirstOrNot(x => x.nativeName == nativeLocaleName, out LocaleInfo info))
            {
                if (activeLocale != info.localeCode)
                {
                    activeLocale = info.localeCode;
                    UpdateAllLibraries();
                    UpdateAllUILocalizers();
                    OnLocaleChanged.Invoke();
                    return true;
                }
                else
                    RefreshActiveLocale();
            }
            return false;       
        }

        /// <summary>
        /// localeIdx must be a valid index into the list, since it is used without a bounds check.
        /// </summary>
        public bool SetActiveLocale(int localeIdx)
        {
            if (activeLocale != locales[localeIdx].localeCode)
            {
                activeLocale = locales[localeIdx].localeCode;
                UpdateAllLibraries();
                UpdateAllUILocalizers();
                OnLocaleChanged.Invoke();
                return true;
            }
            else
                RefreshActiveLocale();
            return false;
        }

        /// <summary>
        /// An unknown code does nothing. The code that is already active triggers a refresh only if
        /// it is still in the list.
        /// </summary>
        public bool SetActiveLocale(string localeCode)
        {
            if (activeLocale != localeCode)
            {
                if (locales.FirstOrNot(x => x.localeCode == localeCode, out LocaleInfo info))
                {
                    activeLocale = info.localeCode;
                    UpdateAllLibraries();
                    UpdateAllUILocalizers();
                    OnLocaleChanged.Invoke();
                    return true;
                }
            }
            else if (locales.Any(x => x.localeCode == localeCode))
                RefreshActiveLocale();
            return false;
        }

        /// <summary>
        /// Libraries are set up before the UI re-renders, and listeners are told last, once all
        /// text has been updated.
        /// </summary>
        public void RefreshActiveLocale()
        {
            UpdateAllLibraries();
            UpdateAllUILocalizers();
            OnLocaleChanged.Invoke();
        }

        static void UpdateAllLibraries()
        {
            foreach (var library in LocalizationLibrary.allLocalizationLibraries)
            {
                library.SetupForGlobalActiveLocale();
            }
        }

        private void Awake()
        {

        }

        void OnEnable()
        {
            // The first asset enabled claims the instance slot. Any later one is destroyed, so
            // only one set of locales is ever live.
            if (instance == null)
            {
                instance = this;
                // Try to load saved locale preference
                string savedLocale = PlayerPrefs.GetString(SAVED_LOCALE_PREF_KEY, "");
                // A saved locale is applied only if it is still in the list, which keeps a removed
                // locale from coming back. No libraries or UI are refreshed at this point.
                if (!string.IsNullOrEmpty(savedLocale) && locales.Any(x => x.localeCode == savedLocale))
                {
                    activeLocale = savedLocale;
                }
                OnSettingsInitiated.Invoke();
            }
            else if (instance != this)
            {
                Debug.LogWarning("Only a single instance of LocalizationSettings is allowed.", instance);
                DestroyImmediate(this);
            }

            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(ON_TEXT_CHANGED);
        }

        // Save the current active locale to PlayerPrefs
        public void SaveActiveLocalePreference()
        {
            // PlayerPrefs.Save writes the preference to disk now rather than leaving it until the
            // application quits.
            PlayerPrefs.SetString(SAVED_LOCALE_PREF_KEY, activeLocale);
            PlayerPrefs.Save();
        }

        void OnDisable()
        {
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(ON_TEXT_CHANGED);

            // Clears the slot so the next enabled asset can take over as the instance.
            if (instance == this)
                instance = null;
        }

        public void ON_TEXT_CHANGED(UnityEngine.Object obj)
        {
            //Update PrivaDex UI elements
            //Do not UpdateTextElement as it will recursively trigger this event.
            var textComp = (obj as TMP_Text);
            // The check uses the exact runtime type, so subclasses of the two PrivaDex text types
            // fall through to the companion lookup.
            if (obj.GetType() == typeof(PrivaDexTMPro_TextUI))
            {
                _SetSmartString(obj);
            }
            else if (obj.GetType() == typeof(PrivaDexTMPro_Text))
            {
                _SetSmartString(obj);
            }
            else if (PrivaDexCompanion.allTMProLocalizersCompainions.TryGetValue(obj as TMP_Text, out var comp))
            {
                // If the companion was last rendered for the current locale, the change is treated
                // as a direct edit and kept. Otherwise the locale has changed since then, so the
                // locale is recorded and the element is re-rendered from its smart string.
                if (comp.lastActiveLocale == activeLocale)
                    _SetSmartString(comp);
                else
                {
                    comp.lastActiveLocale = activeLocale;
                    comp.UpdateTextElement();
                }
            }
        }

        /// <summary>
        /// Acts only when the displayed text no longer matches what the smart string renders. The
        /// first such change is turned into a new smart string, and the flag is set so the matching
        /// follow-up event is skipped. When the flag is already set, this call only clears it.
        /// </summary>
        static void _SetSmartString(UnityEngine.Object obj)
        {
            var locTxt = obj as ISmartStringSettable;
            if (locTxt.text != locTxt.smartString.ToString(!locTxt.isLocalizationActive))
            {
                if (!locTxt.ignoreTextChangeEvent)
                {
                    locTxt.ignoreTextChangeEvent = true;
                    locTxt.smartString = new(locTxt.text, locTxt.smartString.ProprietorLibrary, locTxt.scraping);
                }
                else
                {
                    locTxt.ignoreTextChangeEvent = false;
                }
            }
        }

        [ContextMenu("UpdateAllUILocalizers")]
        void UpdateAllUILocalizers()
        {
            //TMP_Text
            foreach (var loc in PrivaDexTMPro_TextUI.allSKLocTMProTextUIs)
            {
                loc.UpdateTextElement();
            }
            foreach (var loc in PrivaDexTMPro_Text.allSKLocTMProTexts)
            {
                loc.UpdateTextElement();
            }
            foreach (var loc in PrivaDexCompanion.allTMProLocalizersCompainions.Values)
            {
                loc.UpdateTextElement();
                // Records the locale each companion was just rendered in, so ON_TEXT_CHANGED can
                // tell a later edit apart from a locale switch.
                loc.lastActiveLocale = activeLocale;
            }

            //Update all non TMpro localized elements, c.g dropdown options.
            var dropdowns = FindObjectsByType<TMP_Dropdown>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            // Inactive dropdowns are included as well. On the first refresh, every dropdown except
            // the locale selector gets a PrivaDexTMPDropdown wrapper added, and the wrapper then
            // localizes the dropdown's options.
            foreach (var dropdown in dropdowns)
            {
                if (dropdown.GetComponent<PrivaDex_LocaleSelectionDropDown>())//The pupup, handles its own options localization
                    continue;
                PrivaDexTMPDropdown wrapper = dropdown.GetComponent<PrivaDexTMPDropdown>();
                if (!wrapper)
                    wrapper = dropdown.gameObject.AddComponent<PrivaDexTMPDropdown>();
                wrapper.CaptureCurrentOptionsIfNeededAndLocalize();
            }
        }        
    }

    public class OnLocaleChangeEvent : UnityEvent { }
    public class OnSettingsInitiatedEvent : UnityEvent { }
}
