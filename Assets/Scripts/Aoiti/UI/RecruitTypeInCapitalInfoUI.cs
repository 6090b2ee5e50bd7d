/*
 * A single row showing a recruit type's sprite, its count in the capital with the queued net
 * change, and the type's labor value and labor multiplier.
 */
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;


namespace Aoiti.UI
{
    public class RecruitTypeInCapitalInfoUI : MonoBehaviour
    {
        public RecruitType recruitType;
        public Image recruitImage;
        public TextMeshProUGUI recruitText;
        public TextMeshProUGUI recruitLaborText;
        public TextMeshProUGUI recruitLaborBonusText;

        void Start()
        {
            if (recruitType == null) return;
            recruitImage.sprite = recruitType.sprite;
            recruitImage.SetNativeSize();

            // Types with no labor hide the label and the nearest Image above it.
            if (recruitType.labor > 0)
            {
                recruitLaborText.text = recruitType.labor.ToString();
            }
            else
            {
                recruitLaborText.gameObject.SetActive(false);
                recruitLaborText.GetComponentInParent<Image>().gameObject.SetActive(false);
            }
        }

        public void SetText(int capitalCount, int expected, int consumed)
        {
            // With 5 in the capital, 3 expected and 1 consumed this reads "5 (+2)"; a zero net
            // reads "5 (0)".
            recruitText.text = $"{capitalCount} ({expected - consumed:+#;-#;0})";
            recruitLaborText.text = $"+{recruitType.labor}";
            recruitLaborBonusText.text = $"x{recruitType.laborBoost}";
        }
    }
}
