// Scene 1: pages of the report Book. For now the scoreboard page (Book_Scoreboard_View), which lists each
// negotiable faction's score with its flag.
using Aoiti.UI;
using UnityEngine;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(70)]
        static void GameBookScoreboard()
        {
            GameObject page = Make.Ui(canvas, "Scoreboard");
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
