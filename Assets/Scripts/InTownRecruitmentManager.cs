/*
 * Rebuilds every frame the recruitment list for the town selected in TestMoveArmy, but only when
 * the local player owns that town. Start clones one header toggle for each configured building
 * type and creates a button pool from a template. Update then calls ShowAllButtons. ShowAllButtons
 * clears the pool, places headers and buttons in order using a running sibling index, and finally
 * deactivates everything left in pooledObjects. Buttons are grouped under base, capital and
 * per-building headers, and each group is filled only while its header toggle is on.
 */
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.UI;
using EasyButtons;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public class InTownRecruitmentManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Start; later instances leave it unchanged.
    /// </summary>
    public static InTownRecruitmentManager main;

    [SerializeField] InTownRecruitmentButton TemplateButton;
    [SerializeField] Aoiti.goPool<InTownRecruitmentButton> buttonPool;
    [SerializeField] InTownBuildingToggle headerToggleTemplate;
    [SerializeField] List<BuildingType> buildingTypes;
    [SerializeField] SerializableDictionary<BuildingType, InTownBuildingToggle> buildingToHeader;
    [SerializeField] Toggle headerForBaseRecruitments;
    [SerializeField] Toggle headerForCapitalRecruitments;
    [SerializeField] Image headerForAssembly;

    [SerializeField] Color normalFontColor;
    [SerializeField] Color unavailableFontColor;

    [Header("Assembly button")]
    public Button assemblyButton;

    void Start()
    {
        if (main == null)
            main = this;
        // The pool is built at runtime from TemplateButton and replaces any serialized value.
        buttonPool = new Aoiti.goPool<InTownRecruitmentButton>(TemplateButton.gameObject, 1);
        foreach (var b in buildingTypes)
        {
            // Each header is cloned under the template's parent, so it joins the same layout. It
            // starts switched on.
            var c = Instantiate(headerToggleTemplate, headerToggleTemplate.transform.parent);
            c.gameObject.SetActive(true);
            c.isOn = true;
            c.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = b.name;
            buildingToHeader.Add(b, c);
            c.buildingType = b;
        }
        // The templates are hidden after cloning so that they serve only as sources for copies.
        TemplateButton.gameObject.SetActive(false);
        headerToggleTemplate.gameObject.SetActive(false);
    }

    private void Update()
    {
        // Rebuilding every frame keeps the list in step with resources, wealth and town recruits
        // without needing change events.
        ShowAllButtons();
    }

    
    public void ShowAllButtons()
    {
        // The base header always comes first. siblingIdx starts at 1 so that the first button
        // lands right after it. Each element placed afterwards takes the next index and advances
        // it.
        headerForBaseRecruitments.transform.SetAsFirstSibling();
        int siblingIdx = 1;
        buttonPool.Clear();

        if (TestMoveArmy.main.selectedTown == null)
        {
            HideHeaders();
        }
        else
        {
            Town selectedTown = TestMoveArmy.main.selectedTown;
            Faction playerFaction = GameManager.main?.localPlayer;
            Faction selectedTownOwner = selectedTown.ownerFaction;
            // Towns with no owner, or owned by another faction, show no headers and no buttons.
            if (selectedTownOwner == null || selectedTownOwner != playerFaction)
            {
                HideHeaders();
            }
            else
            {
                AvailResources resourceAvailForRecruitment = new AvailResources(selectedTownOwner);
                // The inputs of the queued recruitment are added back, one per occurrence.
                // Example: queued inputs [Wood, Wood] add 2 to Wood. Every option, including the
                // queued one, is then judged as if the queue had been cancelled.
                if (selectedTown.queuedRecruitment != null)
                {
                    foreach (var r in selectedTown.queuedRecruitment.inputs)
                        resourceAvailForRecruitment[r] += 1;
                }
                Recruit[] townRecruits = selectedTown.allRecruits;

                headerForBaseRecruitments.gameObject.SetActive(true);
                if (headerForBaseRecruitments.isOn)
                    (siblingIdx) = ShowRecruitmentButtons(siblingIdx, selectedTown, townRecruits, resourceAvailForRecruitment, selectedTownOwner, selectedTownOwner.townRecruitments);

                if (selectedTown.isCapital && selectedTownOwner.capitalRecruitments != null)
                {
                    // The capital group appears only for capital towns whose faction defines
                    // capital recruitments.
                    headerForCapitalRecruitments.transform.SetSiblingIndex(siblingIdx++);
                    headerForCapitalRecruitments.gameObject.SetActive(true);
                    if (headerForCapitalRecruitments.isOn)
                        (siblingIdx) = ShowRecruitmentButtons(siblingIdx, selectedTown, townRecruits, resourceAvailForRecruitment, selectedTownOwner, selectedTownOwner.capitalRecruitments);
                }
                else
                    headerForCapitalRecruitments.gameObject.SetActive(false);

                foreach (var bt in buildingToHeader)
                {
                    // Headers for building types the town lacks are hidden. A header for a
                    // building the town has is shown even when the faction has no recruitments for
                    // it.
                    if (!selectedTown.buildings.Contains(bt.Key))
                    {
                        buildingToHeader[bt.Key].gameObject.SetActive(false);
                        continue;
                    }
                    var toggle = buildingToHeader[bt.Key];
                    toggle.gameObject.SetActive(true);
                    toggle.transform.SetSiblingIndex(siblingIdx++);
                    toggle.selectedTown = selectedTown;
                    if (toggle.isOn && selectedTownOwner.building_dependent_recruitments.TryGetValue(bt.Key, out var recs))
                        (siblingIdx) = ShowRecruitmentButtons(siblingIdx, selectedTown, townRecruits, resourceAvailForRecruitment, selectedTownOwner, recs);
                }
            }
        }

        // Any button still in pooledObjects at this point is hidden, and its recruitment reference
        // is cleared.
        foreach (InTownRecruitmentButton g in buttonPool.pooledObjects)
        {
            g.gameObject.SetActive(false);
            g.recruitment = null;
        }
        assemblyButton.transform.SetSiblingIndex(-1);
    }

    private void HideHeaders()
    {
        headerForBaseRecruitments.gameObject.SetActive(false);
        headerForCapitalRecruitments.gameObject.SetActive(false);
        foreach (var bt in buildingToHeader)
        {
            buildingToHeader[bt.Key].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Display-ready copy of a Recruitment: the inputs are collapsed into resource/count pairs and
    /// kept alongside the input and output recruit types and the gold cost.
    /// </summary>
    public struct Shorthand_Recruitment
    {
        public RecruitType inputRec;
        public List<KeyValuePair<Aoiti.Industry.ResourceType, int>> inputResources;
        public RecruitType outputRec;
        public int goldcost;
        public Recruitment recruitment;

        public Shorthand_Recruitment(Recruitment recruitment)
        {
            // Each distinct input is paired with how often it occurs. Example: inputs [Iron, Wood,
            // Iron] give (Iron,2) and (Wood,1), in the order the HashSet enumerates them.
            inputResources = recruitment.inputs.ToHashSet().Select(x => new KeyValuePair<Aoiti.Industry.ResourceType, int>(x, recruitment.inputs.Count(y => y == x))).ToList();
            inputRec = recruitment.inputRecruitType;
            outputRec = recruitment.outputRecruitType;
            goldcost = recruitment.cost;
            this.recruitment = recruitment;
        }

        public override string ToString()
        {
            string resourcesCostString = string.Join(" ", inputResources.Select(x => string.Format("{0} <sprite name={1}>", x.Value, x.Key?.name)));
            return string.Format("{0} {1} <sprite name=coin>",
                resourcesCostString,
                goldcost);
        }
    }


    /// <summary>
    /// Does nothing when no town is selected or the selected town is not the local player's.
    /// Passing null clears the queue.
    /// </summary>
    public static void SetRecruitment(Recruitment recruitment)
    {
        Town selectedTown = TestMoveArmy.main?.selectedTown;
        if (selectedTown != null && selectedTown.ownerFaction == GameManager.main.localPlayer)
            selectedTown.queuedRecruitment = recruitment;
    }

    /// <returns>the new sibling Index</returns>
    private int ShowRecruitmentButtons(int _siblingIdx, Town town, Recruit[] townRecruits, AvailResources resourceAvailForRecruitment, Faction faction, IEnumerable<Recruitment> potentialRecruitments)
    {
        // b is filled by buttonPool.Get once for each recruitment shown.
        InTownRecruitmentButton b = null;
        foreach (Recruitment recruitment in potentialRecruitments)
        {
            if (recruitment == null)
                continue;
            /// CHECKS
            RecruitType missingRecruit = null;
            List<Aoiti.Industry.ResourceType> missingResources = new List<Aoiti.Industry.ResourceType>();
            int missingWealth = 0;
            // MISSING RECRUIT?
            bool containsNecessaryRecruit = false;
            // Any recruit of the required type in the town satisfies this check. Nothing is set
            // aside, so several options can count on the same recruit.
            foreach (Recruit r in townRecruits)
            {
                if (r.type == recruitment.inputRecruitType)
                {
                    containsNecessaryRecruit = true;
                    break;
                }
            }
            if (!containsNecessaryRecruit)
                missingRecruit = recruitment.inputRecruitType;

            bool hasResources = true;
            var processedData = new Shorthand_Recruitment(recruitment);
            if (recruitment.inputs != null)
            {
                // MISSING RESOURCE?
                foreach (var keyValue in processedData.inputResources)
                {
                    int amount = keyValue.Value;
                    Aoiti.Industry.ResourceType resourceType = keyValue.Key;
                    // Each resource type is compared against the pooled totals. Because
                    // inputResources has distinct keys, each lacking type is recorded once.
                    if (resourceAvailForRecruitment[resourceType] < amount)
                    {
                        hasResources = false;
                        missingResources.Add(resourceType);
                    }
                }
            }

            // MISSING WEALTH?
            bool hasWealth = true;
            // missingWealth is the shortfall. Example: cost 120 with wealth 80 gives 40.
            if (faction.wealth < recruitment.cost)
            {
                hasWealth = false;
                missingWealth = recruitment.cost - faction.wealth;
            }

            bool available = hasResources && containsNecessaryRecruit && hasWealth;
            /// BUTTON
            buttonPool.Get(ref b);
            // override the availability of the queued recruitment
            if (recruitment == town.queuedRecruitment)
                available = true;
            // Only the town's queued recruitment is passed as on, so at most one button shows as
            // checked.
            b.Setup(processedData, available, recruitment == town.queuedRecruitment, missingResources, missingRecruit, missingWealth);
            b.gameObject.SetActive(true);
            // Buttons follow their header in the running order, and the advanced index is returned
            // for the next header.
            b.transform.SetSiblingIndex(_siblingIdx++);
        }
        return _siblingIdx;
    }
}
