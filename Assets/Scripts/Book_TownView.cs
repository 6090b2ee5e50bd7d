/*
 * Every frame, shows one row per town owned by the local player's faction and writes the summed
 * meal, beverage, seasoning, sweets and cigar requirements into the optional total labels. Rows
 * are cloned from a hidden template, kept in allTownUIs and reused by index, so row i shows the
 * i-th matching town. Surplus rows are hidden rather than destroyed. Scroll searches the harvest
 * icons of all rows for a given sprite and scrolls to one match, using lastHighlighted across
 * calls to step through repeated matches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.Maps;
using Aoiti.Factions;
using Aoiti.Extensions;
using TMPro;
using System;

public class Book_TownView : MonoBehaviour, IBook_Content
{
    [SerializeField] Book_TownUI referenceUI;
    public TextMeshProUGUI MealRequirementCountLabel;
    public TextMeshProUGUI BeverageRequirementCountLabel;
    public TextMeshProUGUI SeasoningRequirementCountLabel;
    public TextMeshProUGUI SweetsRequirementCountLabel;
    public TextMeshProUGUI CigarRequirementCountLabel;
    [SerializeField] Transform trailingShade;
    [SerializeField] ScrollRect scrollRect;
    [SerializeField] RectTransform highlight;
    /// <summary>
    /// Icon chosen by the previous Scroll call, used to move on to the next match when the same
    /// sprite is requested again.
    /// </summary>
    Book_HarvestUI lastHighlighted;
    List<Book_TownUI> allTownUIs = new List<Book_TownUI>();

    // Start is called before the first frame update
    void Start()
    {
        // The template is only a source for clones, so it is hidden, not shown as a town.
        referenceUI.gameObject.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }

    public void Scroll (Image image)
    {
        // find other images with the same sprite
        List<Book_HarvestUI> matches = allTownUIs.
            SelectMany(x => x.harvestUIPool.activeObjects.Where(y => y.harvestImage.sprite == image.sprite)).ToList();
        int count = matches.Count;
        if (count == 0)
        {
            return;
        }
        if (count > 1)
        {
            // loop through the items
            if (matches.FirstOrNot(x => x == lastHighlighted, out Book_HarvestUI next))
            {
                int ind = matches.IndexOf(next);
                if (ind < count - 1)
                {
                    matches.RemoveRange(0, ind + 1);
                }
            }
        }

        var targ = matches[0];
        lastHighlighted = targ;

        float pos = targ.transform.localPosition.y;

        // The scroll offset is the negated icon y minus the highlight height, clamped to [0,
        // content height − viewport height]. For example, y = -300 with a height of 40 gives 260.
        // With content 1000 and viewport 400, the maximum is 600, so 260 stands.
        pos = Mathf.Clamp(-pos - highlight.rect.height, 0, scrollRect.content.sizeDelta.y - scrollRect.transform.GetComponent<RectTransform>().rect.height);

        // anim
        scrollRect.content.LeanMoveLocalY(pos, 0.5f).setEaseInOutCubic();
        // Stops any running fade before restarting it, so quick repeated clicks don't stack
        // tweens.
        highlight.LeanCancel();
        highlight.transform.position = targ.transform.position;
        // Flashes the highlight from 25% alpha down to 0 over two seconds.
        highlight.LeanAlpha(0f, 2f).setFrom(0.25f).setEaseInCubic();
    }

    public void UpdateForFaction(Faction faction)
    {
        List<Town> forFaction = Town.allTowns.Values.Where(x => x != null && x.ownerFaction == faction).ToList();
        // The row list only grows; it never shrinks below the largest town count seen so far.
        for (int i = allTownUIs.Count; i < forFaction.Count; i++)
        {
            allTownUIs.Add(Instantiate(referenceUI.gameObject, referenceUI.transform.parent).GetComponent<Book_TownUI>());
        }

        // dont touch this
        int totalMealReqs = 0;
        int totalBeverageReqs = 0;
        int totalSeasoningReqs = 0;
        int totalSweetReqs = 0;
        int totalCigarReqs = 0;

        for (int i = 0; i < forFaction.Count; i++)
        {
            allTownUIs[i].ActivateAndUpdateForTown(
                forFaction[i],
                out int pop,
                out int lvl,
                out int sup,
                out int conCap,
                out int prodCap,
                out int mealReq,
                out int bevReq,
                out int seaReq,
                out int swtReq,
                out int cigReq);

            totalMealReqs += mealReq;
            totalBeverageReqs += bevReq;
            totalSeasoningReqs += seaReq;
            totalSweetReqs += swtReq;
            totalCigarReqs += cigReq;

            if (!allTownUIs[i].showHarvests)
            {

                // With harvests hidden, rows shade alternately by their position among siblings,
                // and the template counts in that order.
                allTownUIs[i].shade.enabled = allTownUIs[i].transform.GetSiblingIndex() % 2 == 0;
            }
        }

        // Rows beyond the current town count are switched off but kept for reuse.
        for (int i = forFaction.Count; i < allTownUIs.Count; i++)
        {
            allTownUIs[i].gameObject.SetActive(false);
        }

        // Each total label may be unassigned and is then skipped.
        if (MealRequirementCountLabel)
        {
            MealRequirementCountLabel.text = $"{totalMealReqs}";
        }
        if (BeverageRequirementCountLabel)
        {
            BeverageRequirementCountLabel.text = $"{totalBeverageReqs}";
        }
        if (SeasoningRequirementCountLabel)
        {
            SeasoningRequirementCountLabel.text = $"{totalSeasoningReqs}";
        }
        if (SweetsRequirementCountLabel)
        {
            SweetsRequirementCountLabel.text = $"{totalSweetReqs}";
        }
        if (CigarRequirementCountLabel)
        {
            CigarRequirementCountLabel.text = $"{totalCigarReqs}";
        }

        if (trailingShade)
        {
            // Moves the shade to the end of its parent's children, after any rows newly cloned
            // into that parent.
            trailingShade.SetAsLastSibling();
        }
    }
}
