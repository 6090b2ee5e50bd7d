using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PrivaDex
{
    /// <summary>
    /// A localizable text: a format (which is also the key looked up in a LocalizationLibrary) and the arguments that fill its {0}, {1}… placeholders. <br/>
    /// Its text is made when it is shown (ToString or the conversion to string), so it always follows the active locale of LocalizationSettings.
    /// When no settings, library, dictionary for the active locale or key is found, the format itself is shown, filled with the arguments.
    /// </summary>
    [Serializable]
    public class SmartString
    {
        /// <summary>
        /// The text as written in the game, used as the key of the localization library.
        /// </summary>
        [SerializeField]
        private string format = string.Empty;

        /// <summary>
        /// The library that translates this string. When not set, the default library of LocalizationSettings is used.
        /// </summary>
        [SerializeField]
        private LocalizationLibrary proprietorLibrary;

        [SerializeField]
        private bool throwExceptionOnFail = false;

        [SerializeField]
        private bool ignoreWarnings = false;

        /// <summary>
        /// Values of the placeholders. Null when the text is shown verbatim (no placeholder is filled, braces stay as they are).
        /// </summary>
        [NonSerialized]
        private object[] arguments;

        // what LocalizationDictionary (new keys) and LocalizationLibrary.ReadFromSpreadSheet (blank cells) store for a key that has no translation yet.
        private static readonly HashSet<string> untranslatedMarks = new HashSet<string> { "Need Translation", "###" };

        // warnings already given, so that a missing translation is reported once and not every frame.
        private static readonly HashSet<string> warnedMessages = new HashSet<string>();

        public LocalizationLibrary ProprietorLibrary
        {
            get => proprietorLibrary;
            set => proprietorLibrary = value;
        }

        /// <summary>
        /// An empty text. Used by serialization.
        /// </summary>
        public SmartString()
        {
        }

        /// <summary>
        /// A text used verbatim as the key.
        /// </summary>
        public SmartString(string text)
        {
            format = text ?? string.Empty;
        }

        /// <summary>
        /// A text used verbatim as the key. When throwExceptionOnFail is set, a missing translation throws instead of showing the text.
        /// </summary>
        public SmartString(string text, bool throwExceptionOnFail)
        {
            format = text ?? string.Empty;
            this.throwExceptionOnFail = throwExceptionOnFail;
        }

        /// <summary>
        /// A text used verbatim as the key, translated by the given library (null: the default one).
        /// ignoreWarnings: a missing translation is not reported.
        /// </summary>
        public SmartString(string text, LocalizationLibrary proprietorLibrary, bool ignoreWarnings)
        {
            format = text ?? string.Empty;
            this.proprietorLibrary = proprietorLibrary;
            this.ignoreWarnings = ignoreWarnings;
        }

        /// <summary>
        /// A format with {0}, {1}… placeholders (the key) and their values.
        /// </summary>
        public SmartString(string format, params object[] args)
        {
            this.format = format ?? string.Empty;
            arguments = args ?? new object[0];
        }

        /// <summary>
        /// A format with {0}, {1}… placeholders (the key) and their values. When throwExceptionOnFail is set, a missing translation or a format that does not fit its arguments throws.
        /// </summary>
        public SmartString(bool throwExceptionOnFail, string format, params object[] args)
        {
            this.throwExceptionOnFail = throwExceptionOnFail;
            this.format = format ?? string.Empty;
            arguments = args ?? new object[0];
        }

        public SmartString(bool throwExceptionOnFail, string format, object[] args, LocalizationLibrary proprietorLibrary, bool ignoreWarnings)
        {
            this.throwExceptionOnFail = throwExceptionOnFail;
            this.format = format ?? string.Empty;
            arguments = args ?? new object[0];
            this.proprietorLibrary = proprietorLibrary;
            this.ignoreWarnings = ignoreWarnings;
        }

        /// <summary>
        /// An interpolated string: its format ({0}, {1}… in place of the holes) is the key, the values of the holes are the arguments.
        /// </summary>
        public SmartString(FormattableString formattable)
        {
            SetFormattable(formattable);
        }

        public SmartString(FormattableString formattable, LocalizationLibrary proprietorLibrary, bool ignoreWarnings)
        {
            SetFormattable(formattable);
            this.proprietorLibrary = proprietorLibrary;
            this.ignoreWarnings = ignoreWarnings;
        }

        /// <summary>
        /// A raw text: taken as the key exactly as it is, never read as a format (braces are not placeholders).
        /// </summary>
        public SmartString(RawString raw)
        {
            format = raw.ToString();
        }

        public SmartString(RawString raw, LocalizationLibrary proprietorLibrary, bool ignoreWarnings)
        {
            format = raw.ToString();
            this.proprietorLibrary = proprietorLibrary;
            this.ignoreWarnings = ignoreWarnings;
        }

        private void SetFormattable(FormattableString formattable)
        {
            if (formattable == null)
            {
                return;
            }
            format = formattable.Format ?? string.Empty;
            arguments = formattable.GetArguments() ?? new object[0];
        }

        /// <summary>
        /// The format (the key), untranslated.
        /// </summary>
        public string GetFormat()
        {
            return format;
        }

        /// <summary>
        /// The values of the placeholders, as given.
        /// </summary>
        public IEnumerable<object> GetArguments()
        {
            return arguments ?? Enumerable.Empty<object>();
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// The text to show. <br/>
        /// processRules false: the active locale's translation of the format, filled with the arguments (string, enum and SmartString arguments translated too). <br/>
        /// processRules true: only the string's own rules are applied: the format as written, filled with the arguments as written (what a text with localization switched off shows).
        /// </summary>
        public string ToString(bool processRules)
        {
            string text = processRules ? format : Translate(format, throwExceptionOnFail, ignoreWarnings);

            if (arguments == null)
            {
                return text;
            }

            object[] shownArguments = arguments.Select((x) => ShowArgument(x, processRules)).ToArray();
            try
            {
                return string.Format(text, shownArguments);
            }
            catch (FormatException e)
            {
                if (throwExceptionOnFail)
                {
                    throw new FormatException("SmartString: \"" + text + "\" does not fit its " + shownArguments.Length + " argument(s).", e);
                }
                if (!ignoreWarnings)
                {
                    WarnOnce("SmartString: \"" + text + "\" does not fit its " + shownArguments.Length + " argument(s).");
                }
                if (text != format)
                {
                    try
                    {
                        return string.Format(format, shownArguments);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return text;
            }
        }

        private object ShowArgument(object arg, bool processRules)
        {
            if (arg is SmartString smartArgument)
            {
                return smartArgument.ToString(processRules);
            }
            if (processRules)
            {
                return arg;
            }
            if (arg is string stringArgument)
            {
                return Translate(stringArgument, false, true);
            }
            if (arg is Enum enumArgument)
            {
                return Translate(enumArgument.ToString(), false, true);
            }
            return arg;
        }

        /// <summary>
        /// The active locale's text for the key in this string's library, or the key when there is none.
        /// </summary>
        private string Translate(string key, bool throwOnFail, bool noWarning)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key ?? string.Empty;
            }

            LocalizationSettings settings = LocalizationSettings.instance;
            LocalizationLibrary library = proprietorLibrary;
            if (library == null && settings != null)
            {
                library = settings.defaultLibrary;
            }

            if (settings == null || library == null
                || !SKLoc.FirstOrNot(library.dictionaries, (x) => x != null && x.localeCode == settings.activeLocale, out LocalizationDictionary localeDictionary))
            {
                if (throwOnFail)
                {
                    throw new KeyNotFoundException("SmartString: no localization library or dictionary for the active locale to translate \"" + key + "\".");
                }
                return key;
            }

            string translation = library[key];
            bool untranslated = string.IsNullOrEmpty(translation) || untranslatedMarks.Contains(translation);
            if (!untranslated && translation != key)
            {
                return translation;
            }

            bool reportMissing = throwOnFail || !(noWarning || library.SuppressWarnings);
            if (reportMissing && (untranslated || !localeDictionary.entries.Any((x) => x.defaultString == key)))
            {
                string message = "SmartString: \"" + key + "\" has no translation for locale \"" + settings.activeLocale + "\".";
                if (throwOnFail)
                {
                    throw new KeyNotFoundException(message);
                }
                WarnOnce(message);
            }
            return key;
        }

        private static void WarnOnce(string message)
        {
            lock (warnedMessages)
            {
                if (!warnedMessages.Add(message))
                {
                    return;
                }
            }
            Debug.LogWarning(message);
        }

        public static implicit operator SmartString(string text)
        {
            return text == null ? null : new SmartString(text);
        }

        public static implicit operator string(SmartString smartString)
        {
            return smartString?.ToString(false);
        }
    }
}
