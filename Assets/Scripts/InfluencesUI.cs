/*
 * Shows a town's faction influences, highest first, in a fixed list of serialized rows, each with
 * flag, faction noun and value; leftover rows are hidden by disabling their flag and texts.
 */
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.S3L;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static AoitiExtensions;

public class InfluencesUI : MonoBehaviour
{
    [System.Serializable]
    public class InfluenceUIObjects
    {
        public Image flagImage;
        public TextMeshProUGUI factionNameText;
        public TextMeshProUGUI influenceText;
    }

    [SerializeField] Transform separator;

    [SerializeField] List<InfluenceUIObjects> influenceObjects = new List<InfluenceUIObjects>();

    public void DisplayInfluences(Town town)
    {
        var influences = town.influences.OrderByDescending(x => x.Value).ToList();

        int i = 0;

        // The counter carries into the next loop: with 5 rows and 3 influences, rows 0 to 2 are
        // filled and 3 to 4 hidden; with 7 influences only the 5 highest appear.
        for (; i < Mathf.Min(influences.Count, influenceObjects.Count); i++)
        {
            var infoUI = influenceObjects[i];
            var influence = influences[i];

            infoUI.flagImage.sprite = influence.Key.diplomacyFlagSprite;
            infoUI.factionNameText.text = influence.Key.naming.noun;
            // The "0" format prints no decimal places.
            infoUI.influenceText.text = influence.Value.ToString("0");

            infoUI.flagImage.enabled = true;
            infoUI.influenceText.enabled = true;
            infoUI.factionNameText.enabled = true;
        }

        for (; i < influenceObjects.Count; i++)
        {
            var infoUI = influenceObjects[i];

            infoUI.flagImage.enabled = false;
            infoUI.influenceText.enabled = false;
            infoUI.factionNameText.enabled = false;
        }
    }
}
