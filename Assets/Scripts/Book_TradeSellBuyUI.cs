/*
 * One trade row for a single resource type, holding its widgets; SetFor records the type and shows
 * its sprite.
 */
using UnityEngine;
using Aoiti.Industry;
using Aoiti.UI;
using TMPro;
using UnityEngine.UI;

public class Book_TradeSellBuyUI : MonoBehaviour
{
    public ResourceType resourceType;
    public ToolTipUI toolTipUI;
    public Image image;
    public CounterToggle counterToggle;
    public TextMeshProUGUI availableText;
    public TextMeshProUGUI priceText;

    public void SetFor(ResourceType resourceType)
    {
        this.resourceType = resourceType;
        image.sprite = resourceType.sprite;
    }
}
