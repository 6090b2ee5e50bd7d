/*
 * A trade row for one resource with its sprite, a counter toggle, a price and an available total;
 * rows without a resource type hide themselves on Start.
 */
using Aoiti.Industry;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Aoiti.UI
{
    public class TradableResourceUI : MonoBehaviour
    {
        public ResourceType resourceType;
        public Image resourceImage;
        public CounterToggle toggle;
        [SerializeField]
        TextMeshProUGUI priceText;
        [SerializeField]
        TextMeshProUGUI totalText;

        void Start()
        {
            if (resourceType == null)
            {
                gameObject.SetActive(false);
                return;
            }
            resourceImage.sprite = resourceType.sprite;
        }

        public void SetPrice(int price)
        {
            priceText.text=price.ToString();
        }

        public void SetTotalAvail(int count)
        {
            // A count of 12 is shown as "/12".
            totalText.text = $"/{count}";
        }
    }
}
