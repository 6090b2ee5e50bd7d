// Scene 0: the main menu's language dropdown (LocalizationSetup: the locales by their native names; the choice becomes
// the active locale and is kept as the player's preference; its list shows each locale's name in that locale's font), and the menu's texts as PrivaDex localizes them.
using System.Linq;
using PrivaDex;
using TMPro;
using UnityEngine;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(90)]
        static void MainMenuLanguage()
        {
            GameObject panel = s_Roots.First(r => r.name == "Canvas").transform.Find("Main menu").gameObject;
            foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>(true).Where(t => t.name != "Version"))
            {
                Make.Component<PrivaDexCompanion>(text.gameObject);
            }

            GameObject language = Make.Ui(panel, "Language");
            TMP_Dropdown dropdown = Make.Dropdown(language, d =>
            {
                d.captionText = Make.Text(language, "Label");
                d.AddOptions(Content.localization.GetAvailableLocaleInfos().Select(l => l.nativeName).ToList());
            });
            Make.Component<PrivaDexDropdownOptionItem>(dropdown.template.gameObject, i => Serialized.Set(i, "textMeshProUGUI", dropdown.itemText));
            Make.Component<PrivaDex_LocaleSelectionDropDown>(language);
            Make.Component<LocalizationSetup>(language, s =>
            {
                s.dropdown = dropdown;
                s.Active = true;
                s.languagesToLocales[SystemLanguage.English] = "English";
                s.languagesToLocales[SystemLanguage.Spanish] = "Spanish";
            });
        }
    }
}
