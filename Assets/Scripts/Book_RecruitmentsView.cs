/*
 * Lists recruitments for the town selected in Book_TownRecruitsView, only when the local player
 * owns that town. Start clones the reference row once per recruitment and destroys the reference.
 * Each frame, UpdateForFaction gathers the recruitments the town allows and shows those rows with
 * alternating shading, hiding all rows when no owned town is selected. SetRecruitment writes the
 * chosen recruitment into the selected town's queue slot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Factions;

public class Book_RecruitmentsView : MonoBehaviour, IBook_Content
{
    public Book_RecruitmentUI referenceRecruitmentUI;

    public Book_RecruitmentUI[] recruitmentUIitems;
    // Start is called before the first frame update
    void Start()
    {
        SetupRecruitmentUIitems();
    }

    /// <summary>
    /// Creates a row per recruitment next to the reference, then destroys the reference, so only
    /// the clones remain in recruitmentUIitems.
    /// </summary>
    private void SetupRecruitmentUIitems()
    {
        List<Book_RecruitmentUI> items = new List<Book_RecruitmentUI>();
        foreach (Recruitment recruitment in GameManager.main.All.Recruitments)
        {
            var newItem = Instantiate(referenceRecruitmentUI.gameObject, referenceRecruitmentUI.transform.parent).GetComponent<Book_RecruitmentUI>();
            newItem.recruitment = recruitment;
            items.Add(newItem);
        }
        Destroy(referenceRecruitmentUI.gameObject);
        recruitmentUIitems = items.ToArray();
    }

    // Update is called once per frame
    void Update()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }

    public void SetRecruitment(Recruitment recruitment)
    {
        if (Book_TownRecruitsView.selectedTown)
            Book_TownRecruitsView.selectedTown.queuedRecruitment = recruitment;
    }

    /// <summary>
    /// Shows every recruitment available to the faction, without regard to any town.
    /// </summary>
    [Obsolete("Use UpdateForFaction instead")]
    public void UpdateForFaction_OBSOLETE(Faction faction)
    {
        int labor = GameManager.main.localPlayer.availableLabor;
        int count = 0;
        foreach (Book_RecruitmentUI bookMenuView in recruitmentUIitems)
        {
            if (faction.availableRecruitments.Contains(bookMenuView.recruitment))
            {
                count++;

                bookMenuView.gameObject.SetActive(true);

                int instate = faction.CountInRecruitmentQueue(bookMenuView.recruitment);

                bookMenuView.SetTexts_OBSOLETE(instate, labor);

                bookMenuView.shade.enabled = count % 2 == 0;
            }
            else
            {
                bookMenuView.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// With no selected town, selected?.ownerFaction is null and the rows are hidden, just as for a
    /// town owned by someone else.
    /// </summary>
    public void UpdateForFaction(Faction faction)
    {
        Town selected = Book_TownRecruitsView.selectedTown;
        if (selected?.ownerFaction != GameManager.main.localPlayer)
            selected = null;
        if (selected)
        {
            AvailResources avail = new AvailResources(faction);
            // Each input of the recruitment already queued here adds 1 to that resource in avail,
            // so an input listed twice adds 2.
            if (selected.queuedRecruitment != null)
            {
                foreach (ResourceType rt in selected.queuedRecruitment.inputs)
                {
                    avail[rt] += 1;
                }
            }
            Recruit[] townRecruits = selected.allRecruits;

            // A HashSet, so a recruitment offered by more than one source gives only one row.
            HashSet<Recruitment> possible = new HashSet<Recruitment>(faction.townRecruitments);

            if (selected.isCapital)
                possible.UnionWith((faction.capitalRecruitments != null) ? faction.capitalRecruitments : new List<Recruitment>());
            foreach (var buildingType in selected.buildings)
            {
                // Each building in the town can unlock extra recruitments. Buildings with no entry
                // are skipped.
                faction.building_dependent_recruitments.TryGetValue(buildingType, out List<Recruitment> dependent);
                if (dependent != null)
                    possible.UnionWith(dependent);
            }

            int count = 0;
            foreach (Book_RecruitmentUI bookMenuView in recruitmentUIitems)
            {
                if (possible.Contains(bookMenuView.recruitment))
                {
                    count++;

                    bookMenuView.gameObject.SetActive(true);

                    // The first argument marks the row that matches the town's current queued
                    // recruitment.
                    bookMenuView.SetTexts(selected.queuedRecruitment == bookMenuView.recruitment, 999, avail, townRecruits, selected);

                    // count counts only visible rows, so every second visible row is shaded: rows
                    // 1 and 3 unshaded, 2 and 4 shaded.
                    bookMenuView.shade.enabled = count % 2 == 0;
                }
                else
                {
                    bookMenuView.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            foreach (Book_RecruitmentUI bookMenuView in recruitmentUIitems)
            {
                bookMenuView.gameObject.SetActive(false);
            }
        }
    }
}
