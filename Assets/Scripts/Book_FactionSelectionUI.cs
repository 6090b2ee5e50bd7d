/*
 * Stores a faction and shows its flag and noun. IsOn reads this row's toggle for the parent list.
 */
using Aoiti.Factions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_FactionSelectionUI : MonoBehaviour
{
    public Faction faction;
    public Toggle toggle;
    public Image image;
    public TextMeshProUGUI text;
    public bool IsOn => toggle.isOn;
    public void SetFor(Faction faction)
    {
        this.faction = faction;
        image.sprite = faction.diplomacyFlagSprite;
        text.text = faction.naming.noun;
    }
}
