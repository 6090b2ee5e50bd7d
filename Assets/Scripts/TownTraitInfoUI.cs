/*
 * Sets one town trait entry's icon and caption; the sprite-only overload clears the caption.
 */
using UnityEngine;
using TMPro;

using UnityEngine.UI;


public class TownTraitInfoUI : MonoBehaviour
{

    [SerializeField]
    private Image image;
    [SerializeField] private TextMeshProUGUI text;

    public void Set(Sprite sprite, string text, TextAlignmentOptions alignment = TextAlignmentOptions.BottomRight)
    {
        image.sprite = sprite;
        // this. is needed because the text parameter hides the field.
        this.text.text = text;
        this.text.alignment = alignment;
    }

    public void Set(Sprite sprite)
    {
        image.sprite = sprite;
        text.text = "";
    }
}
