/*
 * Prospecting ability: a scout searches its current cell for resource types from a configured
 * list, and if none is there it searches an area widened step by step around it, adding a small
 * amount of the first accepted find to the faction's warehouse. GetCommand and the command's
 * execution both call CanPerform, so the conditions are checked when the command is offered and
 * again when it runs. After any search, every discoverable type is recorded as seen at the current
 * cell, which is what CanPerform's last check looks for. Every recruit of the regiment pays the AP
 * cost, and only a find on the scout's own cell counts as success.
 */
using Aoiti.Extensions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;

using PrivaDex;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;


[CreateAssetMenu(menuName = "GameCore/Abilities/Scout related/new Prospecting Aa.")]
public class ProspectingActionAbility : ActionAbility
{
    [SerializeField] public bool searchOnlyLand = true;
    /// <summary>
    /// Checked in CanPerform: when true, a scout standing on a non-land cell cannot prospect.
    /// </summary>
    [SerializeField] public bool searchOnlyOnLand = true;
    [SerializeField] public int AP_Cost;
    /// <summary>
    /// Number of times the search area is widened after the scout's own cell. The loop runs ranges
    /// 0 through this value inclusive, and the range at which a hit occurs becomes the distance in
    /// the reward formula.
    /// </summary>
    [SerializeField] public int scrapingRange;
    [SerializeField] public float baseDiscovery;
    [SerializeField] public List<ResourceType> discoverableResourceTypes;
    /// <summary>
    /// When true, a cell whose resource the faction already perceives is passed over during the
    /// area search.
    /// </summary>
    [SerializeField] public bool resourceMustBeUndiscoveredForScraping;
    /// <summary>
    /// When true, each widening also adds the neighbours of every river cell in the area, so the
    /// search reaches further along rivers.
    /// </summary>
    [SerializeField] public bool expandOnRiver;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, AP_Cost, 0, 0f, false, false);
    }

    /// <summary>
    /// reqs is always default here, and prob is 1 or 0 depending only on CanPerform.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failreason, out Requirements reqs, out float prob)
    {
        reqs = default;

        if (CanPerform(recruit, out ResourceType localResource, out failreason))
        {
            command = new ProspectCommand(recruit, this);
            prob = 1;

            return true;
        }

        command = null;
        prob = 0;

        return false;
    }

    /// <summary>
    /// All checks run in sequence and each failing one overwrites failreason, so the message shown
    /// comes from the last failed check. The result is true only when none failed. resourceType is
    /// what the faction's perceived map shows at the scout's cell, and any non-null value blocks
    /// prospecting.
    /// </summary>
    public bool CanPerform(Recruit recruit, out ResourceType resourceType, out SmartString failreason)
    {
        resourceType = Map.main.GetResourceAt(recruit.regiment.locatedCell, recruit.regiment.party.faction.perceptedMap);
        failreason = null;


        if (recruit.remainingActionPoints < AP_Cost)
        {
            failreason = FailReason.NotEnoughAP;
        }

        if (resourceType != null)
        {
            failreason = "Already discovered".SKTranslateFromString();
        }
        if (searchOnlyOnLand && Map.main.IsLand(recruit.regiment.locatedCell) == false)
        {
            failreason = "Cannot discover on sea".SKTranslateFromString();
        }
        Vector3Int cell = recruit.regiment.locatedCell;

        // Fails when the cell already has a visible-resource entry that contains every
        // discoverable type. With an empty discoverableResourceTypes list, All is true, so any
        // existing entry fails this check.
        if (recruit.faction.perceptedMap.visibleResourceMap.TryGetValue(cell, out var discoveredResources) && discoverableResourceTypes.All(x => recruit.faction.perceptedMap.visibleResourceMap[cell].Contains(x)))
        {
            failreason = new SmartString("No undiscovered resource here");
        }




        return failreason == null;
    }


    public class ProspectCommand : Command
    {
        Recruit recruit;
        ProspectingActionAbility ability;

        /// <summary>
        /// Only the distance is used. ceil(3 / (distance + 1)) gives 3 at distance 0, 2 at distance
        /// 1 (1.5 rounded up), and 1 at distance 2 or any greater distance, so the result is never
        /// less than 1.
        /// </summary>
        public int CalculateTraceDiscovery(float baseDiscovery, int distanceToResource, IEnumerable<Recruit> recruits)
        {
            return Mathf.CeilToInt(3f / (distanceToResource + 1));
        }

        public ProspectCommand(Recruit recruit, ProspectingActionAbility a)
        {
            this.recruit = recruit;
            ability = a;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            bool resourceFoundInThisTile = false;
            // Looked up without the faction's perceived map, so this can be a resource the faction
            // does not know about yet, unlike the lookup inside CanPerform.
            ResourceType localResource = Map.main.GetResourceAt(recruit.regiment.locatedCell);

            // Conditions are checked again at execution time, because they may have changed after
            // the command was created.
            if (ability.CanPerform(recruit, out ResourceType localDiscovered, out var failreason) == false)
            {
                return CommandState.Failed;
            }

            if (ability.animation != RecruitAction.none)
            {
                recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange(), setAnimatorAction: true);
            }

            resourceFoundInThisTile = ability.discoverableResourceTypes.Contains(localResource);
            bool onWayAnySearch = false;

            if (resourceFoundInThisTile)
            {
                int localDiscoveredAmount = CalculateRewardAndAddToWarehouse(0, localResource);

                EventReporter.ReportMessage(Color.white, recruit.faction, (string)new SmartString($"{localResource.name} is found! {localDiscoveredAmount} {localResource.name} is added to warehouse!"), logIt: false, isPublic: true, because: $"", eventSprite: "magnifier", sendToEnemy: true);
                EventReporter.LogPersonalHistory(recruit, (string)new SmartString($"{localResource.name} is found near {Map.main.GetCellOwnerTown(recruit.regiment.locatedCell)?.name ?? "nowhere"} "));


                for (int i = 0; i < localDiscoveredAmount; i++)
                {
                    EventReporter.FloatingSprite(localResource.sprite, recruit.cell, offset: new Vector3(0, 1, 0), delay: i * 250);
                }
            }
            else
            {
                // Reached only when the scout's own cell holds no discoverable type. Range 0 scans
                // just this cell and finds nothing, so matches can only appear after the first
                // widening.
                List<Vector3Int> scrapeArea = new List<Vector3Int>() { recruit.regiment.locatedCell };

                for (int range = 0; range <= ability.scrapingRange; range++)
                {
                    // FirstOrNot takes the first cell in list order that holds a discoverable
                    // resource. A cell rejected by the check below is not excluded, and the search
                    // simply continues at the next range.
                    if (scrapeArea.FirstOrNot(x => ability.discoverableResourceTypes.Contains(Map.main.GetResourceAt(x)), out var nearestCell))
                    {

                        ResourceType nearestRes = Map.main.GetResourceAt(nearestCell);
                        var city = Map.main.GetCellOwnerTown(recruit.regiment.locatedCell);

                        if (ability.resourceMustBeUndiscoveredForScraping == false || Map.main.GetResourceAt(nearestCell, recruit.regiment.party.faction.perceptedMap) == null)
                        {
                            // A reward is paid only if the scout's own cell does not already list
                            // this resource type as seen; otherwise only the trace message is
                            // reported. Example: a hit at range 1 adds ceil(3/2) = 2 units and
                            // shows two floating sprites 250 ms apart.
                            if (!recruit.faction.perceptedMap.visibleResourceMap.ContainsKey(recruit.cell) || !recruit.faction.perceptedMap.visibleResourceMap[recruit.cell].Contains(nearestRes))
                            {
                                int localDiscoveredAmount = CalculateRewardAndAddToWarehouse(range, nearestRes);
                                for (int i = 0; i < localDiscoveredAmount; i++)
                                {
                                    EventReporter.FloatingSprite(nearestRes.sprite, recruit.cell, offset: new Vector3(0, 1, 0), delay: i * 250);
                                }


                                EventReporter.ReportMessage(Color.white, recruit.faction, (string)new SmartString($"You have discovered traces of {nearestRes.name}. {localDiscoveredAmount} {nearestRes.name} is added to your warehouse."), logIt: false, isPublic: true, because: $"", eventSprite: "magnifier", sendToEnemy: true);
                            }
                            else
                            {
                                EventReporter.ReportMessage(Color.white, recruit.faction, (string)new SmartString($"You have discovered traces of {nearestRes.name}."), logIt: false, isPublic: true, because: $"", eventSprite: "magnifier", sendToEnemy: true);

                            }
                            // Breaking here ends the search at the first accepted hit, so at most
                            // one trace is reported and rewarded per command.
                            onWayAnySearch = true;
                            break;
                        }

                    }

                    scrapeArea = scrapeArea.Expand(1).ToList();

                    //add river neighbours to scrape area
                    if (ability.expandOnRiver)
                    {
                        // Iterates over a copy because the lambda appends to scrapeArea itself.
                        // Cells added this way can repeat cells already in the list.
                        scrapeArea.ToList().ForEach(x =>
                        {
                            if (Map.main.GetRiverTile(x))
                            {
                                scrapeArea.AddRange(x.Neighbours(true, false));
                            }
                        });
                    }
                }
            }

            // Runs whether or not anything was found, marking every discoverable type as seen at
            // this cell.
            recruit.regiment.party.faction.perceptedMap.visibleResourceMap.AddRange(recruit.regiment.locatedCell, ability.discoverableResourceTypes);

            if (!resourceFoundInThisTile && !onWayAnySearch)
            {
                EventReporter.ReportMessage(Color.white, recruit.faction, (string)new SmartString($"Nothing is found here."), logIt: false, isPublic: true, because: $"", eventSprite: "magnifier", sendToEnemy: true);
            }

            //effects

            foreach (var item in recruit.regiment.recruits)
            {
                // Every recruit of the regiment pays AP_Cost, not just the scout, and this runs
                // even when nothing was found.
                item.remainingActionPoints -= ability.AP_Cost;
            }
            recruit.animationController.Animate(ability.animation, recruit.cell, setAnimatorAction: true);
            await Task.Yield();
            Map.main.UpdateMapView(GameManager.main.localPlayer.perceptedMap);

            // Trace finds still add to the warehouse but return Failed and grant no experience;
            // only a find on the scout's own cell succeeds.
            if (resourceFoundInThisTile)
            {
                recruit.experience += ability.experienceOnSuccess;

                return CommandState.Succesful;
            }

            return CommandState.Failed;
        }

        private int CalculateRewardAndAddToWarehouse(int lookRange, ResourceType nearestRes)
        {
            int localDiscoveredAmount = CalculateTraceDiscovery(ability.baseDiscovery, lookRange, recruit.regiment.recruits);

            recruit.regiment.party.faction.warehouse[nearestRes] += localDiscoveredAmount;
            return localDiscoveredAmount;
        }
    }
}
