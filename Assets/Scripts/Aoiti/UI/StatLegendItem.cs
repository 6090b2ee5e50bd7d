/*
 * A legend row showing a name and a color swatch. Setup fills only whichever of the two fields are
 * assigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class StatLegendItem : MonoBehaviour
    {
        [SerializeField] private Image colorIcon;
        [SerializeField] private TextMeshProUGUI factionNameText;

        public void Setup(string name, Color color)
        {
            if (factionNameText) factionNameText.text = name;
            if (colorIcon) colorIcon.color = color;
        }
    }
}
