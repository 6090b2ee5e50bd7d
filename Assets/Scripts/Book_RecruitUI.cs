/*
 * Fills one row of the recruit list for a single recruit and hands that recruit's requirement
 * counts back to the caller, which sums them into totals. ActivateAndUpdateForRecruit is the entry
 * point and stores the recruit. GoToUnit is a click action that reads that stored recruit, so
 * ActivateAndUpdateForRecruit must have run first.
 */
using System.Linq;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine.UI;
using TMPro;

public class Book_RecruitUI : MonoBehaviour
{
	public Recruit				recruit;

	public Image	                shade;
	public Image                    recruitImage;
	public TextMeshProUGUI          nameLabel;
	public TextMeshProUGUI          MealRequirementCountLabel;
	public TextMeshProUGUI			BeverageRequirementCountLabel;
	public TextMeshProUGUI			SeasoningRequirementCountLabel;
	public TextMeshProUGUI			SweetsRequirementCountLabel;
	public TextMeshProUGUI			CigarRequirementCountLabel;
	public Book_TraitsUI			traitsUI;

	/// <summary>
	/// Selects the recruit's regiment and moves the camera focus to it, but only when its party
	/// belongs to the local player; recruits of other factions are ignored.
	/// </summary>
	public void GoToUnit()
	{
		if(recruit.regiment.party.faction == GameManager.main.localPlayer)
		{
			TestMoveArmy.main.selectedRegiment = recruit.regiment;
			FollowSelectedRegiment.main.StartFocus(recruit.regiment);
		}
	}


	/// <summary>
	/// Each UI reference is optional and skipped when unassigned, yet all five counts are always
	/// written to the out parameters for the caller to add up.
	/// </summary>
	public void ActivateAndUpdateForRecruit(Aoiti.Parties.Recruit recruit, out int mealReqs, out int beverageReqs, out int seasoningReqs, out int sweetReqs, out int cigarReqs)
	{
		this.gameObject.SetActive(true);
		this.recruit = recruit;

		if(this.recruitImage)
		{
			this.recruitImage.sprite = recruit.renderer.sprite;
			this.recruitImage.SetNativeSize();
		}
		if(this.nameLabel)
		{
			// Drops the first word of the name, so "A B C" shows "B C"; a name with no space gives
			// an empty label, because Join then takes zero elements.
			var splits = recruit.name.Split(' ');
			this.nameLabel.text = string.Join(" ", splits, 1, splits.Length-1);
		}
		// Each count is how many entries in requirements equal that type, so a type listed twice
		// counts as 2.
		mealReqs = recruit.requirements.Count(x => x == GameManager.main.All.mealType);
		beverageReqs = recruit.requirements.Count(x => x == GameManager.main.All.beverageType);
		
		seasoningReqs = recruit.requirements.Count(x => x == GameManager.main.All.seasoningType);
		
		sweetReqs = recruit.requirements.Count(x => x == GameManager.main.All.sweetType);
		cigarReqs = recruit.requirements.Count(x => x == GameManager.main.All.cigarType);
		if(MealRequirementCountLabel)
		{
			this.MealRequirementCountLabel.text = mealReqs.ToString();
		}
		if(BeverageRequirementCountLabel)
		{
			this.BeverageRequirementCountLabel.text = beverageReqs.ToString();
		}
		if(SeasoningRequirementCountLabel)
		{
			this.SeasoningRequirementCountLabel.text = seasoningReqs.ToString();
		}
		if(SweetsRequirementCountLabel)
		{
			this.SweetsRequirementCountLabel.text = sweetReqs.ToString();
		}
		if(CigarRequirementCountLabel)
		{
			this.CigarRequirementCountLabel.text = cigarReqs.ToString();
		}
		if(traitsUI)
		{
			this.traitsUI.UpdateFor(recruit);
		}
	}
}
