/*
 * Stores translated strings per locale in a ScriptableObject asset and answers lookups through an
 * indexer that falls back to the key itself. Each library holds a list of locale dictionaries. The
 * one matching the global active locale is flattened into a lookup table on enable, or on a lookup
 * that finds that table empty. While scraping is on, candidate keys collect in a set, skipping
 * strings the first dictionary already has. Two static methods move all dictionaries to and from
 * an NPOI sheet: row 0 holds default strings from column 1 on, and each later row holds a locale
 * code in column 0 followed by its translations.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using UnityEngine;
using UnityEngine.Serialization;



namespace PrivaDex
{
    public class LocalizationLibrary : ScriptableObject
    {
        // can be used to coordinate scraping efforts.
        public static List<LocalizationLibrary> allLocalizationLibraries = new List<LocalizationLibrary>();
        
        /// <summary>
        /// Dicionaries based on the localeCode. Should always be the same keys as the defaultStringDictionary.
        /// </summary>
        public List<LocalizationDictionary> dictionaries => serializedDictionaries;
        
        [SerializeField]
        private List<LocalizationDictionary> serializedDictionaries = new List<LocalizationDictionary>();

        /// <summary>
        /// A copy built by SetupForLocale; later edits to serializedDictionaries do not show in
        /// lookups until it is rebuilt.
        /// </summary>
        private Dictionary<string,string> activeDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Scraping is an easy way to work on a game with localization. <br/>
        /// Gather all findable localized field and pass them to scrape to add then to the LocalizationLibrary.
        /// </summary>
        public bool scraping = false;
        /// <summary>
        /// Grows only while scraping is true and is never cleared here.
        /// </summary>
        public HashSet<string> scrapedKeys = new HashSet<string>();
        public bool SuppressWarnings = false;
        
        public string this[string key]
        {
            get
            {
                
                // An empty table triggers a rebuild, so with no dictionary for the active locale
                // every lookup retries and then returns the key unchanged, e.g. "Play" yields
                // "Play".
                if (activeDictionary == null || !activeDictionary.Any(x => true))
                {
                    SetupForGlobalActiveLocale();
                }

                if (activeDictionary.TryGetValue(key, out string res))
                {
                    // A null translation also falls back to the key.
                    return res ?? key;
                }
                return key;
            }
            // Writes the value into every locale dictionary, adding the key to any dictionary that
            // lacks it.
            private set
            {
                foreach (var dict in serializedDictionaries)
                {
                    dict[key] = value;
                }
            }
            
        }
        
        /// <summary>
        /// Registers whats passed to be translated. Helps out with automatically providing default text to the localization library.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="context"></param>
        public void Scrape(object obj, string context = null)
        {
            if (!scraping)
            {
                return;
            }

            string[] theStrings;
            
            if (obj is string)
            {
                // Strings, ScriptableObjects and other objects all contribute their ToString text.
                theStrings = new string[] {obj.ToString()}; ;
            }
            else if (obj is System.Enum)
            {
                // An enum value contributes every name of its enum type, not just its own name.
                theStrings = (obj.GetType() as System.Type).GetEnumNames();
            }
            else if (obj is ScriptableObject)
            {
                theStrings = new string[] {obj.ToString()};
            }
            else
            {
                theStrings = new string[] { (obj.ToString())};    
            }
            
            // Drops empty and whitespace-only strings.
            theStrings = theStrings.Where((x) => x.Trim() != string.Empty).ToArray();

            // Only the first dictionary's default strings are checked, so a key present only in a
            // later dictionary is still scraped; repeats within scrapedKeys are ignored by the
            // set.
            if (serializedDictionaries.Count > 0) // if any dicts exist then dont inject dupes
            {
                theStrings = theStrings.Where((x) => !serializedDictionaries[0].entries.Any(
                    (e) => e.defaultString == x 
                ) ).ToArray();
            }

            foreach (var s in theStrings)
            {
                scrapedKeys.Add(s);
            } 

        }


        private void OnEnable()
        {
            allLocalizationLibraries.Add(this);

            if (LocalizationSettings.instance != null)
            {
                // The first library enabled while settings exist becomes the default.
                if (LocalizationSettings.instance.defaultLibrary == null) // force first one as the default.
                {
                    LocalizationSettings.instance.defaultLibrary = this;
                }
                SetupForGlobalActiveLocale();
            }
            
        }

        public void SetupForGlobalActiveLocale()
        {
            // If no dictionary matches the active locale, activeDictionary is left as it was.
            if (
                SKLoc.FirstOrNot(serializedDictionaries,
                    (x) => x.localeCode == LocalizationSettings.instance.activeLocale
                    ,
                    out var defaultDict)
            )
            {
                SetupForLocale(defaultDict);
            }
        }
        
        public void SetupForLocale(LocalizationDictionary LD)
        {   
            // ToDictionary throws if two entries share a default string.
            activeDictionary = LD.ToDict();
        }

        private void OnDisable()
        {
            allLocalizationLibraries.Remove(this);
        }

        public void SetDictionaries(List<LocalizationDictionary> newDictionaries)
        {
            // Replaces the list reference without rebuilding activeDictionary, so lookups keep the
            // old table until SetupForGlobalActiveLocale or SetupForLocale runs.
            serializedDictionaries = newDictionaries;
        }

        public void CreateDictionary(string locale)
        {
            // With no existing dictionary the new locale starts empty; otherwise it copies the
            // default strings of the dictionary SKLoc.FirstOrNot returns, each with the "Need
            // Translation" placeholder.
            string[] keys = new string[0];
            // add keys if they already exist
            if (SKLoc.FirstOrNot(serializedDictionaries, out var base_dictionary))
            {
                 keys = base_dictionary.entries.Select(e=> e.defaultString).ToArray();
            }
            
            serializedDictionaries.Add(new LocalizationDictionary(locale,keys));
            
        }
        
        
        public bool RemoveDictionary(string locale)
        {
            // Only the first dictionary with that locale code is removed.
            int indexFound = serializedDictionaries.FindIndex((x) => x.localeCode == locale);
            if (indexFound >= 0)
            {
                serializedDictionaries.RemoveAt(indexFound);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the dictionaries from a sheet. The first row holds the default strings, each further row a locale code followed by its translations.
        /// </summary>
        public static void ReadFromSpreadSheet(ref LocalizationLibrary targetLib, int sheetIndex, XSSFWorkbook wb)
        {
            List<LocalizationDictionary> newDictionaries = new List<LocalizationDictionary>();
            ISheet sheet = wb.GetSheetAt(sheetIndex);
            List<string> originalWords = new List<string>();
            List<int> wordColumns = new List<int>();

            // Column 0 of the header is skipped, and wordColumns records each word's real column
            // so blank header cells do not shift translations; e.g. header [ , "Yes", blank, "No"]
            // gives words Yes and No at columns 1 and 3.
            IRow headerRow = sheet.GetRow(0);
            int lastCell = headerRow.LastCellNum;
            for (int i = 1; i < lastCell; i++)
            {
                ICell cell = headerRow.GetCell(i);
                if (cell != null && cell.CellType != CellType.Blank)
                {
                    string word = cell.StringCellValue;
                    if (!string.IsNullOrWhiteSpace(word))
                    {
                        originalWords.Add(word);
                        wordColumns.Add(i);
                    }
                }
            }

            // LastRowNum is the zero-based index of the last row, so rows 1 to LastRowNum are
            // read; e.g. LastRowNum 3 reads rows 1, 2 and 3.
            for (int rowIndex = 0; rowIndex < sheet.LastRowNum; rowIndex++)
            {
                IRow row = sheet.GetRow(rowIndex + 1);
                if (row == null)
                {
                    // Reading stops at the first missing row, so rows after a gap are not loaded.
                    break;
                }

                // Column 0 supplies the locale code; entries start empty and are filled below.
                LocalizationDictionary dictionary = new LocalizationDictionary(row.GetCell(0).StringCellValue, new string[0]);

                for (int i = 0; i < originalWords.Count; i++)
                {
                    // A missing or blank cell gets "###" as its translation.
                    string translation = "###";
                    ICell cell = row.GetCell(wordColumns[i]);
                    if (cell != null && cell.CellType != CellType.Blank)
                    {
                        translation = cell.StringCellValue;
                    }

                    string word = originalWords[i];
                    // When a default string repeats in the header, the first column's translation
                    // is kept and later ones are only warned about.
                    if (dictionary.entries.All((x) => x.defaultString != word))
                    {
                        dictionary.entries.Add(new LocalizationDictionary.WordMatch()
                        {
                            defaultString = word,
                            localizedString = translation
                        });
                    }
                    else
                    {
                        Debug.LogWarning(word + " was already found in the table. Only first entry is used.");
                    }
                }

                newDictionaries.Add(dictionary);
            }

            // targetLib itself is not reassigned; only its dictionary list is replaced, and its
            // active table is not rebuilt.
            targetLib.SetDictionaries(newDictionaries);
        }

        /// <summary>
        /// Writes all dictionaries of the library to a new sheet in the same layout ReadFromSpreadSheet expects.
        /// </summary>
        public static void WriteToSpreadSheet(LocalizationLibrary locLib, XSSFWorkbook wb)
        {
            ISheet sheet = wb.CreateSheet("localization");

            // Collects the union of default strings across all dictionaries, so a key missing from
            // some locales still gets a column.
            HashSet<string> uniqueWords = new HashSet<string>();
            foreach (var dict in locLib.dictionaries)
            {
                foreach (var entry in dict.entries)
                {
                    uniqueWords.Add(entry.defaultString);
                }
            }

            // HashSet order is not guaranteed, so column order can differ between writes.
            List<string> originalWords = uniqueWords.ToList();

            IRow headerRow = sheet.CreateRow(0);
            for (int i = 0; i < originalWords.Count; i++)
            {
                headerRow.CreateCell(i + 1, CellType.String);
                headerRow.GetCell(i + 1).SetCellValue(originalWords[i]);
            }

            for (int dictIndex = 0; dictIndex < locLib.dictionaries.Count; dictIndex++)
            {
                IRow row = sheet.CreateRow(dictIndex + 1);
                row.CreateCell(0);
                row.GetCell(0).SetCellValue(locLib.dictionaries[dictIndex].localeCode);

                List<LocalizationDictionary.WordMatch> entries = locLib.dictionaries[dictIndex].entries;
                for (int i = 0; i < originalWords.Count; i++)
                {
                    string word = originalWords[i];
                    // No cell is created for a word a dictionary lacks; reading the sheet back
                    // turns that gap into "###".
                    if (entries.FirstOrNot((x) => x.defaultString == word, out var entry))
                    {
                        row.CreateCell(i + 1).SetCellValue(entry.localizedString);
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Serializable so Unity stores it inside the library asset.
    /// </summary>
    [System.Serializable]
    public class LocalizationDictionary
    {
        public string localeCode;
        public List<WordMatch> entries = new List<WordMatch>();

        public LocalizationDictionary(string localeCode, IEnumerable<string> keys)
        {
            this.localeCode = localeCode;
            // Every key starts with the placeholder "Need Translation".
            entries = keys.Select((x) => new WordMatch()
            {
                defaultString = x,
                localizedString = "Need Translation"
            }).ToList();
        }

        public Dictionary<string, string> ToDict()
        {
            return entries.ToDictionary((x) => x.defaultString, (x) => x.localizedString);
        }

        public int Count => entries.Count;

        public string this[string key]
        {
            get
            {
                // WordMatch is a struct, so a missing key yields a default WordMatch and this
                // returns null rather than throwing.
                return entries.FirstOrDefault((x) => x.defaultString == key).localizedString;
            }
            set
            {
                // Adds the entry when the key is absent; otherwise the entry is replaced with a
                // new struct, since a struct held in a list cannot be changed in place.
                int indexFound = entries.FindIndex((x) => x.defaultString == key);
                if (indexFound == -1)
                {
                    entries.Add(new WordMatch() { defaultString = key, localizedString = value });
                    return;
                }

                entries[indexFound] = new WordMatch() { defaultString = key, localizedString = value };
            }
        }

        public bool ChangeKey(string oldKey, string newKey)
        {
            // Renaming onto an existing key fails, including when newKey equals oldKey.
            if (entries.Any((x) => x.defaultString == newKey))
            {
                return false;
            }

            int indexFound = entries.FindIndex((x) => x.defaultString == oldKey);
            if (indexFound == -1)
            {
                return false;
            }

            // Keeps the translation and the entry's position.
            entries[indexFound] = new WordMatch() { defaultString = newKey, localizedString = entries[indexFound].localizedString };
            return true;
        }

        public bool DeleteKey(string key)
        {
            // Removes only the first entry with that default string.
            int indexFound = entries.FindIndex((x) => x.defaultString == key);
            if (indexFound == -1)
            {
                return false;
            }

            entries.RemoveAt(indexFound);
            return true;
        }

        [System.Serializable]
        public struct WordMatch
        {
            public string defaultString;
            public string localizedString;
        }
    }
}
