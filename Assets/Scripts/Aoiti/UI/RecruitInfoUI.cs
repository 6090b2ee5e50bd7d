/*
 * Fills one row of a recruit list with the recruit's picture and names and lets a toggle mark the
 * row. Hide clears the row so it can be reused.
 */
using Aoiti.Parties;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    /// <summary>
    /// One recruit of the capital in the assemble-party window: its picture, name and a toggle to select it.
    /// </summary>
    public class RecruitInfoUI : MonoBehaviour
    {
        public Recruit recruit;
        public Toggle toggle;
        [SerializeField] Image recruitImage;
        [SerializeField] TextMeshProUGUI recruitNameText;

        public void SetRecruit(Recruit recruit)
        {
            // The toggle is cleared only when the row gets a different recruit, so setting the
            // same recruit again keeps its selection.
            if (this.recruit != recruit && toggle)
            {
                toggle.isOn = false;
            }
            this.recruit = recruit;
            gameObject.SetActive(true);
            if (recruitImage)
            {
                // Uses the type's portrait when it is set, otherwise the type's sprite.
                recruitImage.sprite = recruit.type.portrait ? recruit.type.portrait : recruit.type.sprite;
            }
            if (recruitNameText)
            {
                recruitNameText.text = $"{recruit.recruitName} ({recruit.type.recruitName})";
            }
        }

        public void Hide()
        {
            if (toggle)
            {
                toggle.isOn = false;
            }
            recruit = null;
            gameObject.SetActive(false);
        }
    }
}
