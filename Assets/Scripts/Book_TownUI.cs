/*
 * Fills a town panel with the town's logistics, population, labor, harvest and consumption
 * figures, and also returns those numbers through out parameters. ActivateAndUpdateForTown does
 * all the work in one pass: it shows the panel, stores the town, and reads the town's logistics
 * and owner faction to derive the figures. The showLogistics, showHarvests and showRequirements
 * flags decide which sections are drawn. The harvest section reuses pooled rows cloned from a
 * template, and the requirement section uses the harvests gathered earlier. UpPendingLogistics and
 * DownPendingLogistics write the pending level change that the next refresh reads back into the
 * toggles and labels.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aoiti;
using Aoiti.Maps;
using Aoiti.UI;
using Aoiti.Parties;
using Aoiti.Industry;
using Aoiti.Factions;
using Aoiti.Environment;
using Aoiti.CanvasBrushes;
using Aoiti.Simulation;
using Aoiti.Factions.Laws;
using Aoiti.Extensions;
using UnityEngine.Events;
using System.Threading.Tasks;
using PrivaDex;
using Aoiti.Maybe;
using System;
using Exp = System.Linq.Expressions.Expression;
using System.Linq.Expressions;

public class Book_TownUI : MonoBehaviour
{

    /// <summary>
    /// Town most recently shown; ActivateAndUpdateForTown overwrites it, and the pending-change
    /// handlers and MoveCameraToTown act on it.
    /// </summary>
    public Town town;
    public Image shade;
    public TextMeshProUGUI townNameLabel;
    public Button townLabelButton;
    public Image capitalImage;
    public TextMeshProUGUI logisticLevelLabel;
    public TextMeshProUGUI assignedVesselsCountLabel;
    public TextMeshProUGUI assignedWagonsCountLabel;
    public TextMeshProUGUI totalPopulationLabel;
    public TextMeshProUGUI suppliablePopulationCapacityLabel;
    public TextMeshProUGUI final_suppliablePopulationLabel;
    public TextMeshProUGUI producedLaborLabel;
    public TextMeshProUGUI contributionCapLabel;
    public TextMeshProUGUI final_contributedLaborLabel;
    public Toggle upgradeLogisticLevelButton;
    public Toggle downgradeLogisticLevelButton;
    public ToolTipUI upgradeToolTip;
    public ToolTipUI downgradeToolTip;
    public TextMeshProUGUI pendingChangeLabel;
    public ToolTipUI pendingChangeTooltip;
    /// <summary>
    /// Filter for the harvest rows: when empty, every harvest is shown; otherwise only the listed
    /// resource types are kept.
    /// </summary>
    public SerializableHashSet<ResourceType> harvestsToShow;
    public TextMeshProUGUI MealRequirementCountLabel;
    public TextMeshProUGUI SelfSufficiencyLevelLabel;
    public TextMeshProUGUI BeverageRequirementCountLabel;
    public TextMeshProUGUI SeasoningRequirementCountLabel;
    public TextMeshProUGUI SweetsRequirementCountLabel;
    public TextMeshProUGUI CigarRequirementCountLabel;

    public bool showLogistics = true;
    public bool showRequirements;
    public bool showHarvests = true;
    /// <summary>
    /// Created on the first refresh if it is not assigned, with the template as the object to
    /// clone.
    /// </summary>
    public goPool<Book_HarvestUI> harvestUIPool;
    public Book_HarvestUI harvestUITemplate;

    private void Start()
    {
        // The template stays hidden so only pooled copies of it appear in the panel.
        harvestUITemplate.gameObject.SetActive(false);
    }

    private void Awake()
    {

    }

    /// <summary>
    /// Toggle handler: turning on requests a one-level rise; turning off clears any pending change,
    /// including one set by the downgrade toggle.
    /// </summary>
    public void UpPendingLogistics (bool on)
    {
        town.logistics.pendingLogisticLevelChange = on ? 1 : 0;
    }
    /// <summary>
    /// Toggle handler: turning on requests a one-level drop; turning off resets the pending change
    /// to 0 whichever direction it held.
    /// </summary>
    public void DownPendingLogistics (bool on)
    {
        town.logistics.pendingLogisticLevelChange = on ? -1 : 0;
    }

    /// <summary>
    /// Moves the camera toward the town's cell over several frames without blocking the caller.
    /// </summary>
    public static async void LerpToTown(Camera cam, Town town)
    {
        if (cam == null || cam.transform == null || town == null)
        {
            return;
        }
        // Caps the glide at 100 frames so it ends even if the camera never lands exactly on the
        // target.
        int patience = 100;
        Vector3 targetPos = town.locatedCell.CellToCellCenter();
        // Keeps the camera's own depth so only x and y move toward the town.
        targetPos.z = cam.transform.position.z;
        while (patience > 0 && cam.transform.position != targetPos)
        {
            patience--;

            // Each frame covers 30% of the remaining distance, so the gap shrinks to 70% per step,
            // for example 10 units, then 7, then 4.9. Unity's Vector3 inequality uses a small
            // tolerance, so the loop can stop once the camera is close.
            cam.transform.position = Vector3.Lerp(cam.transform.position, targetPos, 0.3f);
            await Task.Yield();

            // The camera or town may be destroyed while this method waits for the next frame, so
            // they are checked again after each yield.
            if (cam == null || cam.transform == null || town == null)
            {
                return;
            }
        }

    }
    public void MoveCameraToTown()
    {
        if (Camera.main != null && town != null)
        {
            LerpToTown(Camera.main, town);
        }
    }

    /// <summary>
    /// Population, logistic level and both labor caps are always returned. The five requirement
    /// counts are 0 unless showRequirements is set.
    /// </summary>
    public void ActivateAndUpdateForTown(
        Town town,
        out int population, 
        out int logisticLevel, 
        out int supplyCap, 
        out int laborContributionCap, 
        out int laborProductionCap, 
        out int mealReqs, 
        out int beverageReqs, 
        out int seasoningReqs, 
        out int sweetReqs, 
        out int cigarReqs)
    {
        gameObject.SetActive(true);
        this.town = town;
        logisticLevel = (int)town.logistics.level;
        population = town.population;
        // The bool result is ignored, so a level missing from the faction table leaves whatever
        // value TryGetValue writes.
        town.ownerFaction.LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS.TryGetValue(logisticLevel, out supplyCap);
        if (town.isCapital)
        {
            // A capital can supply its whole population, which also keeps the capacity label from
            // turning red.
            supplyCap = population;
        }
        laborProductionCap = town.laborProductionCap;
        laborContributionCap = town.laborContributionCap;

        if (townNameLabel)
        {
            townNameLabel.text = town.name;
        }
        if (totalPopulationLabel)
        {
            totalPopulationLabel.text = $"{population}";
        }
        if (capitalImage)
        {
            capitalImage.gameObject.SetActive(town.isCapital);
        }

        if (showLogistics)
        {
            // logistic level
            if (town.logistics.isBlockadedSinceLastUpdate)
            {
                if (logisticLevelLabel)
                {
                    logisticLevelLabel.text = $"<color=#A90000>X";
                }
            }
            else if (logisticLevel == 0)
            {
                if (logisticLevelLabel)
                {
                    logisticLevelLabel.text = $"<color=#8F7300>{logisticLevel}";
                }
            }
            else if (logisticLevel == 4)
            {
                if (logisticLevelLabel)
                {
                    logisticLevelLabel.text = $"{logisticLevel}";
                }
            }
            else
            {
                if (logisticLevelLabel)
                {
                    logisticLevelLabel.text = $"{logisticLevel}";
                }
            }

            // upgrade/downgrade buttons
            // also provide accurate tooltips for up/down grades
            if (town.logistics.IsEligableToChangeTo(logisticLevel + 1))
            {
                town.logistics.HasResourcesToChangeTo(logisticLevel + 1, out int vesselReq, out int wagonReq);
                if (upgradeToolTip)
                {
                    upgradeToolTip.overrideText = (string)new SmartString((FormattableString)$"{-vesselReq:+#;-#;-0} vessels/{-wagonReq:+#;-#;-0} wagons", null, true);
                }
                if (upgradeLogisticLevelButton)
                {
                    upgradeLogisticLevelButton.interactable = true;
                }
            }
            else
            {
                if (upgradeToolTip)
                {
                    upgradeToolTip.overrideText = "-/-";
                }
                if (upgradeLogisticLevelButton)
                {
                    upgradeLogisticLevelButton.interactable = false;
                }
            }

            // The same check for one level down, filling the downgrade toggle and tooltip.
            if (town.logistics.IsEligableToChangeTo(logisticLevel - 1))
            {
                town.logistics.HasResourcesToChangeTo(logisticLevel - 1, out int vesselReq, out int wagonReq);
                if (downgradeToolTip)
                {
                    downgradeToolTip.overrideText = (string)new SmartString((FormattableString)$"{-vesselReq:+#;-#;-0} vessels/{-wagonReq:+#;-#;-0} wagons", null, true);
                }
                if (downgradeLogisticLevelButton)
                {
                    downgradeLogisticLevelButton.interactable = true;
                }
            }
            else
            {
                if (downgradeToolTip)
                {
                    downgradeToolTip.overrideText = "-/-";
                }
                if (downgradeLogisticLevelButton)
                {
                    downgradeLogisticLevelButton.interactable = false;
                }
            }

            // pending change
            int pendingLvl = logisticLevel + town.logistics.pendingLogisticLevelChange;
            // With nothing pending, both toggles are switched off and the label is emptied, so the
            // panel does not keep state from a town shown earlier.
            if (pendingLvl == logisticLevel)
            {
                if (pendingChangeLabel)
                {
                    pendingChangeLabel.text = "";
                }
                if (upgradeLogisticLevelButton)
                {
                    upgradeLogisticLevelButton.isOn = false;
                }
                if (downgradeLogisticLevelButton)
                {
                    downgradeLogisticLevelButton.isOn = false;
                }
            }
            else
            {
                if (pendingLvl > logisticLevel)
                {
                    if (upgradeLogisticLevelButton)
                    {
                        upgradeLogisticLevelButton.isOn = true;
                    }
                }
                else
                {
                    if (downgradeLogisticLevelButton)
                    {
                        downgradeLogisticLevelButton.isOn = true;
                    }
                }

                // The label shows the signed step, such as "(+1)". It turns red, and the tooltip
                // changes, when the town lacks the vessels or wagons for the pending level.
                if (town.logistics.HasResourcesToChangeTo(pendingLvl, out int extraVesselReq, out int extraWagonReq))
                {
                    if (pendingChangeLabel)
                    {
                        pendingChangeLabel.text = $"({pendingLvl - logisticLevel:+#;-#})";
                    }
                    if (pendingChangeTooltip)
                    {
                        pendingChangeTooltip.overrideText = "change next turn".SKTranslateFromString();
                    }
                }
                else
                {
                    if (pendingChangeLabel)
                    {
                        pendingChangeLabel.text = $"<color=#A90000>({pendingLvl - logisticLevel:+#!;-#})";
                    }
                    if (pendingChangeTooltip)
                    {
                        pendingChangeTooltip.overrideText = (string)new SmartString((RawString)"not enough wagons/vessels", null, true);
                    }
                }
            }

            // assigned damn wagons/ships
            if (assignedVesselsCountLabel)
            {
                assignedVesselsCountLabel.text = $"{town.logistics.assigned_vessels}";
            }
            if (assignedWagonsCountLabel)
            {
                assignedWagonsCountLabel.text = $"{town.logistics.assigned_wagons}";
            }

            // pop suppliable capacity
            if (suppliablePopulationCapacityLabel)
            {
                // A non-capital shows its cap followed by "(+)" or "(-)" for the direction of the
                // pending logistic change. The label is red when the cap is below the population.
                suppliablePopulationCapacityLabel.text = town.isCapital
                    ? "<size=80%>max".SKTranslateFromString()
                    : $"{supplyCap}{(town.logistics.pendingLogisticLevelChange > 0 ? "(+)" : town.logistics.pendingLogisticLevelChange < 0 ? "(-)" : "")}";
                suppliablePopulationCapacityLabel.color = supplyCap < population
                    ? MoreColors.warningRed
                    : Color.black;
            }

            if (final_suppliablePopulationLabel)
            {
                // The usable population is the smaller of population and supply cap. For example,
                // population 12 with cap 8 shows 8.
                final_suppliablePopulationLabel.text = $"{Mathf.Min(population, supplyCap)}";
            }

            // produced Labor
            if (producedLaborLabel)
            {
                producedLaborLabel.text = $"{laborProductionCap}";
            }

            if (contributionCapLabel)
            {
                // Same pattern as the supply cap: "max" for a capital, otherwise the cap with a
                // pending-change marker. It is red when the cap is below the labor produced.
                contributionCapLabel.text = town.isCapital
                    ? "<size=80%>max".SKTranslateFromString()
                    : $"{laborContributionCap}{(town.logistics.pendingLogisticLevelChange > 0 ? "(+)" : town.logistics.pendingLogisticLevelChange < 0 ? "(-)" : "")}";
                contributionCapLabel.color = laborContributionCap < laborProductionCap
                    ? MoreColors.warningRed
                    : Color.black;
            }

            if (final_contributedLaborLabel)
            {
                // The labor actually contributed is limited by both caps. For example, 6 produced
                // with a cap of 4 gives 4, shown in red.
                final_contributedLaborLabel.text = $"{Mathf.Min(laborProductionCap, laborContributionCap)}";
                final_contributedLaborLabel.color =
                    laborContributionCap < laborProductionCap
                    ? MoreColors.warningRed
                    : Color.black;
            }
        }

        // harvests
        town.GetHarvests(out Dictionary<ResourceType, Town.ResourceBalance> harvests);
        if (showHarvests)
        {
            if (harvestsToShow.Count > 0)
            {
                // The filtered dictionary replaces the full one, so the later self-sufficiency
                // figure is also computed from only the kept harvests.
                harvests = harvests.Where(x => harvestsToShow.Contains(x.Key)).ToDictionary( x => x.Key, x => x.Value);
            }

            if (harvestUIPool == null)
            {
                harvestUIPool = new goPool<Book_HarvestUI>(harvestUITemplate.gameObject, 3);
            }
            // The pool is cleared before rows are taken, and SetAllActiveAndInactive runs after
            // the loop. Each row receives the whole harvests dictionary along with its own
            // resource key.
            harvestUIPool.Clear();
            foreach (var h in harvests)
            {
                var hUI = harvestUIPool.Get();
                hUI.Set(h.Key, harvests, town);
            }
            harvestUIPool.SetAllActiveAndInactive();
        }

        // town requirements

        mealReqs = 0;
        beverageReqs = 0;
        seasoningReqs = 0;
        sweetReqs = 0;
        cigarReqs = 0;
        if (showRequirements)
        {
            List<ResourceType> allReqs = new List<ResourceType>();

            // Only recruits within the supply cap are counted, because the counter is decremented
            // before each recruit. With a cap of 2, recruits one and two add their requirements
            // and the third triggers the break. A cap of 0 counts none.
            int countTownRecruits = supplyCap;
            foreach (var recruit in town.allRecruits)
            {
                countTownRecruits--;
                if (countTownRecruits < 0)
                {
                    break;
                }
                allReqs.AddRange(recruit.requirements);
            }

            int allReqMeals = allReqs.Count(x => x == GameManager.main.All.mealType);
            int selfSufficiency = Town.GetSelfSufficiency(harvests);
            // Self-sufficiency offsets meal demand, floored at zero. For example, 5 meals with
            // self-sufficiency 3 leaves 2, and with 7 it leaves 0.
            mealReqs = Mathf.Max(allReqMeals - selfSufficiency, 0);

            // Other requirement types are counted as they are, with no offset.
            beverageReqs = allReqs.Count(x => x == GameManager.main.All.beverageType);
            seasoningReqs = allReqs.Count(x => x == GameManager.main.All.seasoningType);
            sweetReqs = allReqs.Count(x => x == GameManager.main.All.sweetType);
            cigarReqs = allReqs.Count(x => x == GameManager.main.All.cigarType);

            if (MealRequirementCountLabel)
            {
                MealRequirementCountLabel.text = $"{mealReqs}";
            }
            if (SelfSufficiencyLevelLabel)
            {
                // The marker here is the reverse of the capacity labels: a pending rise shows
                // "(-)" and a pending drop shows "(+)".
                SelfSufficiencyLevelLabel.text = $"{selfSufficiency}{(town.logistics.pendingLogisticLevelChange > 0 ? "(-)" : town.logistics.pendingLogisticLevelChange < 0 ? "(+)" : "")}";
            }
            if (BeverageRequirementCountLabel)
            {
                BeverageRequirementCountLabel.text = $"{beverageReqs}";
            }
            if (SeasoningRequirementCountLabel)
            {
                SeasoningRequirementCountLabel.text = $"{seasoningReqs}";
            }
            if (SweetsRequirementCountLabel)
            {
                SweetsRequirementCountLabel.text = $"{sweetReqs}";
            }
            if (CigarRequirementCountLabel)
            {
                CigarRequirementCountLabel.text = $"{cigarReqs}";
            }
        }
    }
}
