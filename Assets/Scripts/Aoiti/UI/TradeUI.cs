/*
 * A trade row for one resource with its sprite, a counter toggle and a price label; SetPriceText
 * writes its string unchanged.
 */
using Aoiti.Industry;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Aoiti.UI
{
    public class TradeUI : MonoBehaviour
    {
        public ResourceType resourceType;
        public Image resourceImage;
        public CounterToggle toggle;

        public TextMeshProUGUI priceText;

        public void SetPriceText(string text)
        {
            priceText.text = text;
        }

        /// <summary>
        /// With no resource type the sprite set in the inspector stays.
        /// </summary>
        void Start()
        {
            if (resourceType == null)
            {
                return;
            }
            resourceImage.sprite = resourceType.sprite;
        }
    }
}
