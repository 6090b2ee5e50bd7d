/*
 * Draws one scoreboard row: the score, the faction flag, the faction noun as the tooltip, and a
 * bar in the faction colour with alpha forced to 1. The bar's width is proportional to score over
 * max and snapped to multiples of barStepSize.
 */
using Aoiti;
using Aoiti.Factions;
using Aoiti.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_Scoreboard_UI : MonoBehaviour
{
    [SerializeField] private Image scoreBar = default,
                                   flagImage = default;

    [SerializeField] private RectTransform scoreParent = default;

    [SerializeField] private TextMeshProUGUI scoreText = default;

    [SerializeField] private ToolTipUI tooltip = default;

    [SerializeField] private float barStepSize;

    public void Set(Faction faction, int score, int max)
    {
        scoreText.text = score.ToString();
        flagImage.sprite = faction.diplomacyFlagSprite;
        // The width is snapped to steps, and a max of zero gives an empty bar. For example, with
        // width 200, score 35, max 60 and step 8: 200 * 35 / 60 ≈ 116.7, divided by 8 ≈ 14.6,
        // rounded to 15, times 8 gives 120.
        var barSize = max != 0 ? Mathf.RoundToInt(scoreParent.rect.width * score / max / barStepSize) * barStepSize : 0f;
        scoreBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, barSize);
        tooltip.overrideText = faction.naming.noun;
        scoreBar.color = new Color(faction.color.r, faction.color.g, faction.color.b);

    }
}
