/*
 * Shows one row per production and refreshes every row each frame from the local player's faction.
 * Start builds and binds the rows, and Update then calls UpdateForFaction. UpdateForFaction copies
 * the faction's automation settings into the controls and works out per-resource incoming counts.
 * It then shows or hides each row and pushes counts and labor into it. The filter methods store a
 * subset of rows that UpdateForFaction reads. The scroll methods step through matching rows, one
 * per call, remembering the last one in lastHighlighted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.UI;
using System.Linq;
using Aoiti.Industry;
using Aoiti.Factions;

public class Book_ProductionsView : MonoBehaviour, IBook_Content
{
	public ProductionInfoUI template;

	[SerializeField]
	private List<ProductionInfoUI> productionUIitems;

	[SerializeField]
	private ScrollRect scrollRect;
	[SerializeField]
	private RectTransform highlight;

	[SerializeField]
	private Slider AutomatedLaborAllocationSlider;
	[SerializeField]
	private Toggle AutomateEssentialProductionToggle;
	[SerializeField]
	private Toggle AutomateNonEssentialProductionToggle;

	/// <summary>
	/// Passed to every row's SetTexts on each frame, so a change takes effect on the next Update.
	/// </summary>
	public bool sortByAvailability = false;
	public void SetSortByAvail(bool value)
	{
		sortByAvailability = value;
	}


	/// <summary>
	/// Update copies automatedLaborFraction back into the slider each frame, so the slider always
	/// mirrors the player's stored value.
	/// </summary>
	public void OnAutomatedSliderChange(float value)
	{
		GameManager.main.localPlayer.automatedLaborFraction = value;
	}

	public void SetAutomateEssentialProduction(bool value)
	{
		GameManager.main.localPlayer.automateEssentialProduction = value;
	}
	public void SetAutomateNonEssentialProduction(bool value)
	{
		GameManager.main.localPlayer.automateNonEssentialProduction = value;
	}

	public void AutoAllocateProduction()
	{
		GameManager.main.localPlayer.CheckAutomateProductionAllocation();
	}

	private GridLayout gridLayout;

	/// <summary>
	/// Kept between ScrollBy calls so that repeated clicks on the same resource move to the next
	/// matching row.
	/// </summary>
	private ProductionInfoUI lastHighlighted;


	#region Filter
	public bool filterByVisible;
	/// <summary>
	/// Deferred Where query over productionUIitems, re-run on each Contains call in
	/// UpdateForFaction. It is read only while filterByVisible is true.
	/// </summary>
	IEnumerable<ProductionInfoUI> visible;
    public Image filterImage;
    /// <summary>
    /// Only clears the flag. The stored query and filterImage stay as they were but are ignored.
    /// </summary>
    public void CancelFilters()
	{
		filterByVisible = false;
	}
	/// <summary>
	/// Keeps the rows with an output whose sprite equals the clicked image's sprite. If nothing
	/// matches, the current filter and filterImage are left unchanged. Calls made while the view is
	/// inactive are ignored.
	/// </summary>
	public void FilterByOutputs(Image image)
	{
		if (!gameObject.activeSelf)
			return;

		var filter = productionUIitems.Where(x =>
		  x.outputs.Any(y => y.sprite == image.sprite)
		);
		if (filter.Any())
		{
			filterByVisible = true;
			visible = filter;
            filterImage.sprite = image.sprite;
        }
	}
	/// <summary>
	/// Same as FilterByOutputs, but matches against each row's inputs.
	/// </summary>
	public void FilterByInputs(Image image)
	{
		if (!gameObject.activeSelf)
			return;

		var filter = productionUIitems.Where(x =>
		  x.inputs.Any(y => y.sprite == image.sprite)
		);
		if (filter.Any())
		{
			filterByVisible = true;
			visible = filter;
			filterImage.sprite = image.sprite;
		}
	}

	/// <summary>
	/// Scrolls to and flashes the next row that takes the clicked sprite as an input, cycling
	/// through the matches on repeated calls.
	/// </summary>
	public void ScrollByInputs(Image image)
	{
		if (!gameObject.activeSelf)
			return;

		List<ProductionInfoUI> list = productionUIitems.Where(x =>
			x.inputs.Any(y => y.sprite == image.sprite)
		).ToList();

		int count = list.Count;
		if (count == 0)
			return;

		// Drops every match up to and including the last highlighted one, so list[0] becomes the
		// next match. With matches A, B, C and B last, C is chosen. With C last, index 2 is not
		// below 2, so nothing is removed and A is chosen, which wraps the cycle.
		if (count > 1 && list.FirstOrNot(x => x == lastHighlighted, out ProductionInfoUI found)) {
			int index = list.IndexOf(found);
			if (index < count - 1)
				list.RemoveRange(0, index + 1);
		}

		ProductionInfoUI first = list[0];
		lastHighlighted = first;
		float y = first.transform.localPosition.y;
		// Scroll offset that puts the row just in view, kept between 0 and content height minus
		// viewport height. A row at localY -300 with a 40-high highlight gives 260. With content
		// 1000 and viewport 400, the limit is 600, so 260 is kept.
		y = Mathf.Clamp(-y - highlight.rect.height, 0, scrollRect.content.sizeDelta.y - scrollRect.transform.GetComponent<RectTransform>().rect.height);


		scrollRect.content.LeanMoveLocalY(y, 0.5f).setEaseInOutCubic();

		// Stops any running fade before moving the highlight, so the 2-second fade from 0.25 to 0
		// alpha restarts on the new row.
		highlight.LeanCancel();
		highlight.transform.position = first.transform.position;
		highlight.LeanAlpha(0, 2).setFrom(0.25f).setEaseInCubic();
	}
	/// <summary>
	/// Mirrors ScrollByInputs but matches outputs, sharing lastHighlighted with it.
	/// </summary>
	public void ScrollByOutputs(Image image)
	{
		if (!gameObject.activeSelf)
			return;

		List<ProductionInfoUI> list = productionUIitems.Where(x =>
			x.outputs.Any(y => y.sprite == image.sprite)
		).ToList();

		int count = list.Count;
		if (count == 0)
			return;

		if (count > 1 && list.FirstOrNot(x => x == lastHighlighted, out ProductionInfoUI found))
		{
			int index = list.IndexOf(found);
			if (index < count - 1)
				list.RemoveRange(0, index + 1);
		}

		ProductionInfoUI first = list[0];
		lastHighlighted = first;
		float y = first.transform.localPosition.y;
		y = Mathf.Clamp(-y - highlight.rect.height, 0, scrollRect.content.sizeDelta.y - scrollRect.transform.GetComponent<RectTransform>().rect.height);


		scrollRect.content.LeanMoveLocalY(y, 0.5f).setEaseInOutCubic();

		highlight.LeanCancel();
		highlight.transform.position = first.transform.position;
		highlight.LeanAlpha(0, 2).setFrom(0.25f).setEaseInCubic();
	}
	#endregion

	/// <summary>
	/// Adds template clones next to the template, then collects every ProductionInfoUI child and
	/// binds child i to production i.
	/// </summary>
	private void Start()
	{
		for (int i = 0; i < GameManager.main.All.Productions.Length; i++)
		{
			if (productionUIitems.Count < i)
				productionUIitems.Add(Instantiate(template.gameObject, template.transform.parent).GetComponent<ProductionInfoUI>());
		}

		productionUIitems = GetComponentsInChildren<ProductionInfoUI>().ToList();

		for (int i = 0; i < productionUIitems.Count; i++)
		{
			productionUIitems[i].Setup(GameManager.main.All.Productions[i]);
		}
	}

	private void Update()
	{
		UpdateForFaction(GameManager.main.localPlayer);
	}
	public bool allowUseOfIncoming = true;

	/// <summary>
	/// Called every frame from Update.
	/// </summary>
	public void UpdateForFaction(Faction faction)
	{
		// The toggles are only written while they are active and enabled.
		if (AutomateEssentialProductionToggle && AutomateEssentialProductionToggle.isActiveAndEnabled)
			AutomateEssentialProductionToggle.isOn = faction.automateEssentialProduction;
		if (AutomateNonEssentialProductionToggle && AutomateNonEssentialProductionToggle.isActiveAndEnabled)
			AutomateNonEssentialProductionToggle.isOn = faction.automateNonEssentialProduction;
		AutomatedLaborAllocationSlider.value = faction.automatedLaborFraction;

		// Stays null when allowUseOfIncoming is false, and that null is passed on to every row.
		Dictionary<ResourceType, int> statistics = null;
		if (allowUseOfIncoming)
		{
			List<ResourceType> harvests = faction.GetHarvests();
			statistics = new Dictionary<ResourceType, int>();
			Dictionary<ResourceType, int> tradeBalance = GameManager.main.localPlayer.CountTradeBalance(true);

			foreach (ResourceType rt in harvests)
			{
				// Each harvest adds 1 to its resource.
				statistics[rt] = statistics.GetValueOrDefault(rt, 0) + 1;
			}
			foreach (ResourceType rt in GameManager.main.All.ResourceTypes)
			{
				// Every resource type gets an entry, even when it is zero. Two harvests of a type
				// plus a trade balance of 3 gives 5.
				statistics[rt] = statistics.GetValueOrDefault(rt, 0) + tradeBalance.GetValueOrDefault(rt, 0);
			}
		}

		int labor = GameManager.main.localPlayer.availableLabor;
		foreach (ProductionInfoUI bookMenuView in productionUIitems)
		{
			// A row is shown only for a production the faction has, and, while a filter is on,
			// only if the row is in the filtered set.
			if (faction.availableProductions.Contains(bookMenuView.production) && (!filterByVisible || visible.Contains(bookMenuView)))
			{
				bookMenuView.gameObject.SetActive(true);
			}
			else
			{
				bookMenuView.gameObject.SetActive(false);
			}

			int count = faction.CountInProductionQueue(bookMenuView.production);

			// Texts are updated for hidden rows as well as visible ones.
			bookMenuView.SetTexts(count, labor, statistics, sortByAvailability);
		}
	}
}
