/*
 * Each frame, rebuilds a list of every recruit in the local player's parties and regiments,
 * optionally narrowed to those with one trait. It uses a pool of row objects cloned from a hidden
 * template. Each row is filled by Book_RecruitUI, and the five requirement counts each row returns
 * are summed here into faction-wide totals.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Traits;
using TMPro;

public class Book_RecruitView : MonoBehaviour, IBook_Content
{
	[SerializeField]
	private Book_RecruitUI					referenceUI;
	private List<Book_RecruitUI>			allRecruitUIs = new List<Book_RecruitUI>();
	public TextMeshProUGUI 					MealRequirementCountLabel;
	public TextMeshProUGUI					BeverageRequirementCountLabel;
	public TextMeshProUGUI					SeasoningRequirementCountLabel;
	public TextMeshProUGUI					SweetsRequirementCountLabel;
	public TextMeshProUGUI					CigarRequirementCountLabel;

	/// <summary>
	/// When assigned, only recruits that have this trait are listed; when left empty, every recruit
	/// is.
	/// </summary>
	public Trait							traitRequiredToInclude;

	void Start()
	{
		// The template stays hidden and only serves as the source for clones, which are placed
		// under the same parent.
		this.referenceUI.gameObject.SetActive(false);
	}
	void Update()
	{
		UpdateForFaction(GameManager.main.localPlayer);
	}

	public void UpdateForFaction(Aoiti.Factions.Faction faction)
	{
		var allRecruits = faction.parties.SelectMany(x => x.regiments.SelectMany(y => y.recruits)).ToList();

		if(traitRequiredToInclude)
		{
			allRecruits = allRecruits.Where(x => x.HasTrait(traitRequiredToInclude)).ToList();
		}

		// The pool only grows; rows past the current recruit count are hidden below rather than
		// destroyed, so later frames can reuse them.
		while(this.allRecruitUIs.Count < allRecruits.Count)
		{
			Book_RecruitUI bru = GameObject.Instantiate(this.referenceUI.gameObject, this.referenceUI.transform.parent).GetComponent<Book_RecruitUI>();
			this.allRecruitUIs.Add(bru);
		}
		
		int MealRequirementCount = 		0;
		int BeverageRequirementCount = 	0;
		int SeasoningRequirementCount = 0;
		int SweetsRequirementCount = 	0;
		int CigarRequirementCount = 	0;
		for(int i=0; i<allRecruits.Count; i++)
		{
			int mealReqs, beverageReqs, seasoningReqs, sweetReqs, cigarReqs;
			// This call also activates the row, which matters because clones copy the template's
			// inactive state.
			this.allRecruitUIs[i].ActivateAndUpdateForRecruit(allRecruits[i], out mealReqs, out beverageReqs, out seasoningReqs, out sweetReqs, out cigarReqs);
			MealRequirementCount += mealReqs;
			BeverageRequirementCount += beverageReqs;
			SeasoningRequirementCount += seasoningReqs;
			SweetsRequirementCount += sweetReqs;
			CigarRequirementCount += cigarReqs;
			// Stripes the list by shading rows 0, 2, 4 and leaving odd rows plain.
			this.allRecruitUIs[i].shade.enabled = i % 2 == 0;
		}
		for(int i=allRecruits.Count; i<this.allRecruitUIs.Count; i++)
		{
			this.allRecruitUIs[i].gameObject.SetActive(false);
		}
		if(this.MealRequirementCountLabel)
		{
			this.MealRequirementCountLabel.text = MealRequirementCount.ToString();
		}
		if(this.BeverageRequirementCountLabel)
		{
			this.BeverageRequirementCountLabel.text = BeverageRequirementCount.ToString();
		}
		if(this.SeasoningRequirementCountLabel)
		{
			this.SeasoningRequirementCountLabel.text = SeasoningRequirementCount.ToString();
		}
		if(this.SweetsRequirementCountLabel)
		{
			this.SweetsRequirementCountLabel.text = SweetsRequirementCount.ToString();
		}
		if(this.CigarRequirementCountLabel)
		{
			this.CigarRequirementCountLabel.text = CigarRequirementCount.ToString();
		}
	}
}
