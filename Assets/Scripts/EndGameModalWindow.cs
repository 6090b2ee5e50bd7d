/*
 * Sets the modal's title, then awaits the base modal and returns the index of the pressed button.
 */
using Aoiti.UI;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

public class EndGameModalWindow : ModalWindow
{
    public TextMeshProUGUI titleText;

    public async Task<int> ShowEndGameModal(
        Aoiti.Factions.Faction faction,
        string message,
        string title,
        Sprite image = null,
        float scale = 1.0f,
        params string[] buttonTexts)
    {
        titleText.SetText(title);

        return await ShowModal(message, image, scale, buttonTexts);
    }
}
