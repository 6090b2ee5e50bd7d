/*
 * Fills a recruit card from a recruit's data and reacts to the pointer over it. UpdateForRecruit
 * is the entry point: a Recruit gets portrait, name, history, level, labor, requirement icons,
 * trait icons and an assemble toggle, while any other RecruitBase shows only portrait, name and
 * history. Trait icons come from a pool built in Awake from a template image. Hovering slides the
 * extra info panel with LeanTween and flips the arrow, leaving slides it back, and a left click
 * flips the assemble toggle when it is showing.
 */
using PrivaDex;
using SFB;
using Aoiti.Pooling;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Aoiti.Traits;
using UnityEngine.EventSystems;
using static GameManager;
using Aoiti.Parties;
using Aoiti.UI;
using Aoiti;
using static Aoiti.Extensions.SpriteExt;

public class CitizenAnalysisUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
	[SerializeField] Image referenceSmallTraitImage;
	[SerializeField] PortraitImage PortraitImage;
	[SerializeField] LookupTable<int, Sprite> levelImageLoopkupTable;
	[SerializeField] Image levelImage;
	[SerializeField] ToolTipUI levelTooltip;
	[SerializeField] Image luxuryRequirement;
	[SerializeField] Image foodRequirement;
	[SerializeField] GameObject arrowImage;
	[SerializeField] GameObject ExtraInfoPanel;
	[SerializeField] float extraInfoPanelHiddenHeight, extraInfoPanelShownHeight;

	[SerializeField] Image laborImage, laborBoostImage;
	[SerializeField] TextMeshProUGUI laborText, laborBoostText;
	[SerializeField] TextMeshProUGUI NameText;
	[SerializeField] TextMeshProUGUI PersonalHistoryText;

	public Toggle AssembleToggle;

	/// <summary>
	/// Pool of trait icons cloned from referenceSmallTraitImage, cleared and refilled on each
	/// UpdateForRecruit.
	/// </summary>
	goPool<Image> smallImagePool;

	/// <summary>
	/// Set only by the Recruit overload; a non-Recruit update leaves it at the last citizen shown.
	/// </summary>
	public Recruit recruit;

	void Awake() {
		smallImagePool = new goPool<Image>(referenceSmallTraitImage.gameObject, 2);
	}

	void Start() {
	}

	public void UpdateForRecruit(RecruitBase rec) {
		if (rec is Recruit citizen) {
			ExtraInfoPanel.SetActive(true);
			// citizen's static type is Recruit, so this calls the more specific overload below
			// instead of recursing.
			UpdateForRecruit(citizen);
		} else {
			ExtraInfoPanel.SetActive(false);
			smallImagePool.Clear();
			PortraitImage.sprite = rec.type.portrait;
			PortraitImage.material.SetVector("_Hues", rec.seeds);
			PortraitImage.SetNativeSize();

			NameText.text = rec.personalFirstName + " " + rec.personalLastName + " - " + rec.type.recruitName.SKTranslateFromString();
			PersonalHistoryText.text = string.Join('\n',rec.personalHistory);

			laborImage.enabled = false;
			levelImage.enabled = false;
			laborText.enabled = false;
			laborBoostImage.enabled = false;
			laborBoostText.enabled = false;
			luxuryRequirement.gameObject.SetActive(false);
			foodRequirement.gameObject.SetActive(false);
			smallImagePool.SetAllActiveAndInactive();
			AssembleToggle.gameObject.SetActive(false);
			// Turned off as well as hidden, so a previous citizen's assemble choice does not carry
			// over.
			AssembleToggle.isOn = false;
		}
	}
	public void UpdateForRecruit(Recruit citizen) {
		recruit = citizen;
		smallImagePool.Clear();

		PortraitImage.sprite = citizen.type.portrait;
		PortraitImage.material.SetVector("_Hues", citizen.seeds);
		PortraitImage.SetNativeSize();

		NameText.text = citizen.personalFirstName + " " + citizen.personalLastName + " - " + citizen.type.recruitName.SKTranslateFromString();
		PersonalHistoryText.text = string.Join('\n', citizen.personalHistory);

		levelImage.enabled = true;
		levelImage.sprite = levelImageLoopkupTable[recruit.level];
		levelTooltip.overrideText = $"XP:{recruit.experience.RoundToKs()}".SKTranslateFromString();

		if (citizen.type.labor != 0) {
			int labor = citizen.labor;
			// Shows current labor with the type's labor in smaller text; labor 3 against a type
			// value of 5 reads 3 then (5) and turns red because 3 < 5.
			laborText.text = $"{labor}<size=70%>({citizen.type.labor})";
			if (labor < citizen.type.labor) laborText.color = Color.red;
			else laborText.color = Color.white;
			laborImage.enabled = true;
			laborText.enabled = true;
		} else {
			laborImage.enabled = false;
			laborText.enabled = false;
		}

		if (citizen.type.laborBoost != 0) {
			float laborBost = citizen.type.laborBoost;
			laborBoostText.text = $"x{laborBost}";
			laborBoostImage.enabled = true;
			laborBoostText.enabled = true;
		} else {
			laborBoostImage.enabled = false;
			laborBoostText.enabled = false;
		}

		// With more than one periodic requirement the last one's sprite fills the luxury slot;
		// with one or none that slot is hidden, while the food icon is shown either way.
		if (citizen.type.periodicRequirements.Count > 1) {
			luxuryRequirement.sprite = citizen.type.periodicRequirements.Last().sprite;
			luxuryRequirement.gameObject.SetActive(true);
		} else {
			luxuryRequirement.gameObject.SetActive(false);
		}
		foodRequirement.gameObject.SetActive(true);

		// Traits are visited in ascending displayPriority and each icon is moved to the end of its
		// parent, so layout order follows priority; traits flagged hiddenInRecruitUI get no icon.
		foreach (var traitKVP in citizen.traitManager.OrderBy(x => x.Key.displayPriority)) {
			if (!traitKVP.Key.hiddenInRecruitUI) {
				smallImagePool.Get(out var img);
				img.transform.SetAsLastSibling();
				img.sprite = traitKVP.Key.sprite16;
				img.name = traitKVP.Key.name;
			}
		}
		smallImagePool.SetAllActiveAndInactive();

		if (citizen.type.isAssemblable) {
			AssembleToggle.gameObject.SetActive(true);
		} else {
			AssembleToggle.gameObject.SetActive(false);
			AssembleToggle.isOn = false;
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		LeanTween.moveLocalY(ExtraInfoPanel, extraInfoPanelShownHeight, 0.15f);
		arrowImage.transform.localScale = new Vector3(1, -1, 1);
	}

	public void OnPointerExit(PointerEventData eventData) {
		// Stops an unfinished show tween so it cannot fight the 0.1 second hide tween.
		if(LeanTween.isTweening(ExtraInfoPanel)) LeanTween.cancel(ExtraInfoPanel);
		LeanTween.moveLocalY(ExtraInfoPanel, extraInfoPanelHiddenHeight, 0.1f);
		arrowImage.transform.localScale = new Vector3(1, 1, 1);
	}

	public void OnPointerClick(PointerEventData eventData) {
		if (eventData.button == PointerEventData.InputButton.Left) {
			if (AssembleToggle.isActiveAndEnabled) AssembleToggle.isOn = !AssembleToggle.isOn;
		}
	}

	void OnDisable() {
		// Cancels a running panel tween so it does not continue while the card is disabled.
		if(LeanTween.isTweening(ExtraInfoPanel)) LeanTween.cancel(ExtraInfoPanel);
	}
}
