/*
 * Builds a nested, toggle-based table of contents from a serializable list of entries, shows the
 * chosen entry in a main panel, and filters the listing by search text. Start builds the UI once.
 * Each entry's toggle calls back into OpenEntry. Search depends on the textGUI reference that
 * setup stores on every entry, so it only works after setup. The list can also be saved to or
 * loaded from a JSON file under the data folder, but loading replaces the data without rebuilding
 * the listing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EasyButtons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class EncyclopediaWindow : MonoBehaviour
    {
        /// <summary>
        /// mainText receives the opened entry's title and text. contentTextPrefab is cloned once
        /// per entry, and baseEntry is the root that top-level entries are parented to.
        /// </summary>
        [SerializeField] private TextMeshProUGUI mainText;
        [SerializeField] private TextMeshProUGUI contentTextPrefab;
        [SerializeField] private TextMeshProUGUI baseEntry;
        [SerializeField] private Encyclopedia encyclopedia;

        int selectedPageIndex = 0;
        string selectedEntryTitle = "Encyclopedia";
        // Start is called before the first frame update
        void Start()
        {
            SetupEncyclopedia();
        }

        public void ShowHideWindow()
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }

        void SetupEncyclopedia()
        {
            // The stack holds the chain of open ancestors, with baseEntry at the bottom. Popping
            // until the count equals an entry's level leaves its parent on top. For levels 1, 2,
            // 2, 1: the first entry goes under baseEntry and the second under the first. The third
            // pops once and also goes under the first, and the fourth pops twice and returns to
            // baseEntry. A level deeper than the current chain pops nothing and nests under the
            // previous entry. A level below 1 pops baseEntry, and Peek then throws.
            Stack<TextMeshProUGUI> textsInOrder = new Stack<TextMeshProUGUI>();
            textsInOrder.Push(baseEntry);
            for (int i = 0; i < encyclopedia.content.Count; i++)
            {
                int level;
                {
                    level = textsInOrder.Count - encyclopedia.content[i].level;
                    for (int l = 0; l < level; l++)
                    {
                        textsInOrder.Pop();
                    }
                }
                TextMeshProUGUI page = Instantiate(contentTextPrefab, textsInOrder.Peek().transform).GetComponent<TextMeshProUGUI>();
                page.gameObject.SetActive(true);
                page.text = encyclopedia.content[i].title;
                page.name = encyclopedia.content[i].title;
                // Per-iteration copy, because a lambda capturing the shared loop variable would
                // see its final value in every toggle.
                int _idx = i;
                page.GetComponent<Toggle>().onValueChanged.AddListener(x =>
                {
                    if (x)
                        OpenEntry(_idx);
                });

                textsInOrder.Push(page);
                // Stored so search can show or hide this entry's row later.
                encyclopedia.content[i].textGUI = page;

                // Shifts the toggle graphic horizontally by the current stack depth times the
                // page's world-x offset from its parent, so deeper entries shift further.
                RectTransform togglegraph = page.GetComponent<Toggle>().graphic.rectTransform;
                togglegraph.localPosition = new Vector2(togglegraph.localPosition.x - textsInOrder.Count * (page.rectTransform.position.x - page.rectTransform.parent.position.x), togglegraph.localPosition.y);
            }
        }

        [ContextMenu("SaveToFile")]
        [Button]
        public bool SaveToFile()
        {
            string path = Application.dataPath + "/IA_Encyclopedia.json";
            // Any exception from serializing or writing is caught and reported as false.
            try
            {
                System.IO.File.WriteAllText(path, JsonUtility.ToJson(encyclopedia, true));
                Debug.Log("Written to file " + path + ".");
                return true;
            }
            catch
            {
                Debug.Log("Could not write " + path + "!");
                return false;
            }
        }

        [ContextMenu("LoadFromFile")]
        [Button]
        public bool LoadFromFile()
        {
            string path = Application.dataPath + "/IA_Encyclopedia.json";
            try
            {
                encyclopedia = JsonUtility.FromJson<Encyclopedia>(System.IO.File.ReadAllText(path));
                Debug.Log("Read from file " + path + ".");
                return true;
            }
            catch
            {
                Debug.Log("Could not read " + path + "!");
                return false;
            }
        }

        void OpenEntry(int selectedIdx)
        {
            selectedEntryTitle = encyclopedia.content[selectedIdx].title;
            selectedPageIndex = 0;
            mainText.text = "<align=center>" + selectedEntryTitle + "</align>\n" + encyclopedia.content[selectedIdx].text;
        }

        void OpenEntry(string title)
        {
            selectedEntryTitle = title;
            selectedPageIndex = 0;
            // Only the first entry with an equal title is used. If none matches, FirstOrDefault
            // returns null and reading text throws.
            mainText.text = "<align=center>" + title + "</align>\n" + encyclopedia.content.FirstOrDefault(x => x.title == title).text;
        }

        public void SearchInEncyclopedia(string str)
        {
            if (str == "")
            {
                encyclopedia.content.ForEach(x => x.textGUI.gameObject.SetActive(true));
                return;
            }
            // Matching is case-sensitive on text or title. A matching row can end up under a
            // hidden parent, which the pass below repairs.
            for (int i = 0; i < encyclopedia.content.Count; i++)
            {
                if (encyclopedia.content[i].text.Contains(str) || encyclopedia.content[i].title.Contains(str))
                {
                    Debug.Log("activated: " + encyclopedia.content[i].title);
                    encyclopedia.content[i].textGUI.gameObject.SetActive(true);
                }
                else
                {
                    encyclopedia.content[i].textGUI.gameObject.SetActive(false);
                }
            }
            // Re-enables the hidden ancestors of each visible row, so a nested match stays
            // reachable.
            foreach (var item in encyclopedia.content)
            {
                SetActiveRecursively(item.textGUI.transform);
            }
        }

        static void SetActiveRecursively(Transform transform)
        {
            // Walks upward while the current object is active and its parent is not, stopping at
            // the first active parent.
            if (transform.gameObject.activeSelf && transform.parent.gameObject.activeSelf == false)
            {
                transform.parent.gameObject.SetActive(true);
                SetActiveRecursively(transform.parent.gameObject.transform);
            }
        }

        [ContextMenu("Test")]
        public void UnitTest01()
        {
            SetupEncyclopedia();
        }

        [ContextMenu("Test2")]
        public void UnitTest02()
        {
            // This local variable shadows the field, so the method only logs sample JSON and
            // leaves the window's data untouched.
            Encyclopedia encyclopedia = new Encyclopedia();
            encyclopedia.content = new List<EncyclopediaEntry>() { new EncyclopediaEntry(), new EncyclopediaEntry() };
            encyclopedia.content[0].text = "<b>test";
            Debug.Log(JsonUtility.ToJson(encyclopedia));
        }

        #region Encyclopedia struct

        [System.Serializable]
        public class Encyclopedia
        {
            public List<EncyclopediaEntry> content;
        }

        [System.Serializable]
        public class EncyclopediaEntry
        {
            [TextArea(3, 99)]
            public string text;
            public TextMeshProUGUI textGUI;
            public string title = "untitled";
            public int level = 1;
        }

        #endregion
    }
}
