/*
 * Represents a town as a Unity component. It keeps a static map from cell to town, derives
 * population, labor, consumption and harvest figures from its child Recruit components, and
 * decides how residents react when enemies come near. Recruits are re-read from the hierarchy on
 * every access rather than stored. Non-capital caps come from tables on the owner faction, indexed
 * by the logistics route level; the capital bypasses those caps. Start registers the town and
 * rebuilds its LogisticRoute, and OnDestroy detaches trade routes, the map improvement and the
 * registry entry.
 */
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Quests;
using Aoiti.Traits;
using static Aoiti.Traits.ResistancePassiveAbility;
using Aoiti.UI;
using EasyButtons;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Maps
{

    /// <summary>
    /// Unity allows only one Town per GameObject. The IScoreContributor requirement is met by a
    /// fixed scoreContribution.
    /// </summary>
    [DisallowMultipleComponent]
    public class Town : MonoBehaviour, IScoreContributor {
        TownDetailsDrawer _detailsDrawer;
        /// <summary>
        /// The drawer is found among children on first use and then cached. While none exists, the
        /// lookup repeats on every access.
        /// </summary>
        public TownDetailsDrawer detailsDrawer {
            get {
                if (_detailsDrawer == null) {
                    _detailsDrawer = GetComponentInChildren<TownDetailsDrawer>();
                }
                return _detailsDrawer;
            }
        }

        [SerializeField]
        string _name;
        /// <summary>
        /// The getter reads the GameObject's name, not _name. The setter writes both, so Start
        /// later sees a non-empty _name and keeps them in step.
        /// </summary>
        public string name {
            get => gameObject.name;
            set {
                _name = value;
                gameObject.name = value;
            }
        }

        /// <summary>
        /// Needs ownerFaction to be set. The town is the capital exactly when its faction points
        /// CapitalTown at it.
        /// </summary>
        public bool isCapital => ownerFaction.CapitalTown == this;

        /// <summary>
        /// ReplaceRecruitmentIfReplaced checks this flag and leaves the queued recruitment alone on
        /// a town flagged this way.
        /// </summary>
        public bool markedForDestruction = false; //in case of re-assembly regimens
        /// <summary>
        /// allRecruits reuses these buffers instead of allocating on every read. The array it
        /// returns is the shared buffer, so a later read with the same count overwrites what an
        /// earlier caller still holds.
        /// </summary>
        List<Recruit> _recruitScratchPad = new List<Recruit>();
        Recruit[] _copyBuffer = new Recruit[] { };
        /// <summary>
        /// Grid cell of the town and its key in allTowns. After creation, only RelocateToCell moves
        /// it.
        /// </summary>
        [SerializeField]
        Vector3Int cell;
        public Vector3Int locatedCell => cell;
        public List<BuildingType> buildings = new List<BuildingType>();
        public int buildingCap = 4;
        /// <summary>
        /// Rescans the children on each read and counts only recruits whose type is town
        /// population.
        /// </summary>
        public int population => allRecruits.Where(x => x.type.isTownPop).Count();
        public Recruit[] allRecruits {
            get {
                // Dead recruits are dropped after the scan. The copy buffer is reallocated only
                // when the count changes: with 5 living recruits the old 5-slot array is refilled,
                // and after one dies a new 4-slot array is made.
                this.GetComponentsInImmediateChildren(true, _recruitScratchPad);
                _recruitScratchPad.RemoveAll(r => r.died);

                if (_copyBuffer.Length != _recruitScratchPad.Count) {
                    _copyBuffer = new Recruit[_recruitScratchPad.Count];
                }
                _recruitScratchPad.CopyTo(_copyBuffer);
                return _copyBuffer;
            }
        }
        public List<DeadRecruit> deadRecruits => this.GetComponentsInImmediateChildren<DeadRecruit>(true);
        [SerializeField]
        Recruitment _queuedRecruitment;
        /// <summary>
        /// Null clears the queue. Any recruitment not currently yielded by GetAvailableRecruitments
        /// is ignored without error.
        /// </summary>
        public Recruitment queuedRecruitment {
            get => _queuedRecruitment;
            set {
                if (value == null || GetAvailableRecruitments().Contains(value)) {
                    _queuedRecruitment = value;
                }
            }
        }
        /// <summary>
        /// A lazy iterator, so the owner faction and buildings are read when enumeration starts,
        /// not at the call. It yields the faction's town recruitments, then capital-only ones if
        /// this is the capital, then each building's list. Nulls are skipped, but duplicates are
        /// not: a recruitment in two lists, or a building listed twice, is yielded more than once.
        /// </summary>
        public IEnumerable<Recruitment> GetAvailableRecruitments() {
            var faction = ownerFaction;
            if (faction != null) {
                // Because enumeration is deferred, this check also covers a town destroyed between
                // the call and the first MoveNext.
                if (this == null) { //town destroyed?
                    yield break;
                }

                if (faction.townRecruitments != null) {
                    foreach (var item in faction.townRecruitments) {
                        if (item != null) {
                            yield return item;
                        }
                    }
                }
                if (isCapital) {
                    if (faction.capitalRecruitments != null) {
                        foreach (var item in faction.capitalRecruitments) {
                            if (item != null) {
                                yield return item;
                            }
                        }
                    }
                }
                if (faction.building_dependent_recruitments != null && buildings != null) {
                    foreach (var buildingType in buildings) {
                        if (faction.building_dependent_recruitments.TryGetValue(buildingType, out var recList) && recList != null) {
                            foreach (var item in recList) {
                                if (item != null) {
                                    yield return item;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needed for compatibility with Organised Tradition Trees Mod
        /// </summary>
        /// <param name="newRecruitment"></param>
        /// <param name="replacedRecruitments"></param>
        public void ReplaceRecruitmentIfReplaced(Recruitment newRecruitment, List<Recruitment> replacedRecruitments) {
            // Nothing changes unless the queued recruitment is among the replaced ones and differs
            // from the new one.
            if (replacedRecruitments == null ||
                queuedRecruitment == null ||
                !replacedRecruitments.Contains(queuedRecruitment) ||
                newRecruitment == null ||
                queuedRecruitment == newRecruitment) {
                return;
            }

            if (markedForDestruction) return;

            // If the queued recruitment is still offered through another list, it stays. Otherwise
            // the new one is queued if offered, else the queue is cleared. The setter repeats the
            // availability check.
            var availableSet = GetAvailableRecruitments().ToHashSet();
            if (availableSet.Contains(queuedRecruitment)) return;

            queuedRecruitment = availableSet.Contains(newRecruitment) ? newRecruitment : null;
        }

        /// <summary>
        /// Names of every town in the static registry. Equal names collapse into one entry.
        /// </summary>
        public static HashSet<string> GetAllWorldNames() => allTowns.Select(x => x.Value.name).ToHashSet();

        /// <summary>
        /// The capital's cap is its full labor, and a blockaded town's cap is 0. Any other town
        /// gets the table value for its logistic level, however much labor it actually has.
        /// </summary>
        public int laborContributionCap {
            get {
                if (isCapital) {
                    return allRecruits.Sum(x => x.labor);
                }
                if (logistics.isBlockadedSinceLastUpdate) {
                    return 0;
                }
                return ownerFaction.LOGISTIC_LEVEL_TO_LABOR_CONTRIBUTION[logistics.level];
            }
        }
        /// <summary>
        /// Total labor of all living recruits, with no logistic limit.
        /// </summary>
        public int laborProductionCap => allRecruits.Sum(x => x.labor);
        /// <summary>
        /// For non-capitals, labor is summed in child order and clamped at the logistic cap. With a
        /// cap of 5 and labors 2, 2, 3, the sums are 2, 4, then 7, which clamps to 5. With a cap of
        /// 0, any non-negative first labor clamps to 0.
        /// </summary>
        public int laborContribution {
            get {
                if (isCapital) {
                    return allRecruits.Sum(x => x.labor);
                }
                if (logistics.isBlockadedSinceLastUpdate) {
                    return 0;
                }

                int sum = 0;
                int cap = ownerFaction.LOGISTIC_LEVEL_TO_LABOR_CONTRIBUTION[logistics.level];
                foreach (var r in allRecruits) {
                    sum += r.labor;
                    if (cap <= sum) {
                        sum = cap;
                        break;
                    }
                }
                return sum;
            }
        }

        /// <summary>
        /// The labor that cannot be passed on. For example, production 7 minus contribution 5 gives
        /// 2. It is 0 for the capital, whose contribution equals its production.
        /// </summary>
        public int excessLabor => laborProductionCap - laborContribution;

        [field: SerializeField]
        public float popGrowthChangeNextTurn { get; set; } = 0;
        [SerializeField]
        float _popGrowth;
        /// <summary>
        /// At 100 or more, a random town-pop recruit is used as the parent for a new citizen.
        /// Growth resets to 0 only if that creation succeeds. Otherwise it clamps to 100 and tries
        /// again on the next assignment. Setting 112 gives 0 on success and 100 on failure.
        /// </summary>
        public float popGrowth {
            get => _popGrowth;
            set {
                if (value >= 100) {
                    var r = allRecruits.Where(r => r.type.isTownPop).GetRandomItem();
                    if (r != null && !r.died) {
                        if (GameManager.main.growthSettings.CreateNewCitizen(r, out var r2)) //sometimes new pops may refuse to join, so do not reset to zero in that case
                        {
                            value = 0;
                        }
                    }
                }
                _popGrowth = Mathf.Clamp(value, 0, 100);
            }
        }
        /// <summary>
        /// Forwards to the growth settings, which receive this town.
        /// </summary>
        public float ApplyContributionToPopGrowth() => GameManager.main.growthSettings.ApplyContributionToPopGrowth(this);

        /// <summary>
        /// Starts from the global list of goods that towns seek and removes every resource the town
        /// actually harvested this turn. Keys with zero harvest still count as sought. The pick is
        /// fixed by position: for cell (3, -7) with 3 goods left, |3 - 7| = 4 and 4 % 3 = 1, so
        /// index 1 is chosen.
        /// </summary>
        public ResourceType GetSoughtResource(Dictionary<ResourceType, ResourceBalance> Harvests) {
            if (population == 0) {
                return null;
            }
            List<ResourceType> availableGoods = GameManager.main.All.resourcesSoughtByTowns.Except(Harvests.Where(x => x.Value.harvested > 0).Select(x => x.Key)).ToList();
            if (availableGoods.Count == 0) {
                return null;
            }
            return availableGoods[Mathf.Abs(cell.x + cell.y) % availableGoods.Count];
        }

        /// <summary>
        /// Inly applicable for non-capital towns.
        /// </summary>
        public IEnumerable<Recruit> consumingRecruits {
            // The capital feeds everyone. Other towns feed only the first N recruits in child
            // order, where N is the table value for the logistic level; 6 recruits and N = 4 gives
            // the first 4. Take is deferred over the shared allRecruits buffer, so enumerate the
            // result before reading allRecruits again.
            get {
                var population = allRecruits;
                if (isCapital) {
                    return population;
                }
                int min = Mathf.Min(population.Length, ownerFaction.LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS[logistics.level]);
                return population.Take(min);
            }
        }

        /// <summary>
        /// Cells around the town. Harvesting, road changes and the overlap test in
        /// DetermineNewOwner all iterate the keys, and only cells the map assigns to this town
        /// count for harvests and roads.
        /// </summary>
        public Dictionary<Vector3Int, float> cellsInVicinity = new Dictionary<Vector3Int, float>();
        /// <summary>
        /// Merchants whose chained routes pass through the town. GetHarvests reads their last-turn
        /// results, and OnDestroy detaches each one.
        /// </summary>
        public SerializableHashSet<Recruit> chainedTradeRouteMerchants = new SerializableHashSet<Recruit>();

        public SerializableDictionary<Faction, float> influences = new SerializableDictionary<Faction, float>();
        /// <summary>
        /// Static, so every Town shares one cell-to-town map. CreateTown, Start and RelocateToCell
        /// write to it, and OnDestroy removes the destroyed town's cell.
        /// </summary>
        public static Dictionary<Vector3Int, Town> allTowns = new Dictionary<Vector3Int, Town>();

        /// <summary>
        /// A missing faction starts at 0, so calling with +3 and then -1 leaves 2.
        /// </summary>
        public void ModifyInfluenceBy(Faction faction, float modifier) {
            influences[faction] = influences.GetValueOrDefault(faction, 0) + modifier;
        }

        /// <summary>
        /// Null when the improvement on the town cell is not a cityTile.
        /// </summary>
        public cityTile cityTile => Map.main.GetImprovementTile(locatedCell) as cityTile;

        [SerializeField]
        Faction _ownerFaction;
        public Faction ownerFaction {
            get => _ownerFaction;
            set {
                // When a faction loses its capital town, capital status passes to the first other
                // town it owns in TownsManager's registry, or to null if it owns none. This runs
                // before the owner field changes, so _ownerFaction still names the old faction
                // here.
                if (value != _ownerFaction) {
                    if (_ownerFaction?.CapitalTown == this) {
                        var newCapital = TownsManager.main.allTowns.Values.FirstOrDefault(x => x != null && x != this && x.ownerFaction == _ownerFaction);
                        _ownerFaction.CapitalTown = newCapital;
                    }
                }
                _ownerFaction = value;
                // Runs even when the owner does not change, so any assignment clears a pending
                // logistic level change.
                logistics.pendingLogisticLevelChange = 0;
            }
        }

        /// <summary>
        /// Start replaces this, keeping only the assigned vessels and wagons.
        /// </summary>
        public LogisticRoute logistics;

        public int scoreContribution => 10;

        /// <summary>
        /// Candidates whose summed resistance will falls below this value are not drafted. With 0,
        /// any non-negative will qualifies.
        /// </summary>
        const int MIN_RESISTANCE_WILL_TO_RESIST = 0;
        /// <summary>
        /// The summed enemy strength must be strictly greater than this before fleeing is
        /// considered.
        /// </summary>
        const int MIN_ENEMY_STRENGTH_TO_FEAR = 350; //a passive abalance check is made; but each physical cell (borders etc) may have features to affect decision

        /// <summary>
        /// Each recruit's trait pairs are flattened, so the same trait appears once per recruit
        /// that holds it. Civilians are recruits whose type is in the owner faction's social
        /// classes. Traits flagged hiddenInTownUI are dropped unless requested.
        /// </summary>
        public IEnumerable<KeyValuePair<Trait, int>> GetTraitsInTown(bool includeHiddenInTownUI = false, bool onlyCivilians = false) {
            if (includeHiddenInTownUI) {
                if (onlyCivilians) {
                    return allRecruits.Where(p => ownerFaction.socialClasses.Contains(p.type)).SelectMany(x => x.traitManager);
                }
                else {
                    return allRecruits.SelectMany(x => x.traitManager);
                }
            }
            else {
                if (onlyCivilians) {
                    return allRecruits.Where(p => ownerFaction.socialClasses.Contains(p.type)).SelectMany(x => x.traitManager.Where(y => !y.Key.hiddenInTownUI));
                }
                else {
                    return allRecruits.SelectMany(x => x.traitManager.Where(y => !y.Key.hiddenInTownUI));
                }
            }
        }

        /// <summary>
        /// Same filters as GetTraitsInTown, but over allTraits and returned as a set, so each trait
        /// appears once no matter how many recruits share it.
        /// </summary>
        public IEnumerable<Trait> GetTraitsInTownAsSet(bool includeHiddenInTownUI = false, bool onlyCivilians = false) {
            if (includeHiddenInTownUI) {
                if (onlyCivilians) {
                    return allRecruits.Where(p => ownerFaction.socialClasses.Contains(p.type)).SelectMany(x => x.allTraits).ToHashSet();
                }
                else {
                    return allRecruits.SelectMany(x => x.allTraits).ToHashSet();
                }
            }
            else {
                if (onlyCivilians) {
                    return allRecruits.Where(p => ownerFaction.socialClasses.Contains(p.type)).SelectMany(x => x.allTraits.Where(y => !y.hiddenInTownUI)).ToHashSet();
                }
                else {
                    return allRecruits.SelectMany(x => x.allTraits.Where(y => !y.hiddenInTownUI)).ToHashSet();
                }
            }
        }

        /// <summary>
        /// Editor button that logs every vicinity cell with its value.
        /// </summary>
        [EasyButtons.Button]
        public void PrintCellsInVicinity() {
            Debug.Log(name + ":" + string.Join('\n', cellsInVicinity));
        }

        private void Awake() {
        }

        /// <summary>
        /// With checkErrors set, it returns null for a non-land cell or if any cell from
        /// NeighboursAsSet(cell, false) already holds a town. The owner is set before the city
        /// improvement is placed. That improvement reuses the tile found at the faction's capital
        /// cell, so the faction needs a capital when createCityImprovement is true.
        /// </summary>
        public static Town CreateTown(Map map, Vector3Int cell, Faction faction, bool createCityImprovement = true, bool checkErrors = true) {
            if (checkErrors && (!map.IsLand(cell) || MapExtentions.NeighboursAsSet(cell, false).Any(x => TownsManager.main.HasTownAt(x, out var _)))) {
                return null;
            }
            GameObject newTown = Instantiate(FindObjectOfType<PrefabsManager>().TownPrefab, FindObjectOfType<TownsManager>().transform);
            newTown.transform.position = map.CellToWorld(cell);
            var townComp = newTown.GetComponent<Town>();
            townComp.cell = cell;
            townComp.ownerFaction = faction;

            if (createCityImprovement) map.AddImprovement(cell, map.GetImprovementTile<cityTile>(faction.CapitalTown.cell), false);

            // Registered here already, so the registry holds the town before its Start runs. Start
            // then registers it again.
            allTowns[cell] = townComp;

            townComp.name = faction.townNames.GetANameForTownAt(cell);

            // Each automatic improvement rule is placed on the first neighbour that meets its
            // condition, and break stops further placements. Each rule therefore adds at most one
            // improvement per new town.
            foreach (var item in TownsManager.main.automaticImprovements) {
                foreach (var neigh in cell.Neighbours()) {
                    if (item.Key.IsMet(neigh)) {
                        Map.main.AddImprovement(neigh, item.Value, false);
                        //if dock, destroy ships at sea
                        //should be OnTownOwnerChange to also take into account indirect ownership, but will not fix at this time
                        if (item.Value is dockTile) {
                            // Ships resting on a new dock cell are removed, and each one adds to
                            // the owner faction's vessel count.
                            foreach (var ship in Ship.disembarkedShips.Where(x => x.cell == neigh)) {
                                townComp.ownerFaction.vesselCount++;
                                ship.Destroy();
                            }
                        }
                        break;
                    }
                }
            }
            return townComp;
        }

        void Start() {
            // Reconciles the two names: an empty _name takes the GameObject's name, otherwise the
            // GameObject is renamed to _name.
            if (_name == "") {
                _name = gameObject.name;
            }
            else {
                gameObject.name = _name;
            }
            allTowns[cell] = this;

            // Builds a fresh route bound to this town while carrying over the vessels and wagons
            // already assigned.
            logistics = new LogisticRoute(this, logistics.assigned_vessels, logistics.assigned_wagons);
        }

        /// <summary>
        /// A null map falls back to Map.main, and the method does nothing if neither exists.
        /// </summary>
        public void RelocateToCell(Map map, Vector3Int newCell, cityTile cityTileToPlace, bool clearOldImprovement = false) {
            if (map == null) map = Map.main;
            if (map == null) return;

            var oldCell = cell;
            // The old key is removed only if it still points to this town, so another town already
            // registered there keeps its entry.
            if (allTowns.TryGetValue(oldCell, out var _town) && _town == this) {
                allTowns.Remove(oldCell);
            }
            if (clearOldImprovement) {
                // The old cell's improvement is cleared before the cell changes, so this acts on
                // the old position.
                map.RemoveImprovement(cell);
            }
            cell = newCell;
            allTowns[cell] = this;
            transform.position = map.CellToWorld(cell);
            if (cityTileToPlace != null) {
                map.AddImprovement(cell, cityTileToPlace);
            }
        }

        private void OnDestroy() {
            // Iterates a copy of the merchant set so routes can be detached while looping.
            foreach (var c in chainedTradeRouteMerchants.ToList()) {
                GameManager.main.tradeManager.RemoveTownFromRoute(this, c);
            }
            Map.main.RemoveImprovement(cell);

            // Removes the entry at this town's cell.
            allTowns.Remove(cell);

            // The setter runs, which hands capital status to another town of the faction when
            // needed.
            ownerFaction = null;

            Destroy(gameObject);
        }

        /// <summary>
        /// Adds excessAfterTrade over every input type, then divides with integer division.
        /// Excesses of 5 and 4 with 3 inputs per product give 9 / 3 = 3. Negative excesses lower
        /// the total.
        /// </summary>
        static int GetLocalProduce(GameManager.LocalProduction localProduction, Dictionary<ResourceType, ResourceBalance> Harvests) {
            int local_total = Harvests.Sum(x => {
                if (!localProduction.inputTypes.Contains(x.Key)) return 0;
                return x.Value.excessAfterTrade;
            }) / localProduction.inputPerProduct;

            return local_total;
        }
        /// <summary>
        /// Runs GetLocalProduce with the game's local food production rule.
        /// </summary>
        public static int GetSelfSufficiency(Dictionary<ResourceType, ResourceBalance> Harvests) => GetLocalProduce(GameManager.main.localFoodProduction, Harvests);

        /// <summary>
        /// Each owned vicinity cell with a resource on the faction's perceived map adds one site
        /// and its base-plus-bonus production. The logistic cap applies per cell to the transported
        /// amount only. With a cap of 2, cells producing 3 and 1 give harvested 4, transported 3,
        /// excess 1.
        /// </summary>
        public void GetHarvests(out Dictionary<ResourceType, ResourceBalance> Harvests, bool excludeTrade = false) {
            Harvests = new Dictionary<ResourceType, ResourceBalance>();
            int logisticsCap = ownerFaction.LOGISTIC_LEVEL_TO_TRANSPORT_CAP[logistics.level];

            foreach (var item in this.cellsInVicinity.Keys.Where(x => Map.main.GetCellOwnerTown(x) == this)) {
                ResourceType rt = Map.main.GetResourceAt(item, ownerFaction.perceptedMap);
                if (rt == null) {
                    continue;
                }
                Map.main.GetBaseProductionAt(item, out var _, out int cellBaseProduction);

                //apply bonuses:
                int finalProduction = cellBaseProduction + Map.main.GetBonusProductionAt(item, rt);
                // A missing key yields the zeroed default struct, so the first cell of a resource
                // starts from zero.
                Harvests.TryGetValue(rt, out var rb);
                rb.resourceSites++;

                int mySupplyableForTown = Mathf.Min(finalProduction, logisticsCap);
                rb.transported += mySupplyableForTown;
                rb.harvested += finalProduction;
                Harvests[rt] = rb;
            }

            if (excludeTrade) return;

            // Trade results from last turn adjust tradebalance by one per sale or purchase. The
            // capital ignores sales and also skips purchases taken from the warehouse.
            foreach (var merchant in chainedTradeRouteMerchants) {
                if (merchant == null) continue;
                if (GameManager.main.tradeManager.MerchantToChainedRoute[merchant].tradeResultsLastTurn.TryGetValue(this, out var routeStepResult)) {
                    //apply trade deals:
                    if (!isCapital && routeStepResult.sold) { //positive
                        var rb = Harvests.GetValueOrDefault(routeStepResult.sold, default);
                        rb.tradebalance++;
                        rb.ApplyTransportCap();
                        Harvests[routeStepResult.sold] = rb;
                    }
                    if (routeStepResult.bought) { //negative
                        if (!(isCapital && routeStepResult.boughtFromWarehouse)) {
                            var rb = Harvests.GetValueOrDefault(routeStepResult.bought, default);
                            rb.tradebalance--;
                            rb.ApplyTransportCap();
                            Harvests[routeStepResult.bought] = rb;
                        }
                    }
                }
            }
        }

        [Obsolete("use GetHarvests(out Dictionary<ResourceType, ResourceBalance> Harvests) instead")]
        public List<ResourceType> GetHarvests(bool include_logistic_to_capital = true, bool excludeTrade = false) {
            int logisticsCap = ownerFaction.LOGISTIC_LEVEL_TO_TRANSPORT_CAP[logistics.level];
            List<ResourceType> Harvests = new List<ResourceType>();
            foreach (var item in this.cellsInVicinity.Keys.Where(x => Map.main.GetCellOwnerTown(x) == this)) {
                ResourceType rt = Map.main.GetResourceAt(item, ownerFaction.perceptedMap);
                if (rt == null) {
                    continue;
                }
                Map.main.GetBaseProductionAt(item, out var baseResource, out int cellBaseProduction);

                //apply bonuses:
                int finalProduction = cellBaseProduction + Map.main.GetBonusProductionAt(item, rt);
                if (include_logistic_to_capital) {
                    finalProduction = Mathf.Min(finalProduction, logisticsCap);
                }
                for (int i = 0; i < finalProduction; i++) {
                    Harvests.Add(baseResource);
                }
            }

            if (excludeTrade) return Harvests;

            foreach (var merchant in chainedTradeRouteMerchants) {
                if (merchant == null) continue;
                if (GameManager.main.tradeManager.MerchantToChainedRoute[merchant].tradeResultsLastTurn.TryGetValue(this, out var routeStepResult)) {
                    //apply trade deals:
                    if (routeStepResult.sold) { //positive
                        Harvests.Add(routeStepResult.sold);
                    }
                    if (routeStepResult.bought) { //negative
                        Harvests.Remove(routeStepResult.bought);
                    }
                }
            }
            return Harvests;
        }

        #region quest con
        /// <summary>
        /// Checks the regiment's neighbouring cells, and its own cell when includeCurrentCell is
        /// set, against the registry, and returns the first town found.
        /// </summary>
        public static bool HasTownInVicinity(Regiment regiment, out Town town, bool includeCurrentCell = true) {
            foreach (var item in regiment.locatedCell.Neighbours(true, includeCurrentCell)) {
                if (allTowns.TryGetValue(item, out town)) {
                    return true;
                }
            }
            town = null;
            return false;
        }

        /// <summary>
        /// Also removes recruits from the town.
        /// </summary>
        /// <param name="enemyUnitsInRange"></param>
        /// <param name="resistingRegiment"></param>
        /// <param name="refugeeRegiment"></param>
        /// <returns></returns>
        public bool ReactionToInvasion(IEnumerable<Recruit> enemyUnitsInRange, out Regiment resistingRegiment, out Regiment refugeeRegiment, int minNumberOfCitizensToRemain = 1) {
            // Any armed recruit means up to 3 armed recruits form a party, and the method returns
            // at once without considering refugees. Otherwise fleeing needs both a free
            // neighbouring cell and enough enemy strength.
            refugeeRegiment = null;
            resistingRegiment = null;
            var population = allRecruits;
            var soldiers = population.Where(x => x.meleeStrength + x.rangedStrength > 0);
            if (soldiers.Any()) {
                resistingRegiment = soldiers.Take(3).AssemblePartyIfPossible(ownerFaction).regiments.First();
                return true;
            }
            int myExpectedStrength = enemyUnitsInRange.Sum(x => x.expectedStrength);
            bool reasonableHostility = myExpectedStrength > MIN_ENEMY_STRENGTH_TO_FEAR;
            bool shouldIRefugee = cell.Neighbours()
                                    .Any(x => Regiment.GetRegimentAt(x) == null) && //empty cell around that can be fled
                                    reasonableHostility;
            // Only recruits with both a resistance and a refugee type are scored, by summing their
            // traits' resistance-will abilities. SkipLast keeps the weakest
            // minNumberOfCitizensToRemain at home. Scores 9, 7, 4, 2, 0 with 1 to remain drop the
            // 0, and the top three are 9, 7, 4.
            var bestCandidateWithMoreThanMinimumCitizensAndScore = population.Where(x => x.type.onResistanceRecruitType != null && x.type.onRefugeeRecruitType != null).ToDictionary(x => x, x =>
                                                    x.allTraits.Sum(t => t.abilities.OfType<IResistanceWillAffector>().Sum(a => a.GetResistanceWill(x, t, enemyUnitsInRange))))
                                                    .Where(d => d.Value >= MIN_RESISTANCE_WILL_TO_RESIST)
                                                    .OrderByDescending(x => x.Value)
                                                    .SkipLast(minNumberOfCitizensToRemain)
                                                    .Take(3).Select(x => x.Key);
            if (bestCandidateWithMoreThanMinimumCitizensAndScore.Any()) {
                // When fleeing is chosen but no refugee regiment can be placed, the same
                // candidates form a resistance instead.
                if (shouldIRefugee) {
                    refugeeRegiment = CreateRefugee(bestCandidateWithMoreThanMinimumCitizensAndScore);
                    if (!refugeeRegiment) {
                        resistingRegiment = CreateResistance(bestCandidateWithMoreThanMinimumCitizensAndScore);
                    }
                }
                else {
                    resistingRegiment = CreateResistance(bestCandidateWithMoreThanMinimumCitizensAndScore);
                }
                return refugeeRegiment || resistingRegiment;
            }
            else {
                return false;
            }
        }

        public Regiment CreateResistance(IEnumerable<Recruit> recruits, Faction resistanceFaction = null, bool onlyInVicinity = false) {
            // Takes the first land neighbour with no regiment. The town cell is also considered
            // unless onlyInVicinity is set. Only the first 3 recruits are converted, and null
            // means there was no free cell.
            if (cell.Neighbours(true, !onlyInVicinity).FirstOrNot(x => Map.main.IsLand(x) && Regiment.GetRegimentAt(x) == null, out var cellForResistanceRegiment)) {
                Party resistanceParty = Party.CreateParty(resistanceFaction ?? ownerFaction);
                Regiment resistanceRegiment = Regiment.CreateRegiment(resistanceParty, cellForResistanceRegiment, recruits.Take(3).Select(x => x.ConvertTo(x.type.onResistanceRecruitType)));
                EventReporter.ReportMessage(MoreColors.darkOrange, ownerFaction, $"Resistance assembled in {name}".SKTranslate(), false, true, "", "war", true);
                EventReporter.LogPersonalHistory(resistanceRegiment.recruits, "Joined resistance.".SKTranslate());
                return resistanceRegiment;
            }
            else {
                return null;
            }
        }

        public Regiment CreateRefugee(IEnumerable<Recruit> recruits) {
            // A free land neighbour is always required. The refugee party belongs to the civilian
            // state and goes on the town cell when that cell has no regiment, otherwise on the
            // neighbour. Every passed recruit is converted, with no cap of 3.
            if (cell.Neighbours().FirstOrNot(x => Map.main.IsLand(x) && Regiment.GetRegimentAt(x) == null, out var cellForRefugeeRegiment)) {
                Party refugeeParty = Party.CreateParty(GameManager.main.civilianState);
                var c_ = Regiment.GetRegimentAt(cell) ?
                        cellForRefugeeRegiment :   //can't put refugee there. flee next to town
                        cell;                       //town is empty, so you can't initiate a battle: flee from the town
                Regiment refugeeRegiment = Regiment.CreateRegiment(refugeeParty,
                                                        c_,
                                                        recruits.Select(x => x.ConvertTo(x.type.onRefugeeRecruitType)));
                EventReporter.ReportMessage(MoreColors.darkOrange, ownerFaction, $"Refugees flee from {name}".SKTranslate(), false, true, "", "wagon", true);
                EventReporter.LogPersonalHistory(refugeeRegiment.recruits, "Became regufee.".SKTranslate());
                return refugeeRegiment;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Looks at the neighbours and the town cell. It reports unsafe when a regiment there lacks
        /// the base unit trait, belongs to another faction, and that faction has no relation record
        /// or one ranked below AtPeace.
        /// </summary>
        public bool IsSafeHeavenFor(Regiment regiment) {
            return !cell.Neighbours(true, true).Any(x => {
                var rega = Regiment.GetRegimentAt(x); //can become null
                if (!rega.IsDestroyed() && !rega.recruits.Any(b => b.HasTrait(GameManager.main.All.BaseUnitTrait))) { //empty same-cell armies do not disturb the refugees
                    if (rega.party.faction != ownerFaction) {
                        var rel = rega.party.faction.relations[ownerFaction];
                        if (rel == null) { //hostile state.
                            return true;
                        }
                        else if ((int)rel.diplomatic < (int)DiplomaticRelation.AtPeace) { //... or at least friendly state
                            return true;
                        }
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Farms get more efficient into caravan routes, and roadworks make space for new farms.
        /// </summary>
        /// <returns>if successful result true is returned.</returns>
        public bool ExpandShrinkRoadSystem(int maxPopForShrinking = 0, int max_patience = 3) {
            // The attempt count is the population capped at max_patience, so a town with no
            // population makes no attempts. Each attempt picks a random vicinity cell other than
            // the town cell. Shrinking removes a basic road, expanding lays one where suitable,
            // and the first success returns.
            int pop = population;
            int patience = Mathf.Clamp(pop, 0, max_patience);
            var todo = pop <= maxPopForShrinking;
            var roadTile = GameManager.main.basicRoadTile;
            for (int i = 0; i < patience; i++) {
                var r = cellsInVicinity.GetRandomItem();
                if (r.Key != cell &&
                        Map.main.GetCellOwnerTown(r.Key) == this) {
                    if (todo) {
                        if (Map.main.GetRoadTile(r.Key) == roadTile) {
                            Map.main.SetRoadTile(r.Key, null);
                            return true;
                        }
                    }
                    else {
                        if (roadTile.IsSuitable(r.Key, out var _)) {
                            Map.main.SetRoadTile(r.Key, roadTile);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Works on the passed town, not this one, and uses a local dictionary rather than the
        /// influences field. Each merchant adds the trade modifier for its faction, so two
        /// merchants of one faction count twice.
        /// </summary>
        public Faction DetermineNewOwner(Town town) {
            var oldOwner = town.ownerFaction;

            var influences = new Dictionary<Faction, float>();

            #region add trade route influences
            foreach (var c in town.chainedTradeRouteMerchants) {
                influences[c.faction] = influences.GetValueOrDefault(c.faction) + GameManager.main.influenceSettings.tradeRouteModifier;
            }
            #endregion

            Dictionary<Vector3Int, float> myvicinity = town.cellsInVicinity;
            // Towns count as nearby when their vicinity shares at least one cell with the given
            // town's vicinity. The given town itself is skipped below.
            IEnumerable<Town> nearbyTowns = allTowns.Values.Where(t => t != null && t.cellsInVicinity.Any(c => myvicinity.ContainsKey(c.Key)));

            var recruits = town.allRecruits;
            foreach (var otherTown in nearbyTowns) {
                if (otherTown == town) continue;
                float score = GameManager.main.influenceSettings.culturalDifferenceSettings.CalculateDiscriminationScore(recruits, otherTown.allRecruits);
                influences[otherTown.ownerFaction] = influences.GetValueOrDefault(otherTown.ownerFaction, 0) + score;
            }

            if (influences.Count == 0) {
                return GameManager.main.freeState;
            }

            // On a tie, the later pair compared wins. A faction needs more than 15 to take over:
            // 18 wins, while exactly 15 falls back to the free state.
            var maxInfluence = influences.Aggregate((x, y) => x.Value > y.Value ? x : y);
            if (maxInfluence.Value > 15f) {
                return maxInfluence.Key;
            }

            return GameManager.main.freeState;
        }

        [Button]
        public void SetInfluence(Faction faction, float value) {
            influences[faction] = value;
        }

        [Button]
        void DuplicateRandomRecruit() {
            var r = allRecruits;
            if (r.Length == 0) return;

            var chosen_recruit = r.GetRandomItem();
            var dup = Instantiate(chosen_recruit.gameObject, chosen_recruit.transform.parent);
            dup.name = chosen_recruit.name + " Jr.";
        }

        [Button]
        void AddNewRecruit() {
            var r = allRecruits;
            if (r.Length == 0) return;

            var chosen_recruit = r.GetRandomItem();
            GameManager.main.growthSettings.CreateNewCitizen(chosen_recruit, out var r2);
        }

        [Serializable]
        public struct ResourceBalance {
            public int harvested;
            public int resourceSites;
            public int transported;
            public int tradebalance;
            public int transportCapacity => transported;
            public int excess => harvested - transported;
            public int excessAfterTrade => harvested - transported + tradebalance;

            /// <summary>
            /// Because the capacity is the current transported value, this can only lower
            /// transported. With harvested 4, transported 3 and trade -2, the result is min(max(0,
            /// 2), 3) = 2. A resource with no harvest stays at 0 transported even after a sale.
            /// </summary>
            public void ApplyTransportCap() {
                transported = Mathf.Min(Mathf.Max(0, harvested + tradebalance), transportCapacity);
            }
        }
    }
}
