/*
 * Runs a faction's merchant AI each time Initiate is called: it first tops up merchant regiments,
 * then plans one trade-route step for each eligible merchant regiment. Recruitment compares a
 * population-based target with the regiments that hold a living merchant, assembles parties from
 * towns and falls back to ordering recruitment. Route planning cancels unprofitable routes, sends
 * merchants home at the waypoint limit, and otherwise scans visited cells around the route tip for
 * capitals and extraction sites, picks one, moves there and adds it to the route. Every move or
 * command goes through TestMoveArmy.commandQueue and is awaited, so regiments act strictly one
 * after another. areUnitsSelectable is set in Initiate and read by the movement helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using static Aoiti.AI.AIBehaviourExtensions;
using UnityEngine;
using HarvestMap = System.Collections.Generic.Dictionary<Aoiti.Industry.ResourceType, Aoiti.Maps.Town.ResourceBalance>;


namespace Aoiti.Factions{
[CreateAssetMenu(menuName ="GameCore/AI/Trade Behaviour")]
public class TradeAIBehaviour : AIBehaviour
{
    [Header("Recruitment")]
    public List<RecruitType> merchantRecruitTypes = new List<RecruitType>();
    /// <summary>
    /// Divisor for the merchant target; values below 1 are treated as 1. For example, 25 total pop
    /// gives 25 / 10 = 2 merchants, and 5 pop still gives Mathf.Max(1, 0) = 1.
    /// </summary>
    public int popPerMerchant = 10; // 1 merchant per 10 pop
    /// <summary>
    /// Passed to SetRecruitmentSomewhere when no party could be assembled.
    /// </summary>
    public int minTownPopForRecruit = 3;
    /// <summary>
    /// Regiments whose availableMinActionPoints is below this are skipped for route planning.
    /// </summary>
    public int minAPToAct = 30;

    [Header("Logic Settings")]
    [Tooltip("Range to look for Resources and Consumers around the current route tip.")]
    public int searchRange = 25; // Big range to find RTSd markets
    public int townVicinityRange = 5;
    /// <summary>
    /// A route whose earnings per turn fall below this can be judged not feasible by
    /// IsRouteNotFeasible.
    /// </summary>
    public int averageMinProfitPerTurn = 3;

    [Header("Debug")]
    public bool showDebugLogs = true;
    [Tooltip("Automatically select acting regiments")]
    public bool selectUnitUponCommand=true;

    [Header("Abilities")]
    public AddChangeResourceToChainedTradeRouteActionAbility addToRouteAbility;
    /// <summary>
    /// Issued when IsRouteNotFeasible reports the current route.
    /// </summary>
    public CancelChainedTradeRouteActionAbility cancelRouteAbility;

    /// <summary>
    /// Recomputed on every Initiate, so it is true only while acting for the local player with
    /// selection enabled.
    /// </summary>
    private bool areUnitsSelectable;

    public override async Task Initiate(Faction faction)
    {
        // A null faction gets neither recruitment nor route handling.
        if(faction==null)return;

        areUnitsSelectable=selectUnitUponCommand && GameManager.main.localPlayer==faction;

        // Recruitment runs synchronously and finishes before any route command is awaited.
        HandleRecruitmentAndAssembly(faction);
        await HandleTradeRoutes(faction);
    }

    private void HandleRecruitmentAndAssembly(Faction faction)
    {
        if (merchantRecruitTypes.Count == 0 || !faction.towns.Any()) return;

        // 1. Calculate how many merchants we want
        int totalPop = faction.towns.Sum(t => t.population);
        // The inner Max keeps popPerMerchant at 0 from dividing by zero, and the outer Max keeps
        // at least one merchant wanted.
        int desiredMerchants = Mathf.Max(1, totalPop / Mathf.Max(1, popPerMerchant));

        // 2. Count how many merchants we have currently
        int countMerchants = 0;
        foreach (var reg in Regiment.IterateAllRegiments(faction))
        {
            // A regiment counts once however many living merchant recruits it holds; dead recruits
            // are ignored.
            if (reg.recruits.Any(r => !r.died && merchantRecruitTypes.Contains(r.type)))
            {
                countMerchants++;
            }
        }

        // 3. Determine the deficit
        int deficit = desiredMerchants - countMerchants;

        // Nothing is assembled or recruited when the target is already met.
        if (deficit <= 0) return; // We have enough merchants (or too many)

        // 4. AGGRESSIVELY Assemble "Loose" Merchants
        // We iterate through all our desired types
        foreach (RecruitType type in merchantRecruitTypes)
        {
            // Each type reduces the deficit by what it assembled, so later types only fill the
            // remainder.
            if (deficit <= 0) break;

            // Check if we can actually build this type in our towns (Recruit Capacity)
            if (faction.CountRecruitsInTowns(type) > 0)
            {
                // Create a new regiment, consume recruits from towns, and Add them to the faction
                int createdAmount = faction.AssemblePartiesFromTowns(type, deficit, addGarrisonIfAvailable: true);
                // The amount actually assembled may be less than requested, which leaves a deficit
                // for the recruitment fallback.
                deficit -= createdAmount;
            }
        }

        // 5. Fallback: If we couldn't create enough parties (maybe capacity is full), try setting recruitment
        if (deficit > 0)
        {
            // One recruitment attempt per missing merchant: each pass stops at the first type that
            // can be recruited somewhere, so a deficit of 2 places at most two orders, and passes
            // where no type succeeds place none.
            for(int i=0; i<deficit; i++)
            {
                foreach (RecruitType type in merchantRecruitTypes)
                {
                    if (faction.SetRecruitmentSomewhere(type, minTownPopForRecruit))
                    {
                        // Set recruitment, but don't wait for them to finish (AI loop handles that)
                        break; 
                    }
                }
            }
        }
    }

    private async Task HandleTradeRoutes(Faction faction)
    {
        // 1. Safety Checks
        if (addToRouteAbility == null) return;

        // Only living regiments with the add-to-route ability and enough action points are planned
        // for this turn.
        var merchantsWithAiming = faction.GetRegimentsWithActionAbility(addToRouteAbility)
            .Where(r => r != null && !r.IsDestroyed() && r.availableMinActionPoints >= minAPToAct)
            .ToList();
        
        foreach (var reg in merchantsWithAiming)
        {
            // A regiment still moving keeps its current orders.
            if (reg.IsOnMove()) continue;

            // Find the Merchant Recruit in this regiment that is capable of doing the job
            Recruit merchant = reg.recruits.FirstOrDefault(r => r.allAbilities.Contains(addToRouteAbility));
            // A regiment whose merchant recruit has died is left out of planning.
            if (merchant.died) continue;

            // Get Current Trade Route
            ChainedRoute route = GameManager.main.tradeManager[merchant];
            int currentStops = route?.waypoints.Count ?? 0;

            // --- STRATEGY: "HUB AND SPOKE" ---

            // 1. END OF LINE CHECK
            if (IsRouteNotFeasible(route))
            {
                if (showDebugLogs)
                    AILog(faction, $"<color=orange>[Liquidate] Route to {((currentStops > 0 && route.waypoints.Last().town != null) ? route.waypoints.Last().town.name : "source")} is unprofitable ({route.totalEarnings / Mathf.Max(1, route.runTime)}/turn). Canceling...</color>");

                // Once the cancel command is issued and completed, the regiment is done for this
                // pass; if it cannot be issued, planning continues with the old route.
                if (reg.TryIssueActionCommand(cancelRouteAbility))
                {
                    await AwaitCommandQueue();
                    continue;
                }
            }

            // A full route is not extended; the merchant returns home instead.
            int limit = addToRouteAbility.GetWaypointLimit(merchant);
            if (currentStops >= limit)
            {
                if (showDebugLogs) AILog(faction, "<color=cyan>[Limit Reached] Going Home early.</color>");
                await TryGoHome(faction, reg, merchant);
                continue;
            }

            // 3. DETERMINE SEARCH ORIGIN (The "Forward Base")
            Vector3Int searchCenter = (route != null && currentStops > 0 && route.waypoints.Last().town != null)
                ? route.waypoints.Last().town.locatedCell
                : reg.locatedCell;

            // The last waypoint's resource and town drive Strategy A; both are null when there is
            // no route yet.
            ResourceType lastResource = (route != null && currentStops > 0)
                ? route.waypoints.Last().resource
                : null;
            var lastTown = (route != null && currentStops > 0) ? route.waypoints.Last().town : null;

            // 4. FIND OPPORTUNITIES 
            var producers = GetAvailableProducerTiles(faction, searchCenter,route);

            // Fallback: If no greater production nodes are found near the route tip, look near Home
            if (producers.Count == 0)
            {
                // Searching again around the regiment covers a route tip whose surroundings have
                // nothing left to offer.
                producers = GetAvailableProducerTiles(faction, reg.locatedCell, route);
            }

            // Resources that at least one found producer or capital wants; producers selling one
            // of them are the liquidatable ones.
            var soughtResources=producers.Select(ap=>ap.sought).ToHashSet();
            if (producers.Count == 0)
            {
                if (showDebugLogs) AILog(faction, "<color=yellow>[No Targets] No producers found nearby. Performing Liquidate Trades...</color>");
                await TryGoHome(faction, reg, merchant);
            }
            else
            {
                // 5. EXECUTE STRATEGY

                var liquidatableProducers=producers.Where(p=>soughtResources.Contains(p.sell)).ToList();

                (Vector3Int tile, ResourceType sell, Town producerTown, HarvestMap producerHarvests, ResourceType sought)? target = null;

                // STRATEGY A: NEXT PROFITABLE DISTRIBUTION
                if (lastResource != null)
                {

                    // Prefer producers seeking the last resource,
                    // otherwise producers that don't harvest it,
                    // nearest to the last town first
                    var candidates=liquidatableProducers.Count>0? liquidatableProducers : producers;

                    // Strategy A first looks for a candidate that wants the last resource, nearest
                    // to the last town. Candidates are the liquidatable producers when any exist,
                    // otherwise all producers.
                    if (   candidates.Count > 0 && candidates
                        .Where(c => c.sought == lastResource)
                        .OrderBy(c => Map.GetTileDistance(lastTown.locatedCell,c.tile))
                        .FirstOrNot(out target))
                    {
                        if (showDebugLogs) AILog(faction, $"<color=green>[Hub Hop] Selling {lastResource.name} to nearby producer.</color>");
                    }
                    else if( candidates.Count > 0 && candidates.Where(c => c.producerHarvests!=null && !c.producerHarvests.ContainsKey(lastResource))
                            .OrderBy(c => Map.GetTileDistance(lastTown.locatedCell,c.tile))
                            .FirstOrNot(out target)){
                        // Second choice: the nearest producer whose harvests lack the last
                        // resource. Capital entries carry null harvests, so they never match here.
                        if (showDebugLogs) AILog(faction, $"<color=green>[Buy & Hop] Buying {target.Value.sell.name} and selling {lastResource.name} to nearby producer.</color>");                         
                    }
                }

                
                // STRATEGY B: BUYING PROFITABLE ITEMS
                if(target==null){
                    // Strategy B picks a random liquidatable producer that is not a capital.
                    var nonHeadquartersProducersTargets = liquidatableProducers.Where(x => !x.producerTown.isCapital).ToList();

                    if (nonHeadquartersProducersTargets.Count > 0)
                    {
                        target = nonHeadquartersProducersTargets[UnityEngine.Random.Range(0, nonHeadquartersProducersTargets.Count)];
                        if (showDebugLogs) AILog(faction, $"<color=green>[New Route] Buying ({target.Value.sell.name}) to deliver to nearby producer.</color>");
                    }
                    else if (route != null && route.waypoints.Count > 2)
                    {
                        // A route already longer than two stops with nothing liquidatable left is
                        // closed by heading home.
                        await TryGoHome(faction, reg, merchant);
                        continue;
                    }
                    else
                    {
                        // With a short or empty route, any non-capital producer is accepted at
                        // random.
                        nonHeadquartersProducersTargets = producers.Where(x => !x.producerTown.isCapital).ToList();
                        if (nonHeadquartersProducersTargets.Count > 0)
                        {
                            target = nonHeadquartersProducersTargets[UnityEngine.Random.Range(0, nonHeadquartersProducersTargets.Count)];
                            if (showDebugLogs) AILog(faction, $"<color=green>[New Route] Buying ({target.Value.sell.name}) to deliver to nearby producer.</color>");
                        }
                    }
                }

                // With no target chosen, the regiment stays idle this pass.
                if (target == null) continue;

                // EXECUTE
                await GoToAndAddResource(reg, target.Value.tile);
            }
        }
    }

    /// <summary>
    /// A null route is never cancelled. A route is judged not feasible only with more than one
    /// stop, a runtime over twice its stop count, and either a negative last net result or low
    /// earnings per turn. For example, 3 stops, runTime 10 (over 6) and totalEarnings 20 give 2 per
    /// turn, which is below a minimum of 3, so the route is cancelled.
    /// </summary>
    private bool IsRouteNotFeasible(ChainedRoute route){
        if(route==null)return false;
        int currentStops = route?.waypoints.Count ?? 0;
        float profitPerTurn=(float)route.totalEarnings/ Mathf.Max(1,(float)route.runTime);

        return currentStops>1 && route.runTime>2*currentStops && (route.netEarningsLastUpdate<0 || profitPerTurn<averageMinProfitPerTurn);
    }

    /// <summary>
    /// Already standing on a cell owned by the faction counts as home and ends the call. Otherwise
    /// the merchant heads to the nearest non-capital town by tile distance; with no such town,
    /// nothing happens.
    /// </summary>
    private async Task TryGoHome(Faction faction, Regiment reg, Recruit merchant)
    {
        // Don't go home if already there
        if (Map.main.GetCellOwnerFaction(reg.locatedCell) == faction)
        {
            if (showDebugLogs) AILog(faction, "<color=white>[Wait at Home]</color>");
            return;
        }

        // Find nearest non-capital town
        Town home = faction.towns.Where(t=>!t.isCapital).OrderBy(t => Map.GetTileDistance(reg.locatedCell, t.locatedCell)).FirstOrDefault();
        
        if (home != null)
        {
            if (showDebugLogs) AILog(faction, "<color=cyan>[Going Home]</color>");
            
            // If the nearest reachable cell is the current one, no move is issued.
            Vector3Int targetCell = reg.FindReachableTargetCell(home.locatedCell);
            if (reg.locatedCell != targetCell)
            {
                MoveCommand command = new MoveCommand(reg, targetCell);
                if(areUnitsSelectable)
                    TestMoveArmy.main.selectedRegiment = reg;

                // Awaiting the queue makes the move finish before the next regiment is planned.
                TestMoveArmy.commandQueue.Enqueue(command);
                await AwaitCommandQueue();
            }
        }
    }

    // Returns sought resource but not produced as well
    private List<(Vector3Int tile, ResourceType sell, Town producerTown, HarvestMap producerHarvests, ResourceType sought)> GetAvailableProducerTiles(Faction faction, Vector3Int center, ChainedRoute route)
    {
        // Each entry holds the cell, the resource in its sell slot, the owning town, that town's
        // harvests (null for capitals) and the resource in its sought slot.
        var results = new List<(Vector3Int tile, ResourceType sell, Town producerTown, HarvestMap producerHarvests, ResourceType sought)>();
        MapPerception map = faction.perceptedMap;

        // Without a perceived map or a visible resource map, nothing is found.
        if (map == null || map.visibleResourceMap == null) return results;

        // Per-town caches of the sought resource and the harvests.
        var producedResources = new Dictionary<Town, ResourceType>();
        // Harvests and sought resource are cached per town, so towns covering many cells are
        // evaluated once.
        var producerHarvests = new Dictionary<Town, HarvestMap>();

        // --- 1. FORWARD OPPORTUNITIES ---
        foreach (Vector3Int cell in map.visitedMap)
        {
            // Only cells the faction has visited and that lie within searchRange of the centre are
            // scanned.
            if (Map.GetTileDistance(center, cell) > searchRange) continue;
            if (!Map.main.IsWithinMap(cell)) continue;

            var ownerTown = Map.main.GetCellOwnerTown(cell);
            if (ownerTown == null) continue;

            // Towns already on the route are skipped, so this search never offers a second stop in
            // the same town.
            bool isAlreadyScheduled = route != null && route.waypoints.Any(w => w.town == ownerTown);
            if (isAlreadyScheduled) {
                continue;
            }

            // Towns of factions at war with, or boycotted by, this faction are excluded; the
            // faction's own towns never are.
            if (IsBoycotting(faction, ownerTown.ownerFaction))
                continue;

            // A. Check for Town Consumers
            if (ownerTown.isCapital)
            {
                var f=ownerTown.ownerFaction;
                // Capital cells fill the sell slot with the first demand that has a positive value
                // and the sought slot with the first that has a negative value. When nothing
                // matches, FirstOrDefault yields a null key.
                ResourceType soughtRt=f.tradeOffersDemands.FirstOrDefault(t=>t.Value>0).Key;
                ResourceType producedRt=f.tradeOffersDemands.FirstOrDefault(t=>t.Value<0).Key;
                results.Add((cell, soughtRt, ownerTown, null, producedRt));
            }
            // B. Check for Production (Resources)
            // BLOCK: Don't load up resources from a disconnected node (where merchant cannot reach)
            else if (Map.main.GetResourceAt(cell, map, out ResourceType rType, out resourceTile _) && Map.main.IsTileConnected(cell))
            {
                HarvestMap ownerHarvests=null;
                if(!producerHarvests.TryGetValue(ownerTown, out ownerHarvests)){
                    ownerTown.GetHarvests(out ownerHarvests);
                    producerHarvests[ownerTown]=ownerHarvests;
                }

                ResourceType townSeeking;
                if(!producedResources.TryGetValue(ownerTown, out townSeeking)){
                    ownerTown.GetHarvests(out ownerHarvests);
                    townSeeking=ownerTown.GetSoughtResource(ownerHarvests);
                    producedResources[ownerTown]=townSeeking;
                }

                var extractionSite = Map.main.GetImprovementTile<extractionSiteTile>(cell);
                // The cell is listed only when an extraction site there collects that resource.
                if (extractionSite != null && extractionSite.pastureCollections.ContainsKey(rType))
                {
                    results.Add((cell, rType, ownerTown, ownerHarvests, townSeeking));
                }
            }
        }

        return results;
    }

    private bool IsBoycotting(Faction me, Faction other)
    {
        // A faction never boycotts itself, even before the war and boycott checks.
        if (me == other) return false;

        // 1. War (Obviously don't trade with enemies)
        if (Relation.AreAtWar(me, other)) return true;

        // 2. Boycott (We are boycotting THEM)
        if (Relation.Boycoting(me, other)) return true;

        return false; // Perfectly Valid Market
    }

    private async Task GoToAndAddResource(Regiment reg, Vector3Int targetTile)
    {
        // When the target tile cannot take a move, the nearest reachable cell is used instead.
        if (reg.locatedCell != targetTile)
        {
            var cell=targetTile;
            if(!MoveCommand.IsAvailable(reg, targetTile))
                cell = reg.FindReachableTargetCell(targetTile);

            if (cell != reg.locatedCell)
            {
                MoveCommand move = new MoveCommand(reg, cell);
                if(areUnitsSelectable)
                    TestMoveArmy.main.selectedRegiment = reg;

                TestMoveArmy.commandQueue.Enqueue(move);
                await AwaitCommandQueue();
            }
        }

        // The resource is only added when the regiment actually stands on the target tile; ending
        // on a substitute cell adds nothing in this call.
        if (targetTile == reg.locatedCell && reg.TryIssueActionCommand(addToRouteAbility))
        {
            if (showDebugLogs) AILog(reg.party.faction, "<color=yellow>[Trade] Added resource to chained trade route!</color>");
            await AwaitCommandQueue();
        }
    }
}
}
