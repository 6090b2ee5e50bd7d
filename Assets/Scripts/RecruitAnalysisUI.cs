/*
 * Fills one portrait card with a recruit's identity, stats, requirements and trait icons, and
 * slides an extra info panel up or down on hover. UpdateForRecruit(RecruitBase) forwards full
 * Recruit objects to the Recruit overload. For other recruits it shows only the portrait, name and
 * history, blanks the stats and hides the panel. Both overloads clear the two image pools first
 * and call SetAllActiveAndInactive last; the Recruit overload takes trait icons from the small
 * pool in between. Pointer enter and exit tween the panel's local Y between the two serialized
 * heights.
 */
using Aoiti.Parties;

using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Aoiti;
using Aoiti.UI;
using PrivaDex;
using UnityEngine.EventSystems;

public class RecruitAnalysisUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{

    [SerializeField]
    private Image referenceLargeTraitImage;
    [SerializeField]
    private Image referenceSmallTraitImage;

    [SerializeField]
    private Image PortraitImage;

    [SerializeField]
    private TextMeshProUGUI hitPointsText;
    [SerializeField]
    private TextMeshProUGUI actionPointsText;
    [SerializeField]
    private TextMeshProUGUI diciplineText;
    [SerializeField]
    private TextMeshProUGUI XPText;
    [SerializeField]
    private Image levelImage;

    [SerializeField] private ToolTipUI levelTooltip;

    /// <summary>
    /// Maps a recruit level to its badge sprite and is indexed with recruit.level.
    /// </summary>
    [SerializeField] private LookupTable<int, Sprite> levelImageLookupTable;

    [SerializeField]
    private Image rangedAttackImage;

    [SerializeField]
    private Sprite balisticRangedSprite;

    [SerializeField]
    private Sprite nonbalisticRangedSprite;

    [SerializeField]
    private Sprite noRangedSprite;

    [SerializeField]
    private TextMeshProUGUI rangedAttackText;

    [SerializeField]
    private TextMeshProUGUI meleeAttackText;

    [SerializeField]
    private TextMeshProUGUI rangeText;

    [SerializeField]
    private TextMeshProUGUI armorText;

    [SerializeField]
    private TextMeshProUGUI wageText;

    [SerializeField]
    private Image foodRequirement;

    [SerializeField]
    private Image luxuryRequirement;

    [SerializeField]
    private GameObject ExtraInfoPanel;

    /// <summary>
    /// These are the local Y positions the extra info panel is tweened to on pointer exit and on
    /// pointer enter.
    /// </summary>
    [SerializeField] private float extraInfoPanelHiddenHeight;
    [SerializeField] private float extraInfoPanelShownHeight;
    

    private goPool<Image> largeImagePool;
    private goPool<Image> smallImagePool;

    [SerializeField]
    private TextMeshProUGUI NameText;

    [SerializeField]
    private TextMeshProUGUI PersonalHistoryText;
    /// <summary>
    /// Only the Recruit overload sets this; RegimentAnalysisUI finds the card for a speech bubble
    /// by comparing against it.
    /// </summary>
    public Recruit currentRecruit {get; private set;}
    private void Awake()
    {
        largeImagePool = new(referenceLargeTraitImage.gameObject, 2);
        smallImagePool = new(referenceSmallTraitImage.gameObject, 2);
    }

	public void UpdateForRecruit(RecruitBase rec)
	{
        if(rec is Recruit)
		{
            ExtraInfoPanel.SetActive(true);
            // The cast makes overload resolution pick UpdateForRecruit(Recruit); passing rec
            // unchanged would call this method again without end.
            UpdateForRecruit((Recruit)rec);
            return;
		}

        ExtraInfoPanel.SetActive(false);
        PortraitImage.sprite = rec.type.portrait;
        PortraitImage.material.SetVector("_Hues", rec.seeds);
        PortraitImage.SetNativeSize();
        NameText.text = rec.personalFirstName + " " + rec.personalLastName + " - " + rec.type.recruitName.SKTranslateFromString();
        PersonalHistoryText.text = string.Join('\n', rec.personalHistory);

        largeImagePool.Clear();
        smallImagePool.Clear();

		// Stat texts and the level badge are blanked so values from a previously shown recruit
		// don't remain on a reused card.
		hitPointsText.text = "";
        actionPointsText.text = "";
        diciplineText.text = "";
        XPText.text = "";
        levelImage.enabled = false;

        levelTooltip.overrideText = "";

        largeImagePool.SetAllActiveAndInactive();
        smallImagePool.SetAllActiveAndInactive();
    }


