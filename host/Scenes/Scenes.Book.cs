// Scene 1: the report Book (Book_Manager): the HUD's Book button opens it, its Close button hides it, and a tab per
// page flips to that page (the open page lies under "Open page", the others under "Closed pages"). A file adds a page
// with BookPage(name, title) (pages start active, as the scene holds them, and the Book hides them when it closes).
// Here the scoreboard page (Book_Scoreboard_View, and the Book that the tutorial waits for), which lists each
// negotiable faction's score with its flag.
using Aoiti.UI;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        static Book_Manager book;
        static GameObject bookTabs, bookClosedPages;
        static Book scoreboardPage;

        [Part(65)]
        static void GameBook()
        {
            GameObject go = Make.Ui(canvas, "Book");
            ((RectTransform)go.transform).sizeDelta = new Vector2(800, 600);
            bookTabs = Make.Ui(go, "Tabs");
            ((RectTransform)bookTabs.transform).sizeDelta = new Vector2(30, 600);
            GameObject openPage = Make.Ui(go, "Open page");
            bookClosedPages = Make.Ui(go, "Closed pages");
            book = Make.Component<Book_Manager>(go, b =>
            {
                b.TabContainer = (RectTransform)bookTabs.transform;
                b.titleText = Make.Text(go, "Title");
                b.openningBookBase = openPage.transform;
                b.closingBookBase = bookClosedPages.transform;
                b.animator = Make.Component<Animator>(go, a => a.runtimeAnimatorController = Content.bookAnimator);
                b.openSpeed = b.closeSpeed = 0.3f;
                b.gapsOnSides = 10;
                b.openTabWidth = 120;
                b.closeTabWidth = 30;
            });
            Button close = Make.Button(go, "Close", "X");
            UnityEventTools.AddVoidPersistentListener(close.onClick, book.HideBook);
            book.closeButtonTransform = (RectTransform)close.transform;
            Button open = Make.Button(canvas.transform.Find("HUD").gameObject, "Book", "Book");
            Make.Component<ToolTipUI>(open.gameObject, t => t.overrideText = "Report book");
            UnityEventTools.AddVoidPersistentListener(open.onClick, book.ShowBook);
        }

        /// <summary>A page of the Book and its tab (the tab's click flips to the page).</summary>
        static GameObject BookPage(string name, string title)
        {
            GameObject page = Make.Ui(bookClosedPages, name);
            Button tab = Make.Button(bookTabs, name, title);
            UnityEventTools.AddObjectPersistentListener<Button>(tab.onClick, book.SwitchPage, tab);
            book.buttonToBook[tab] = new Book_Manager.BookPage { Title = title, gameObject = page };
            return page;
        }

        [Part(68)]
        static void GameBookScoreboard()
        {
            GameObject page = BookPage("Scoreboard", "Scoreboard");
            scoreboardPage = Make.Component<Book>(page);
            GameObject item = Make.Ui(page, "Score");
            GameObject bar = Make.Ui(item, "Bar");
            ((RectTransform)bar.transform).sizeDelta = new Vector2(200, 20);
            Book_Scoreboard_UI reference = Make.Component<Book_Scoreboard_UI>(item, ui =>
            {
                Serialized.Set(ui, "flagImage", Make.Image(item, "Flag"));
                Serialized.Set(ui, "scoreText", Make.Text(item, "Score"));
                Serialized.Set(ui, "scoreParent", (RectTransform)bar.transform);
                Serialized.Set(ui, "scoreBar", Make.Image(bar, "Fill"));
                Serialized.Set(ui, "tooltip", Make.Component<ToolTipUI>(item));
                Serialized.Set(ui, "barStepSize", 1f);
            });
            Make.Component<Book_Scoreboard_View>(page, v => Serialized.Set(v, "referenceUIitem", reference));
        }
    }
}
