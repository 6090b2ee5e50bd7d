/*
 * Holds one nation's economic and diplomatic state as a Unity component: warehouse stock, wealth,
 * production and recruitment queues, and relations with other factions. Towns and parties are not
 * stored on the faction. They are filtered each time from the global town and party registries by
 * owner. In Start it subscribes to GameManager events. Every turn cycle runs logistics, harvest,
 * wages, production, minting, maintenance, consumption, recruitment and recruit cycle-end in a
 * fixed order. At turn end and turn begin, only the active player's faction runs recruit
 * callbacks, relation updates and wealth-change resets. All wealth changes inside the class go
 * through AddDropWealth, which also keeps per-reason totals that are cleared at the active
 * player's turn end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Diplomacy;
using Aoiti.Food;
using Aoiti.Animations;
using Aoiti.Games;
using Aoiti.Techs;
using Aoiti.Maps;
using Aoiti.Traits;
using Aoiti.Weather;
using Aoiti.SimplePathfinding;


namespace Aoiti.Factions
{

    [Serializable]
    [DisallowMultipleComponent]
    public class Faction : MonoBehaviour
    {
        [Header("Constants")]
        public TradeRelation MIN_TRADERELATION_WITHOUT_CONSULATE = TradeRelation.HeavilyRegulated;
        public DiplomaticRelation MIN_DIPRELATION_WITHOUT_AMBASSADOR = DiplomaticRelation.AtPeace;
        /// <summary>
        /// Maps a town's logistics level to how many of its recruits are supplied from the
        /// warehouse each cycle. GetConsumptions and PerformConsumptions read it with TryGetValue,
        /// so a level missing from the table gives 0 and no recruit is supplied. The capital
        /// overrides the value with 999.
        /// </summary>
        public LookupTable<float, int> LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS = new LookupTable<float, int>()
        {
            {0, 1},
            {1, 2},
            {2, 3},
            {3, 6},
            {4, 9},
        };
        public LookupTable<float, int> LOGISTIC_LEVEL_TO_LABOR_CONTRIBUTION = new LookupTable<float, int>()
        {
            {0, 0},
            {1, 1},
            {2, 2},
            {3, 4},
            {4, 8},
        };
        public LookupTable<float, int> LOGISTIC_LEVEL_TO_TRANSPORT_CAP = new LookupTable<float, int>()
        {
            {0, 0},
            {1, 1},
            {2, 2},
            {3, 3},
            {4, 4},
        };

        [Header("===========RESEARCHABLE ELEMENTS============")]

        [Header("Recruitment Related")]
        public List<Recruitment> townRecruitments;
        public List<Recruitment> capitalRecruitments;
        /// <summary>
        /// Named subclass of the storage type, passed as the third type argument of the dictionary
        /// below so that it can hold list-valued entries.
        /// </summary>
        [Serializable] public class RecruitmentList : SerializableDictionary.Storage<List<Recruitment>> { }
        public SerializableDictionary<BuildingType, List<Recruitment>, RecruitmentList> building_dependent_recruitments;
        [Serializable] public class TraitList : SerializableDictionary.Storage<List<Trait>> { }
        /// <summary>
        /// Read by PerformRecruitment: after a recruit is converted, its new type is looked up here
        /// and any listed traits are added to it.
        /// </summary>
        public SerializableDictionary<RecruitType, List<Trait>, TraitList> recruitType_dependent_starter_traits;

        [Header("Buildings enabled")]
        public List<BuildingType> AvailableBuildings = new List<BuildingType>();

        [Header("Productions enabled")]
        public List<Production> availableProductions = new List<Production>();

        [Header("probabilistic items can use the probability bonus from this dictionary to get corresponding probability bonus")]
        public SerializableDictionary<IProbabilistic, float> probabilityBonuses = new SerializableDictionary<IProbabilistic, float>();

        [Header("======================================================")]

        [Header("Diplomacy Related")]
        public bool isNegotiable = true;

        [Header("AI")]
        public AIBehaviour AIbehaviour = null;

        [Header("Automated Production Allocator Behaviour")]
        public float automatedLaborFraction = 1;
        public bool automateEssentialProduction = true;
        public bool automateNonEssentialProduction = true;
        /// <summary>
        /// SerializeReference lets the inspector store a subclass instance of the allocator
        /// behaviour. It may be null, in which case the allocation check does nothing.
        /// </summary>
        [SerializeReference] public ProductionAIBehaviour AutomatedProductionAllocator;

        [Header("Automate exports if production is above 95% of storage limit")]
        public bool automateExports = true;
        [Header("Automate imports if demand/consumption is above production")]
        public bool automateImports = true;

        public void CheckAutomateProductionAllocation()
        {
            if (automatedLaborFraction <= 0)
            {
                return;
            }

            AutomatedProductionAllocator?.InitiateSync(this);
        }

        /// <summary>
        /// Marks each resource for export (+1) or import (-1) in tradeOffersDemands. Consumption
        /// and harvest lists hold one entry per unit, so grouping and counting gives per-resource
        /// totals. A resource that matches neither case keeps whatever value it already had, so
        /// earlier flags are not cleared here.
        /// </summary>
        public void CheckAutomateTradeOffersBids()
        {
            Dictionary<ResourceType, int> consumptionPerResource = GetConsumptions().GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());
            Dictionary<ResourceType, int> harvestPerResource = GetHarvests().GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());
            // Rounded up: with max_limit 100 the threshold is 95 units.
            int aboveCount = Mathf.CeilToInt(warehouse.max_limit * 0.95f);
            foreach (var resource in GameManager.main.All.ResourceTypes)
            {
                int currentAmount = warehouse[resource];
                int consume = consumptionPerResource.GetValueOrDefault(resource, 0);
                int harvest = harvestPerResource.GetValueOrDefault(resource, 0);

                // The currentAmount > 0 test stops a zero-stock resource from being offered when
                // max_limit is 0, which would make the threshold 0.
                bool nowCanExport = automateExports && currentAmount > 0 && currentAmount >= aboveCount;
                // Export takes precedence. Import is flagged only when the resource is not
                // exported and consumption exceeds harvest. For example, consuming 3 against a
                // harvest of 2 flags -1 even if stock exists.
                bool nowCanImport = automateImports && !nowCanExport && consume > harvest;

                if (nowCanExport) // offer at least 1
                {
                    tradeOffersDemands[resource] = 1;
                }
                else if (nowCanImport)
                {
                    tradeOffersDemands[resource] = -1;
                }
            }
        }

        [Header("Characteristics")]
        public NationNaming naming;
        public Color color;
        public FlagSpriteCollection flagSpriteCollection;
        /// <summary>
        /// Both flag sprites take the first frame of an animation chosen by state from the
        /// collection.
        /// </summary>
        public Sprite diplomacyFlagSprite => flagSpriteCollection[FlagState.Static].frames[0].sprite;
        public Sprite UI_FlagSprite => flagSpriteCollection[FlagState.GoodMorale].frames[0].sprite;

        [Serializable]
        public struct KingInfo
        {
            public Sprite portrait;
            public string name;
            public Trait[] traits;
        }
        public KingInfo kingInfo;

        [Serializable]
        public class CityNamingScheme
        {
            [TextArea()] public string oldWorldCityNames;
            [TextArea()] public string newWorldCityNames;
            /// <summary>
            /// Picks a random name not already used by any town. The name comes from one of two
            /// newline-separated lists, chosen by which side of the map's hemisphere longitude the
            /// cell lies on. An x greater than the separator uses the old-world list; an equal or
            /// smaller x uses the new-world list.
            /// </summary>
            public string GetANameForTownAt(Vector3Int location)
            {
                var exceptions = Town.GetAllWorldNames();
                if (location.x > Map.main.hemisphereSeparatingLongitude)
                {
                    // Except removes names already in use and also collapses duplicate lines. When
                    // nothing remains, a fixed fallback name is returned instead.
                    var names = oldWorldCityNames.Split("\n").Except(exceptions).ToList();
                    if (names.Count == 0)
                    {
                        return "Nonametown";
                    }
                    return names.GetRandomItem().Trim();
                }

                else
                {
                    var names = newWorldCityNames.Split("\n").Except(exceptions).ToList();
                    if (names.Count == 0)
                    {
                        return "Nonametown";
                    }
                    return names.GetRandomItem().Trim();
                }
            }
        }

        public CityNamingScheme townNames;

        [Header("In-game variants")]
        public MapPerception perceptedMap;

        /// <summary>
        /// The backing field is serialized so wealth shows in the inspector, while only this class
        /// can set it. Every change made here goes through AddDropWealth.
        /// </summary>
        [field: SerializeField]
        public int wealth { get; private set; }

        /// <summary>
        /// Per-reason running totals of wealth changes since the last ResetWealthChanges, which the
        /// turn-end handler calls for the active player.
        /// </summary>
        public SerializableDictionary<WealthChangeReason, int> wealthChangesLastturn = new SerializableDictionary<WealthChangeReason, int>();
        public bool freelanceAllowed = false;

        /// <summary>
        /// Positive amounts add wealth and negative amounts drop it, with no lower bound, so wealth
        /// can go below zero. Example: calls with Wages -30 and then -20 leave the Wages entry at
        /// -50 and wealth 50 lower.
        /// </summary>
        public void AddDropWealth(WealthChangeReason reason, int changeAmount)
        {
            wealthChangesLastturn[reason] = wealthChangesLastturn.GetValueOrDefault(reason, 0) + changeAmount;
            wealth += changeAmount;
        }

        public void ResetWealthChanges()
        {
            wealthChangesLastturn.Clear();
        }

        [SerializeField] private int _score = 100;
        public int score
        {
            get
            {
                return _score;
            }
            set
            {
                _score = value;
            }
        }
        public enum WealthChangeReason
        {
            AgentActions,
            Imports,
            Exports,
            Tariffs,
            Taxes,
            Wages,
            Inflation,
            Corruption,
            Minting,
            Trade,
            Gifts,
            Plundering,
            Construction,
            Negotiation,
            Training,
            Logistics,
            Difficulty,
        }

        /// <summary>
        /// Multiplied by total town labor in GetTaxIncome and PerformTaxIncome.
        /// </summary>
        public int taxRate = 2;

        [Header("Logistics maintenance")]
        public bool payLogisticsMaintenance = true;
        public float wagonLogisticsMaintenanceCost = 0.05f;
        public float vesselLogisticsMaintenanceCost = 0.1f;
        /// <summary>
        /// Each town's wagon and vessel costs are summed as floats, then truncated per town before
        /// summing. Example: 10 wagons and 3 vessels give 0.5 + 0.3 = 0.8, which truncates to 0, so
        /// that town pays nothing.
        /// </summary>
        public int GetLogisticsMaintenanceCost()
        {
            return towns.Sum(t => (int)(t.logistics.assigned_wagons * wagonLogisticsMaintenanceCost + t.logistics.assigned_vessels * vesselLogisticsMaintenanceCost));
        }

        /// <summary>
        /// When enabled, charges the maintenance sum as a negative Logistics wealth change.
        /// </summary>
        public void PerformLogisticsMaintenance()
        {
            if (!payLogisticsMaintenance)
            {
                return;
            }
            int cost = GetLogisticsMaintenanceCost();
            AddDropWealth(WealthChangeReason.Logistics, -cost);
        }

        [Header("Industry variables")]

        public Warehouse warehouse;

        /// <summary>
        /// Wagons and vessels are ordinary warehouse resources. This property and wagonCount read
        /// and write those warehouse entries directly.
        /// </summary>
        public int vesselCount
        {
            get
            {
                return warehouse[GameManager.main.All.vesselResourceType];
            }
            set
            {
                warehouse[GameManager.main.All.vesselResourceType] = value;
            }
        }

        public int wagonCount
        {
            get
            {
                return warehouse[GameManager.main.All.wagonResourceType];
            }
            set
            {
                warehouse[GameManager.main.All.wagonResourceType] = value;
            }
        }

        [SerializeField]
        private List<Production> productionQueue = new List<Production>();

        [Serializable]
        public class OffersDemandsDictionary : SerializableDictionary<ResourceType, int>
        {
            // only used in UI to identify who is doing the offering/demanding
            public Faction faction;
        }

        /// <summary>
        /// CheckAutomateTradeOffersBids writes 1 here for an offer and -1 for a demand. The faction
        /// field is set in Awake.
        /// </summary>
        public OffersDemandsDictionary tradeOffersDemands = new();

        /// <summary>
        /// Recomputed from the global registry on each access, skipping null entries and towns
        /// owned by others. Loops that change ownership while enumerating take a ToList snapshot
        /// first, as Defeat does.
        /// </summary>
        public IEnumerable<Town> towns
        {
            get
            {
                return Town.allTowns.Values.Where(x=> x!=null && x.ownerFaction == this);
            }
        }

        /// <summary>
        /// Recomputed from the global party list on each access; unlike towns, entries are not
        /// filtered for null.
        /// </summary>
        public IEnumerable<Party> parties
        {
            get
            {
                return Party.allParties.Where(x => x.faction == this);
            }
        }

        /// <summary>
        /// Town labor minus the labor reserved by queued productions and the obsolete recruitment
        /// queue. This is the same formula as GetUnassignedLaborCount, and it goes negative if town
        /// labor drops after entries were queued.
        /// </summary>
        public int availableLabor
        {
            get
            {
                return GetLaborCount() - GetLaborInProductionQueue() - GetLaborInRecruitmentQueue();
            }
        }

        public int GetLaborCount()
        {
            int laborCount = 0;
            foreach (var town in towns)
            {
                laborCount += town.laborContribution;
            }
            return laborCount;
        }

        public int GetLaborInProductionQueue()
        {
            return productionQueue.Sum(x => x.laborCost);
        }

        [Obsolete("Current Town-based recruitment does not cost labor")]
        public int GetLaborInRecruitmentQueue()
        {
            // A recruitment with no input recruit type counts as zero labor.
            return recruitmentQueue.Sum(x => x.inputRecruitType != null ? x.inputRecruitType.labor : 0);
        }

        public bool IsTradableThroughUI = true; // not used for now. we don't support links from UI yet.


        /// <summary>
        /// For each resource this faction stocks, finds which faction with an entry in its
        /// relations holds the most of it. That faction counts as a monopolist when it holds at
        /// least 50 units and more than 75% of the combined stock of all related factions plus this
        /// faction's own. Example: own 10, A 90, B 0 gives 90/100 = 0.9, so A is returned. With own
        /// 40, the share is 90/130 ≈ 0.69 and no monopoly is recorded.
        /// </summary>
        public Dictionary<ResourceType, Faction> CalculateMonopolyOnResources()
        {
            Dictionary<ResourceType, Faction> monopolies = new();

            foreach (var resourceAmountPair in warehouse)
            {
                int maxAmount = 0;
                Faction maxFaction = null;
                int totalAmount = 0;

                foreach (var faction in relations.Keys)
                {
                    int factionTradeStock = faction.warehouse.GetValueOrDefault(resourceAmountPair.Key, 0);

                    totalAmount += factionTradeStock;
                    if (factionTradeStock > maxAmount)
                    {
                        maxAmount = factionTradeStock;
                        maxFaction = faction;
                    }
                }

                // Only a strictly larger stock replaces the leader, so ties keep the first faction
                // found. If no related faction holds the resource, maxFaction stays null, but the
                // 50-unit check skips that case first.
                if (maxAmount < 50 || ((float)maxAmount / (totalAmount + resourceAmountPair.Value)) <= 0.75f)
                {
                    continue;
                }

                monopolies.TryAdd(resourceAmountPair.Key, maxFaction);
            }

            return monopolies;
        }

        [Header("Unit variables")]
        [SerializeField] public List<RecruitType> socialClasses = new List<RecruitType>();

        [Serializable]
        public class Relations : SerializableDictionary<Faction, Relation>
        {
            public Faction thisFaction;

            public Relations() { } // parameterless constructor for entries. do not delete.
            public Relations(Faction thisFaction)
            {
                this.thisFaction = thisFaction;
            }
            public override Relation this[Faction faction]
            {
                get
                {
                    if (m_dict.TryGetValue(faction, out Relation relation))
                    {
                        if (relation is not null)
                        {
                            return relation;
                        }
                    }
                    // The owner has no relation with itself. Null is returned and nothing is
                    // stored.
                    if (faction == thisFaction)
                    {
                        return null;
                    }

                    // The default is neutral diplomacy, regulated trade, and no embassy or
                    // consulate. Merely reading relations[x] therefore adds x as a key, so it then
                    // appears in Keys, Values, relation updates and monopoly checks.
                    m_dict[faction] = new(thisFaction, faction, DiplomaticRelation.Neutral, TradeRelation.Regulated, hasEmbassy: false, hasTradeConsulate: false, 5);
                    return m_dict[faction];
                }
                set
                {
                    m_dict[faction] = value;
                }
            }
            /// <summary>
            /// Unlike the indexer, this creates an entry only when the other faction already holds
            /// a non-null relation back to this one, so a relation becomes two-sided once either
            /// side has one. Returns false for the owner itself, for an absent key, and for a key
            /// stored with null.
            /// </summary>
            public bool TryGetValue(Faction faction, out Relation relation)
            {
                if (faction == thisFaction)
                {
                    relation = null;
                    return false;
                }
                if (m_dict.TryGetValue(faction, out Relation relation1))
                {
                    relation = relation1;
                    return relation1 is not null;
                }
                else if (faction.relations.m_dict.TryGetValue(thisFaction, out Relation relation2) && relation2 is not null)
                {
                    // The new entry is a fresh default, not a copy of the other side's relation.
                    // It is then read back through the indexer, which finds it.
                    m_dict[faction] = new(thisFaction, faction, DiplomaticRelation.Neutral, TradeRelation.Regulated, hasEmbassy: false, hasTradeConsulate: false, 5);

                    relation = this[faction];
                    return true;
                }
                else
                {
                    relation = null;
                    return false;
                }
            }

            /// <summary>
            /// A plain key test: true even when the stored value is null, and it never creates an
            /// entry, unlike the indexer.
            /// </summary>
            public bool Contains(Faction faction)
            {
                return m_dict.ContainsKey(faction);
            }

            /// <summary>
            /// Each monopolist gets a Monopoly grudge change of 0.25 on this faction's relation
            /// with it, once per monopolized resource. A faction holding three monopolies gets
            /// three changes in one call.
            /// </summary>
            public void ApplyMonopolyImpact()
            {
                foreach (var monopolyPair in thisFaction.CalculateMonopolyOnResources())
                {
                    var monoger = monopolyPair.Value;
                    this[monoger].AddGrudgeChange(Relation.GrudgeChangeReason.Monopoly, 0.25f);
                }
            }
        }

        [Obsolete("Uses town based recruitment now")]
        [SerializeField] private List<Recruitment> recruitmentQueue = new List<Recruitment>();
        [Obsolete("Uses town based recruitment now")] public List<Recruitment> availableRecruitments = new List<Recruitment>();


        public Relations relations;
        
        public Techtree techtree;
        public List<Tech> starterTechs = new List<Tech>();
        public SerializableHashSet<Tech> discoveredTechs = new SerializableHashSet<Tech>();

        public List<RecruitType> starterRecruits = new List<RecruitType>();
        public Town CapitalTown;

        public SerializableDictionary<ResourceType, PlantationSettings.PlantationCondition> predictedReplantationConditions;

        /// <summary>
        /// Counts only wages, as a negative number. Taxes, minting, maintenance and the difficulty
        /// bonus are not included.
        /// </summary>
        public int expectedIncomeNextTurn
        {
            get
            {
                return -GetWageCosts();
            }
        }

        public void EmptyProductionQueue()
        {
            productionQueue.Clear();
        }

        /// <summary>
        /// Returns how many queued copies were removed. A null argument returns 0 and leaves the
        /// queue untouched.
        /// </summary>
        public int RemoveAllFromProductionQueue(Production production)
        {
            if (production == null)
            {
                return 0;
            }
            return productionQueue.RemoveAll((x) => x == production);
        }

        /// <summary>
        /// To be ran after consumptions, since trade gold is spent on consumptions.
        /// </summary>
        public void PerformRelationUpdates()
        {
            // For each relation, pending changes are applied before grudges are applied and the
            // relation is recalculated. Monopoly grudges are added after the loop, so this call's
            // recalculation does not include them.
            foreach (var relation in relations.Values)
            {
                relation.ApplyPendingChanges();
                relation.ApplyGrudgeChangesAndRecalculate();
            }

            relations.ApplyMonopolyImpact();
        }

        /// <summary>
        /// Builds one list entry per unit needed this cycle. For each town that is not blockaded,
        /// it adds the periodic requirements of as many recruits as the supply cap allows. While
        /// the town's self-sufficiency lasts, one meal is taken off per recruit. Every party
        /// recruit's requirements are then added in full.
        /// </summary>
        public List<ResourceType> GetConsumptions()
        {
            List<ResourceType> requirements = new List<ResourceType>();

            foreach (var town in towns)
            {
                town.GetHarvests(out var harvestDictionary);
                // Self-sufficiency is derived from the town's harvest, and each point waives one
                // meal.
                int selfSufficiency = Town.GetSelfSufficiency(harvestDictionary);

                // Blockaded towns add nothing here. PerformConsumptions still visits them but
                // passes a supply cap of 0, so their recruits can cover only meals, from
                // self-sufficiency.
                if (town.logistics.isBlockadedSinceLastUpdate)
                {
                    continue;
                }
                // A level missing from the table leaves SupplyCap at 0, so no recruit in that town
                // is counted.
                LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS.TryGetValue(town.logistics.level, out int SupplyCap);
                if (town.isCapital)
                {
                    SupplyCap = 999;
                }

                foreach (var recruit in town.allRecruits)
                {
                    if (SupplyCap <= 0)
                        break;
                    SupplyCap--;
                    requirements.AddRange(recruit.type.periodicRequirements);
                    // Remove takes out the first meal anywhere in the list built so far, or
                    // nothing if there is none. It spends a self-sufficiency point even when this
                    // recruit needs no meal.
                    if (selfSufficiency > 0)
                    {
                        requirements.Remove(GameManager.main.All.mealType);
                        selfSufficiency--;
                    }
                }
            }
            // Party recruits are neither capped nor reduced by self-sufficiency.
            foreach (var army in parties)
            {
                foreach (var regiment in army.regiments)
                {
                    foreach (Recruit recruit in regiment.recruits)
                    {
                        requirements.AddRange(recruit.type.periodicRequirements);
                    }
                }
            }

            return requirements;
        }

        /// <summary>
        /// no SLAVE support here. technically what is being done here is to subtract "needed" amounts from the "returned" list above.
        /// </summary>
        public void PerformConsumptions()
        {
            // Parties have no local meal source, so this counter stays 0. Party recruits pass a
            // cap of 1, which sends every requirement to the warehouse.
            int localMealProductionCount = 0;
            foreach (var army in parties)
            {
                foreach (var regiment in army.regiments)
                {
                    foreach (Recruit recruit in regiment.recruits)
                    {
                        ApplyPeriodicRequirements(recruit, ref localMealProductionCount, 1);
                    }
                }
            }


            foreach (var town in towns)
            {
                bool isBlockaded = town.logistics.isBlockadedSinceLastUpdate;

                town.GetHarvests(out var harvestDictionary);
                // Passed by ref below, so all of this town's recruits draw from one shared
                // self-sufficiency pool.
                int selfSufficiency = Town.GetSelfSufficiency(harvestDictionary);             

                LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS.TryGetValue(town.logistics.level, out var SupplyCap);
                if (town.isCapital)
                {
                    SupplyCap = 999;
                }

                foreach (var recruit in town.allRecruits)
                {
                    // The cap is passed as the remaining count and decremented per recruit.
                    // Example: level 1 gives a cap of 2, so the first two recruits draw from the
                    // warehouse and the third gets 0. Unlike GetConsumptions, recruits past the
                    // cap are still visited, so their warehouse requirements fire the consumption
                    // transition as unfulfilled.
                    ApplyPeriodicRequirements(recruit, ref selfSufficiency, isBlockaded? 0 : SupplyCap);
                    SupplyCap--;
                }
            }
        }

        /// <summary>
        /// Handles the recruit's requirements in order. A meal is first covered from the local
        /// counter. Otherwise, any requirement takes one warehouse unit if the cap is positive and
        /// stock exists. Every requirement fires the OnConsumption trait transition with its
        /// outcome. Returns the last requirement that failed on empty stock; failures caused by a
        /// zero cap are not reported, and the callers here ignore the result.
        /// </summary>
        ResourceType ApplyPeriodicRequirements(Recruit recruit, ref int localMealProductionCount, int SupplyCap)
        {
            ResourceType notFulfilledRequirement = null;

            foreach (ResourceType requirement in recruit.type.periodicRequirements)
            {
                bool appliedRequirement;

                if (localMealProductionCount > 0 && requirement == GameManager.main.All.mealType)
                {
                    appliedRequirement = true;
                    localMealProductionCount--;
                }
                else if (SupplyCap > 0) // this checks if the inputs are blockaded.
                {
                    if (warehouse[requirement] > 0) // if the resource is not blockaded/exists
                    {
                        warehouse[requirement]--;
                        appliedRequirement = true;
                    }
                    else
                    {
                        notFulfilledRequirement = requirement;
                        appliedRequirement = false;
                    }
                }
                else
                {
                    appliedRequirement = false;
                }

                TraitManager.CheckAndApplyAllMatchingTransitions(recruit, TraitTransitionWithEvent.EventType.OnConsumption, appliedRequirement, requirement);
            }

            return notFulfilledRequirement;
        }

        /// <summary>
        /// using queued amounts, already performs production if labor is available.
        /// </summary>
        public void PerformProductions()
        {
            int localLaborInProductionCount = 0;
            // The budget subtracts only the obsolete recruitment-queue labor. Queued productions
            // are then served first come, first served.
            int laborForProductions = GetLaborCount() - GetLaborInRecruitmentQueue();
            // Iterates a copy because failing entries are removed from the live queue inside the
            // loop.
            foreach (var prod in productionQueue.ToList())
            {
                // Example: with 10 labor and queued costs 6, 6 and 3, the first runs (4 left), the
                // second is removed for lack of labor, and the third runs.
                if (laborForProductions >= prod.laborCost)               
                {
                    if (PerformProduction(prod))
                    {
                        laborForProductions -= prod.laborCost;
                        localLaborInProductionCount += prod.laborCost;
                    }
                    else
                    {
                        // REMOVE resources bottleneck
                        productionQueue.Remove(prod);
                    }
                }
                else
                {
                    // REMOVE labor bottleneck
                    productionQueue.Remove(prod);
                }
            }
        }
        /// <summary>
        /// All or nothing. Before consuming anything, every input must have at least as many units
        /// in stock as it appears in the input list, so a failed check leaves the warehouse
        /// unchanged. Example: inputs wood, wood, iron need 2 wood and 1 iron. Outputs are added
        /// with no limit check here.
        /// </summary>
        bool PerformProduction(Production prod)
        {
            // check for resource limits
            foreach(var input in prod.inputs)
            {
                if (warehouse[input] < prod.inputs.Count(x => x == input))
                {
                    return false;
                }
            }

            // perform
            foreach (var input in prod.inputs)
            {
                warehouse[input]--;
            }
            foreach (var output in prod.outputs)
            {
                warehouse[output]++;
            }
            return true;
        }

        public int GetUnassignedLaborCount()
        {
            return GetLaborCount() - GetLaborInProductionQueue() - GetLaborInRecruitmentQueue();
        }

        /// <summary>
        /// Each unit of the gold resource in the warehouse counts as one unit of income.
        /// </summary>
        public int GetMintingIncome()
        {
            return warehouse[GameManager.main.All.goldResourceType];
        }

        /// <summary>
        /// Converts all stored gold into wealth one to one and sets the gold entry to zero. The
        /// cycle runs it after productions, so gold produced this cycle is minted in the same
        /// cycle.
        /// </summary>
        public int PerformMinting()
        {
            int income = GetMintingIncome();

            warehouse[GameManager.main.All.goldResourceType] = 0;

            AddDropWealth(WealthChangeReason.Minting, income);

            return income;
        }

        /// <summary>
        /// Example: towns contributing 5 and 7 labor at taxRate 2 give 24. The cycle handler in
        /// Start does not call this.
        /// </summary>
        public int PerformTaxIncome()
        {
            int income = GetLaborCount();
            income *= taxRate;
            AddDropWealth(WealthChangeReason.Taxes, income);
            return income;
        }

        public int GetTaxIncome()
        {
            return GetLaborCount() * taxRate;
        }

        /// <summary>
        /// Adds each party recruit's wage while the running total is still at most current wealth.
        /// Because the check comes before adding, the total can exceed wealth by up to one wage.
        /// Example: wealth 10 and four recruits at 4 each give totals 4, 8, 12, then 12 &gt; 10
        /// blocks the fourth, for a result of 12.
        /// </summary>
        public int GetWageCosts()
        {
            int wageCosts = 0;

            foreach (var party in parties)
            {
                foreach (Regiment regiment in party.regiments)
                {
                    foreach (Recruit recruit in regiment.recruits)
                    {
                        if(wealth >= wageCosts)
                        {
                            wageCosts += recruit.type.periodicWage;
                        }
                    }                    
                }
            }

            return wageCosts;
        }

        /// <summary>
        /// Uses the same accrual as GetWageCosts, but each recruit also fires the OnWagePay
        /// transition with whether it was paid. Wealth is not changed inside the loop, so once the
        /// total passes wealth, every later recruit in iteration order counts as unpaid. The sum is
        /// then charged as Wages.
        /// </summary>
        public int PerformWageCosts()
        {
            int wageCosts = 0;

            foreach (var party in parties)
            {
                foreach(Regiment regiment in party.regiments)
                {
                    foreach(Recruit recruit in regiment.recruits)
                    {
                        if(wealth >= wageCosts)
                        {
                            wageCosts += recruit.type.periodicWage;

                            TraitManager.CheckAndApplyAllMatchingTransitions(recruit, TraitTransitionWithEvent.EventType.OnWagePay, true, null);
                        }
                        else
                        {
                            TraitManager.CheckAndApplyAllMatchingTransitions(recruit, TraitTransitionWithEvent.EventType.OnWagePay, false, null);
                        }
                    }                    
                }
            }
            AddDropWealth(WealthChangeReason.Wages, -wageCosts);
            return wageCosts;
        }

        /// <summary>
        /// Only towns with a pending level change attempt one; whether it succeeds is decided by
        /// the town's logistics.
        /// </summary>
        public void PerformLogisticAssignments()
        {
            foreach (var town in towns)
            {
                if(town.logistics.pendingLogisticLevelChange != 0)
                {
                    town.logistics.TryChangeLevel();
                }
            }          
        }

        /// <summary>
        /// Sums, per wagon or vessel resource type, the pending unit changes of every town that has
        /// a pending level change.
        /// </summary>
        public Dictionary<ResourceType, int> GetLogisticAssignments()
        {
            Dictionary<ResourceType, int> logisticalResources = new Dictionary<ResourceType, int>();
            foreach (var town in towns)
            {
                if(town.logistics.pendingLogisticLevelChange != 0)
                {
                    var wagonsVesselsChange = town.logistics.GetWagonVesselChangePending();
                    foreach (var wagonVesselChange in wagonsVesselsChange)
                    {
                        logisticalResources[wagonVesselChange.Key] = logisticalResources.GetValueOrDefault(wagonVesselChange.Key, 0) + wagonVesselChange.Value;
                    }
                }
            }
            return logisticalResources;
        }

        /// <summary>
        /// Expands each town's harvest into one entry per transported unit; for example, 3 fish
        /// transported adds fish three times.
        /// </summary>
        public List<ResourceType> GetHarvests()
        {
            List<ResourceType> returnedList = new ();

            foreach (var town in towns)
            {
                town.GetHarvests(out var harvestedTown);

                foreach (var harvestedResource in harvestedTown)
                {
                    for (int i = 0; i < harvestedResource.Value.transported; i++)
                    {
                        returnedList.Add(harvestedResource.Key);
                    }
                }
            }
            return returnedList;
        }

        [Obsolete("Use GetHarvests instead.")]
        public List<ResourceType> GetHarvestsOLD()
        {
            List<ResourceType> returnedList = new List<ResourceType>();
            foreach (var cell in Map.main.EnumerateResourceCells())
            {
                Town CellOwnerTown = Map.main.GetCellOwnerTown(cell);
                if (CellOwnerTown == null || CellOwnerTown.ownerFaction != this)
                {
                    continue; // this is the faction's foreign land.
                }

                Map.main.GetBaseProductionAt(cell, out ResourceType baseProduced, out int baseAmount);
                int bonusAmount = Map.main.GetBonusProductionAt(cell, baseProduced);
                // The per-cell output is capped at the owning town's logistics level.
                int producedAmount = Mathf.Min(baseAmount + bonusAmount, (int)CellOwnerTown.logistics.level);
                for (int i = 0; i < producedAmount; i++)
                {
                    returnedList.Add(baseProduced);
                }
                if (baseProduced == null)
                {
                    Debug.LogError($"empty pruction at {cell} ");
                }
            }
            return returnedList;
        }

        /// <summary>
        /// Adds one warehouse unit per harvest entry, creating any missing entry at 0 first. No
        /// storage limit is applied here.
        /// </summary>
        public void PerformHarvest()
        {
            foreach(var harvest in GetHarvests())
            {
                if(!warehouse.Contains(harvest))
                {
                    warehouse[harvest] = 0;
                }
                warehouse[harvest]++;
            }
        }


        /// <summary>
        /// First retries the obsolete faction-wide queue at the capital, then each town's single
        /// queued recruitment.
        /// </summary>
        public void PerformRecruitments()
        {
            List<Recruitment> recruitmentsToRemove = new List<Recruitment>();
            foreach (var recruitment in recruitmentQueue)
            {
                bool success = PerformRecruitment(recruitment, CapitalTown);
                if(!success)
                {
                    recruitmentsToRemove.Add(recruitment);
                }
            }
            // The list collects failures and replaces the queue, so entries that succeeded leave
            // the queue and failed ones are retried next cycle.
            recruitmentQueue = recruitmentsToRemove;

            foreach (var town in towns)
            {
                // The implicit bool conversion is false for null. The town's entry is cleared only
                // on success, so a blocked recruitment stays queued and retries next cycle.
                if(town.queuedRecruitment && PerformRecruitment(town.queuedRecruitment, town))
                {
                    town.queuedRecruitment = null;
                }
            }
        }

        /// <summary>
        /// Runs only when three checks pass, each flag being true when its requirement is met.
        /// Every input's stock must cover its count, wealth must cover the cost, and either no
        /// input recruit type is needed or the town has a recruit of that type. That recruit, or a
        /// new one, is trained into the output type and given its starter traits, and then inputs
        /// and cost are deducted. Returns whether it ran.
        /// </summary>
        public bool PerformRecruitment(Recruitment recruitment, Town town)
        {
            bool resourceBottleneck = recruitment.inputs.All(x => warehouse[x] >= recruitment.inputs.Count(y => y == x));
            bool wealthBottleneck = wealth >= recruitment.cost;
            Recruit freeRecruit = town.allRecruits.FirstOrDefault(x => x.type == recruitment.inputRecruitType);
            bool freeSlot = recruitment.inputRecruitType == null || freeRecruit != null;
            
            if (resourceBottleneck && freeSlot && wealthBottleneck)
            {              
                // A new recruit is created only when none was found. With a required input type,
                // freeSlot already guarantees that one exists.
                freeRecruit ??= Recruit.NewRecruit(recruitment.outputRecruitType, town);
                freeRecruit.ConvertTo(recruitment.outputRecruitType, transferSlaves: false, shouldApplyTransitionEvents:true, Recruit.ConvertMethod.Training);
                if(recruitType_dependent_starter_traits.TryGetValue(freeRecruit.type, out List<Trait> starterTraits))
                {
                    freeRecruit.traitManager.AddAll(starterTraits);
                }
                foreach (var input in recruitment.inputs)
                {
                    warehouse[input]--;
                }
                AddDropWealth(WealthChangeReason.Training, -recruitment.cost);
            }
            return resourceBottleneck && freeSlot && wealthBottleneck;
        }

        /// <summary>
        /// Instantiates the faction prefab under the scene object named Nations. GameObject.Find
        /// returns null when no such object exists, so it must be in the scene.
        /// </summary>
        public static GameObject CreateFaction()
        {
            GameObject factionObject = Instantiate(PrefabsManager.main.FactionPrefab);
            factionObject.transform.SetParent(GameObject.Find("Nations").transform);
            return factionObject;
        }

        /// <summary>
        /// This is async void, and the turn-end handler calls it without awaiting. Relation updates
        /// and the wealth reset therefore run as soon as it first awaits, before later regiments
        /// finish. Town recruits, living and dead, end their turn first. Then, per regiment, the
        /// last move and automated abilities are issued. It polls until the command queue drains
        /// and nothing is executing, and only then ends that regiment's recruits' turn.
        /// </summary>
        private async void PerformRecruitEndTurns()
        {
            if (GameManager.main.activePlayer != this)
            {
                return;
            }

            foreach (var town in towns)
            {
                foreach(var recruit in town.allRecruits)
                {
                    recruit.OnTurnEnd();
                }
                foreach(var deadRecruit in town.deadRecruits)
                {
                    deadRecruit.OnTurnEnd();
                }
            }

            // Iterates a snapshot so that changes to the party registry during the awaits do not
            // affect the loop; the null check skips parties destroyed meanwhile.
            foreach (var party in parties.ToList())
            {
                if (party == null)
                {
                    continue;
                }
                foreach (Regiment reg in party.regiments)
                {
                    if (!reg.IsDestroyed())
                    {
                        if(reg.LastMoveCommand != null)
                        {
                            // Re-queues the regiment's last move command so it is issued again at
                            // turn end.
                            TestMoveArmy.commandQueue.Enqueue(reg.LastMoveCommand);
                        }
                        foreach (Recruit item in reg.recruits.ToList())
                        {
                            var allAbilities = item.allAbilities;
                            // An automated ability runs only if the recruit currently has it and
                            // GetCommand produces a command.
                            foreach (var automatedAADeclaration in reg.AutomatedActionAbilities)
                            {
                                if (!allAbilities.Contains(automatedAADeclaration))
                                {
                                    continue;
                                }

                                if (!automatedAADeclaration.GetCommand(item, out var command, out var status, out var consumptions, out var probability))
                                {
                                    continue;
                                }
                                automatedAADeclaration.CommandAction(command);
                            }
                        }

                        // && binds tighter than ||, so the loop waits while commands are queued,
                        // or while an active command exists and is executing.
                        while (TestMoveArmy.commandQueue.Count > 0 || TestMoveArmy.activeCommand != null && TestMoveArmy.activeCommand.isExecuting)
                        {
                            await Task.Delay(1);
                        }
                        
                        // Checked again because the executed commands may have destroyed the
                        // regiment. The per-recruit test skips recruits destroyed meanwhile.
                        if (!reg.IsDestroyed())
                        {
                            foreach (Recruit item in reg.recruits.ToList())
                            {
                                if (item)
                                {
                                    item.OnTurnEnd();
                                }
                            }
                            foreach (var deadRecruit in reg.deadRecruits)
                            {
                                deadRecruit.OnTurnEnd();
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// To be ran at the beginning of ingame time step.
        /// </summary>
        private void PerformRecruitBeginTurns()
        {
            if (GameManager.main.activePlayer != this)
            {
                return;
            }

            foreach (var town in towns)
            {
                foreach (var recruit in town.allRecruits)
                {
                    recruit.OnTurnBegin();
                }
            }

            foreach (var party in parties)
            {
                foreach (Regiment reg in party.regiments)
                {
                    foreach (Recruit item in reg.recruits)
                    {
                        item.OnTurnBegin();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the turn callbacks, this runs for every faction on every cycle with no
        /// active-player check, and dead recruits are not included.
        /// </summary>
        private void PerformRecruitEndCycles()
        {
            foreach (var town in towns)
            {
                foreach (var recruit in town.allRecruits)
                {
                    recruit.OnCycleEnd();
                }
            }

            foreach (var party in parties)
            {
                foreach (Regiment reg in party.regiments)
                {
                    foreach (Recruit item in reg.recruits)
                    {
                        item.OnCycleEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Prevents siccity check from complaining
        /// </summary>
        public void OnDestroy()
        {
            GameManager.main.RemoveFaction(this);
        }

        /// <summary>
        /// Runs before any Start, so relations, map perception and the offer dictionary's owner
        /// exist before any turn event. Relations needs this faction as owner so its indexer can
        /// recognise self.
        /// </summary>
        private void Awake()
        {
            perceptedMap = new MapPerception(this);
            tradeOffersDemands.faction = this;
            relations = new Relations(this);
        }

        /// <summary>
        /// The three handlers below are never unsubscribed. Each one starts with this == null,
        /// which uses Unity's overloaded equality to return once the component has been destroyed.
        /// </summary>
        private void Start()
        {
            gameObject.name = naming.noun;
            // Every faction runs this cycle in this order. Harvest adds stock before wages,
            // productions consume it, and minting turns gold into wealth. Maintenance is then
            // charged, consumptions draw the remaining stock, and recruitments spend inputs and
            // wealth. Reordering changes what each step sees; for example, wages are checked
            // against wealth before this cycle's gold is minted.
            GameManager.main.OnGameTurnCycleComplete += () =>
            {
                if (this == null)
                {
                    return;
                }

                PerformLogisticAssignments();
                PerformHarvest();
                PerformWageCosts();
                PerformProductions();
                PerformMinting();
                PerformLogisticsMaintenance();
                PerformConsumptions();
                PerformRecruitments();
                PerformRecruitEndCycles();
            };
            GameManager.main.OnGameTurnEnd += () =>
            {
                if (this == null)
                {
                    return;
                }

                // Only the active player runs turn-end work. The recruit end-turn call may still
                // be awaiting moves when relations are updated and wealth changes are reset.
                if (GameManager.main.activePlayer == this)
                {
                    PerformRecruitEndTurns();

                    PerformRelationUpdates();

                    ResetWealthChanges();
                }
            };
            GameManager.main.OnGameTurnBegin += () =>
            {
                if (this == null)
                {
                    return;
                }

                if (GameManager.main.activePlayer == this)
                {
                    // Warehouse limiting is done here, at the start of the active player's turn,
                    // not during harvest or production.
                    warehouse.LimitAtMax();
                    PerformRecruitBeginTurns();

                    perceptedMap.CalculateCostsToOwnerCapital();

                    // Difficulty bonus of GameManager difficulty times 50; for example, difficulty
                    // 2 adds 100 each turn begin.
                    AddDropWealth(WealthChangeReason.Difficulty, GameManager.main.difficulty * 50);
                }
            };

            // Also computed once in Start, so the perception is ready before the first turn begin.
            perceptedMap.CalculateCostsToOwnerCapital();
        }

        public List<string> eventLogs = new ();

        public StatManager statManager = new StatManager();

        /// <summary>
        /// Looks only at chained routes run by merchants listed on the capital, and only at last
        /// turn's result at the capital. Each route that sold into the capital's warehouse adds one
        /// to that resource. Unless ignored, each route that bought from it subtracts one. Returns
        /// an empty dictionary when the capital, its merchant set, the manager or its route map is
        /// missing.
        /// </summary>
        public Dictionary<ResourceType, int> CountTradeBalance(bool ignoreBoughtFromCapitalRegion = true)
        {
            Dictionary<ResourceType, int> dictionary = new();
            if(CapitalTown == null || CapitalTown.chainedTradeRouteMerchants == null || GameManager.main == null || GameManager.main.tradeManager == null || GameManager.main.tradeManager.MerchantToChainedRoute == null)
            {
                return dictionary;
            }

            foreach (var merchantRoutePair in GameManager.main.tradeManager.MerchantToChainedRoute)
            {
                if (CapitalTown.chainedTradeRouteMerchants.Contains(merchantRoutePair.Key) && merchantRoutePair.Value.tradeResultsLastTurn.ContainsKey(CapitalTown))
                {
                    var stepResults = merchantRoutePair.Value.tradeResultsLastTurn[CapitalTown];
                    // The pattern binds the sold resource, and the bare test uses its implicit
                    // bool conversion, which is false for null.
                    if (stepResults.sold is var sold && sold && stepResults.soldToWarehouse) // sold to capital warehouse.
                    {
                        dictionary[sold] = dictionary.GetValueOrDefault(sold, 0) + 1;
                    }
                    if (!ignoreBoughtFromCapitalRegion)
                    {
                        if (stepResults.bought is var bought && bought && stepResults.boughtFromWarehouse) // bought from capital warehouse.
                        {
                            dictionary[bought] = dictionary.GetValueOrDefault(bought, 0) - 1;
                        }
                    }
                }
            }

            return dictionary;
        }

        public int CountInProductionQueue(Production production) => productionQueue.Count(x => x == production);
        /// <summary>
        /// Counts matching town-level queued recruitments plus copies in the obsolete faction-wide
        /// queue.
        /// </summary>
        public int CountInRecruitmentQueue(Recruitment recruitment)
        {
            return towns.Count(t => t.queuedRecruitment == recruitment) + recruitmentQueue.Count(x => x == recruitment);
        }

        public int CountInputsInProductionQueue(ResourceType resourceType)
        {
            return productionQueue.Sum(x => x.inputs.Count(y => y == resourceType));
        }

        public int CountOutputsInProductionQueue(ResourceType resourceType)
        {
            return productionQueue.Sum(x => x.outputs.Count(y => y == resourceType));
        }

        public int CountInputsInRecruitmentQueue(RecruitType recruitType)
        {
            return towns.Sum(t=> (t.queuedRecruitment != null && t.queuedRecruitment.inputRecruitType == recruitType) ? 1 : 0) + recruitmentQueue.Count(x => x.inputRecruitType == recruitType);
        }

        public int CountInputsInRecruitmentQueue(ResourceType resourceType)
        {
            return towns.Sum(t => t.queuedRecruitment == null ? 0 : t.queuedRecruitment.inputs.Count(r => r == resourceType)) + recruitmentQueue.Sum(x => x.inputs.Count(y => y == resourceType));
        }

        public int CountOutputsInRecruitmentQueue(RecruitType recruitType)
        {
            return towns.Sum(t => (t.queuedRecruitment != null && t.queuedRecruitment.outputRecruitType == recruitType) ? 1 : 0) + recruitmentQueue.Count(x => x.outputRecruitType == recruitType);
        }

        /// <summary>
        /// Queues only when labor suffices, with free productions skipping that check. Each input
        /// must also have stock plus this cycle's harvest plus queued outputs at least equal to the
        /// inputs already reserved by both queues plus this production's own use. Example: with 2
        /// wood stocked, 1 harvested and nothing queued, a production using 2 wood passes (3 &gt;=
        /// 2). A second one fails because 3 &lt; 2 + 2.
        /// </summary>
        public bool AddToQueueIfPossible(Production production)
        {
            if (availableLabor < production.laborCost && production.laborCost > 0)
            {
                return false;
            }
            if (production.inputs.TrueForAll(x => warehouse[x] + GetHarvests().Count(y => y == x) + CountOutputsInProductionQueue(x) >= CountInputsInProductionQueue(x) + CountInputsInRecruitmentQueue(x) + production.inputs.Count(y => y == x)))
            {
                productionQueue.Add(production);
                return true;
            }
            return false;
        }

        public bool RemoveFromQueueIfPossible(Production production)
        {
            return productionQueue.Remove(production);
        }

        /// <summary>
        /// Adds to the obsolete faction-wide queue and relies on CapitalTown when an input recruit
        /// type is set. Unlike the production version, expected harvests and queued outputs are not
        /// counted toward supply.
        /// </summary>
        public bool AddToQueueIfPossible(Recruitment recruitment)
        {
            // With no input recruit type the lifted comparison against null is false, so the labor
            // check passes.
            if (availableLabor < recruitment.inputRecruitType?.labor)
            {
                return false;
            }

            // Requires more capital recruits of the input type than queued recruitments already
            // claim. For example, 2 such recruits with 2 queued blocks another.
            if (recruitment.inputRecruitType != null && CapitalTown.allRecruits.Count(x=> x.type == recruitment.inputRecruitType) <= CountInputsInRecruitmentQueue(recruitment.inputRecruitType))
            {
                return false;
            }
            if (recruitment.inputRecruitType != null && CapitalTown.allRecruits.Count(x => x.type == recruitment.inputRecruitType) <= CountInputsInRecruitmentQueue(recruitment.inputRecruitType))
            {
                return false;
            }
            if (recruitment.inputs.TrueForAll(x => warehouse[x] >= CountInputsInProductionQueue(x) + CountInputsInRecruitmentQueue(x) + recruitment.inputs.Count(y => y == x)))
            {
                recruitmentQueue.Add(recruitment);
                return true;
            }
            return false;
        }

        public bool RemoveFromQueueIfPossible(Recruitment recruitment)
        {
            return recruitmentQueue.Remove(recruitment);
        }

        /// <summary>
        /// All towns become pirate. All parties die.
        /// </summary>
        public void Defeat()
        {
            // The civilian, free and natives states are never defeated; the call logs a warning
            // and returns.
            if(this == GameManager.main.civilianState ||
            this == GameManager.main.freeState ||
            this == GameManager.main.nativesState)
            {
                Debug.LogWarning($"Attempted to defeat a special faction (civilian or free state). Operation aborted.");
                return;
            }

            // Other factions drop their entry for this one. Reading it again through their indexer
            // would create a fresh default relation.
            foreach(var otherFaction in GameManager.main.allFactions)
            {
                if (otherFaction == this || otherFaction == null || otherFaction.relations == null)
                {
                    continue;
                }
                otherFaction.relations.Remove(this);
            }

            // Routes are cancelled while towns and regiments still belong to this faction, so its
            // merchants can still be found.
            var tradeManager = GameManager.main.tradeManager;
            if (tradeManager != null)
            {
                foreach (var town in towns.ToList())
                {
                    foreach (var merchant in town.allRecruits.ToList())
                    {
                        if (tradeManager.MerchantToChainedRoute.TryGetValue(merchant, out var chainedRoute))
                        {
                            chainedRoute.CancelRoute();
                        }
                    }
                }
                foreach (var regiment in Regiment.IterateAllRegiments(this).ToList())
                {
                    foreach (var merchant in regiment.recruits.ToList())
                    {
                        if (tradeManager.MerchantToChainedRoute.TryGetValue(merchant, out var chainedRoute))
                        {
                            chainedRoute.CancelRoute();
                        }
                    }
                }
            }

            Faction freeState = GameManager.main.freeState;
            // A ToList snapshot is needed because setting ownerFaction removes the town from towns
            // during the loop. Towns go to the free state.
            foreach (var town in towns.ToList())
            {
                town.ownerFaction = freeState;
            }
            // Only regiment recruits are killed; town recruits are left in their towns.
            foreach (var regiment in Regiment.IterateAllRegiments(this))
            {
                foreach (var recruit in regiment.recruits)
                {
                    recruit.Die();
                }
            }
            // The faction is deactivated rather than destroyed, so OnDestroy does not run here.
            GameManager.main.RemoveFaction(this);
            gameObject.SetActive(false);
        }
    }
}