    public void UpdateForRecruit(Recruit recruit)
	{
        currentRecruit = recruit;

        largeImagePool.Clear();
        smallImagePool.Clear();
        PortraitImage.sprite = recruit.type.portrait;
        PortraitImage.material.SetVector("_Hues", recruit.seeds);
        PortraitImage.SetNativeSize();
        NameText.text = recruit.personalFirstName + " " + recruit.personalLastName + " - " + recruit.type.recruitName.SKTranslateFromString();
        PersonalHistoryText.text = string.Join('\n', recruit.personalHistory);

        // A type range above 1 counts as ranged: range 1 shows noRangedSprite, and range 3 with
        // balistic set shows balisticRangedSprite.
        if (recruit.type.range > 1) {
            if(recruit.type.balistic)
            {
                rangedAttackImage.sprite = balisticRangedSprite;
            }
            else
            {
                rangedAttackImage.sprite = nonbalisticRangedSprite;

            }

        } else {
            rangedAttackImage.sprite = noRangedSprite;
        }

        hitPointsText.text = recruit.remainingHitpoints.ToString();
        actionPointsText.text = recruit.remainingActionPoints.ToString();
        diciplineText.text = recruit.remainingDisciplinePoints.ToString();
        XPText.text = recruit.experience.RoundToKs();
		levelImage.sprite = levelImageLookupTable[recruit.level];
		levelImage.enabled = true;
        levelTooltip.overrideText = "XP:" + recruit.experience.RoundToKs();

        rangeText.text = recruit.range.ToString();
        meleeAttackText.text = recruit.meleeStrength.ToString();
        rangedAttackText.text = recruit.rangedStrength.ToString();
        armorText.text = recruit.armor.ToString();
        wageText.text = recruit.type.periodicWage.ToString();

        // Last() picks the final entry, so with three requirements the third one's sprite is
        // shown.
        if(recruit.type.periodicRequirements.Count > 1) 
        {//i.e. we have a luxury requirement
            luxuryRequirement.sprite = recruit.type.periodicRequirements.Last().sprite;
            luxuryRequirement.gameObject.SetActive(true);
        } 
        else 
        {//i.e. we don't have a luxury requirement, or we don't have anything for them to ask for
            luxuryRequirement.gameObject.SetActive(false);
        }

        foodRequirement.gameObject.SetActive(true); //food requirement is always the first one, but there are some units with no resource requirements at all (mostly for division leaders).

        Image image = null;
        // Traits are visited in ascending displayPriority, and hidden ones are skipped. Moving
        // each icon to the last sibling makes the layout order match that sort, so priorities 2,
        // 0, 1 end up ordered 0, 1, 2.
        foreach(var a in recruit.traitManager.OrderBy(x => x.Key.displayPriority)) {
            if(a.Key.hiddenInRecruitUI)
            {
                continue;
            }

            // Get fills image through ref with a pooled icon, which then receives the trait's
            // small sprite and name.
            smallImagePool.Get(ref image);
            image.transform.SetAsLastSibling();
            image.sprite = a.Key.sprite16;
            image.gameObject.name = a.Key.name;
        }

        largeImagePool.SetAllActiveAndInactive();
        smallImagePool.SetAllActiveAndInactive();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        LeanTween.moveLocalY(ExtraInfoPanel, extraInfoPanelShownHeight, 0.15f);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Cancelling a still-running show tween first keeps two tweens from moving the panel at
        // once; the hide tween then takes 0.1 seconds.
        if (LeanTween.isTweening(ExtraInfoPanel))
        {
            LeanTween.cancel(ExtraInfoPanel);
        }
        LeanTween.moveLocalY(ExtraInfoPanel, extraInfoPanelHiddenHeight, 0.1f);
    }

    private void OnDisable()
    {
        // Stops any panel tween so it doesn't keep running while the card is disabled.
        if (LeanTween.isTweening(ExtraInfoPanel))
        {
            LeanTween.cancel(ExtraInfoPanel);
        }
    }
}
