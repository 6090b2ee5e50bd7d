/*
 * Central singleton that runs the turn cycle of a faction strategy map. Start registers the
 * instance, fills allFactions if it is empty, seeds market prices and subscribes handlers to the
 * turn events. ActivateNextFaction steps activePlayer through allFactions. After the last faction
 * it fires OnGameTurnCycleComplete, which runs the end-of-cycle pipeline in a fixed order: prices,
 * growth, trade, taxes, scores, stats, logistics decay, influence, roads, town removal and the
 * victory check. Town influence comes from InfluenceSettings.GetInfluences and is smoothed toward
 * those targets each cycle. The default delegates reach the instance through the static main
 * field, so they need Start to have run first.
 */
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using EasyButtons;
using S3L;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using static PlantationSettings;
using System.Runtime.CompilerServices;
public class GameManager : MonoBehaviour {
    /// <summary>
    /// Assigned by Start to the first instance only; the default turn delegates and UnloadGame go
    /// through it rather than through this.
    /// </summary>
    public static GameManager main;
    /// <summary>
    /// -1 means unset. Awake replaces it with Random.Range(0, 10), whose int upper bound is
    /// exclusive, so the result is 0 to 9.
    /// </summary>
    public int seed = -1;
    /// <summary>
    /// The check reads the date before it advances, because date.NextTurn is subscribed after the
    /// default cycle delegate, so roads change during the cycle that ends in Summer.
    /// </summary>
    public bool expandShrinkRoadsInSummer = true;

    /// <summary>
    /// Holds the weights of the influence model; GetInfluences returns raw targets and
    /// CalculateInfluences eases stored values toward them.
    /// </summary>
    [Serializable]
    public struct InfluenceSettings
    {
        public float discriminationMultiplier;
        public DiscriminationSettings culturalDifferenceSettings => PrefabsManager.main.culturalDifferenceSettings;
        [Header("impact per trade route that passes through town.")]
        public float tradeRouteModifier;
        [Header("impact per logistic level")]
        public float logisticModifier;
        [Header("impact due to being capital")]
        public float capitalModifier;
        [Header("impact per Soldier in the town vicinity")]
        public float militaryModifier;
        public float offset;
        [Header("determines min influence for handing over from rebels(free states)")]
        public float thresholdPerPopForSwitchingOwnerForRebels;
        public float thresholdForSwitchingOwnerForOthers;
        [Header("speed the values are lerped to the target")]
        [Range(0, 1)]
        public float lerpSpeed;
        /// <summary>
        /// Sums one value per faction, and the owner always gets an entry even when it is zero. For
        /// example, logisticModifier 2 at logistics level 3 plus capitalModifier 5 gives the owner
        /// 2*3+5 = 11 before the other terms. Dead merchants, faction-less merchants and merchants
        /// of the free or civilian state are skipped.
        /// </summary>
        public Dictionary<Faction, float> GetInfluences(Town town)
        {
            var newInfDict = new Dictionary<Faction, float>();
            //load the owner 
            var townOwner = town.ownerFaction;
            //add logistics influence
            newInfDict[townOwner] = newInfDict.GetValueOrDefault(townOwner, 0) + logisticModifier * town.logistics.level;
            //add capital influence
            if (town.isCapital) newInfDict[townOwner] = newInfDict.GetValueOrDefault(townOwner, 0) + capitalModifier;
            
            //add effects of trade routes
            foreach (var merchant in town.chainedTradeRouteMerchants)
            {
                if (merchant.died || merchant.faction == null) continue;
                if (merchant.faction == GameManager.main.freeState || merchant.faction == GameManager.main.civilianState) continue;
                newInfDict[merchant.faction] = newInfDict.GetValueOrDefault(merchant.faction, 0) + tradeRouteModifier;
            }

            //add effects of towns in vicinity
            var myvicinity = town.cellsInVicinity;
            // A town counts as nearby when its vicinity shares at least one cell key with this
            // town's vicinity. The scan walks every town, so the cost grows with town count times
            // vicinity size.
            var townsInVicinity = Town.allTowns.Values.Where(t => t != null && t.cellsInVicinity.Any(c => myvicinity.ContainsKey(c.Key)));
            var myrecruits = town.allRecruits;
            foreach (var otherTown in townsInVicinity)
            {
                if (otherTown == town) continue;
                // The score goes to the neighbour's owner, even when that owner is this town's own
                // faction.
                var discriminationScore = discriminationMultiplier * culturalDifferenceSettings.CalculateDiscriminationScore(myrecruits, otherTown.allRecruits);
                newInfDict[otherTown.ownerFaction] = newInfDict.GetValueOrDefault(otherTown.ownerFaction, 0) + discriminationScore;
            }

            //add effects of military units in vicinity
            foreach (var item in myvicinity)
            {
                var regimentAtPlace = Regiment.GetRegimentAt(item.Key);
                if(regimentAtPlace == null || regimentAtPlace._isDestroyed) continue;
                var regFaction = regimentAtPlace.party.faction;
                if(regFaction == null || regFaction == GameManager.main.civilianState || regFaction == townOwner) continue;
                // A recruit counts as a soldier by its disguise type when it has one, otherwise by
                // its real type. For example, 4 soldiers with militaryModifier 0.5 add 2.
                newInfDict[regFaction] = newInfDict.GetValueOrDefault(regFaction, 0) + regimentAtPlace.recruits.Count(x=>x.disguiseType?.isSoldier ?? x.type.isSoldier) * militaryModifier;
            }

            // The offset is added once to each faction that already has an entry, so factions with
            // no contribution stay absent. The key snapshot lets the loop write values while it
            // iterates.
            if(offset != 0) 
                foreach (var item in newInfDict.Keys.ToArray()) 
                    newInfDict[item] += offset;

            return newInfDict;
        }
    }
    

    [HeaderAttribute("Factions in the game")]
    public List<Faction> allFactions;
    [HeaderAttribute("Enter players that will be played by human players in hotseat mode")]
    public Faction[] hotseatFactions;
    [HeaderAttribute("the player that the game view is currently set for")]
    public Faction localPlayer;
    [HeaderAttribute("the player currently playing")]
    public Faction activePlayer;

    public OrderSettings orderSettings => PrefabsManager.main.orderSettings;
    public PlantationSettings plantationSettings => PrefabsManager.main.plantationSettings;

    [Header("difficulty settings, higher easier")]
    public int _difficulty = 1;
    [Header("Manages Replantation")]
    public SerializableDictionary<ResourceType, PlantationCondition> replantationConditions;

    [Header("Used for spontenaous road spreading")]
    public roadTile basicRoadTile;

    [Header("Manages trade")]
    public TradeManager tradeManager;

    [Header("influence settings determine the exchange of towns between factions")]
    public InfluenceSettings influenceSettings;

    [Header("market determine the prices")]
    public Market market;

    [Header("determines which resources are automatically converted to other resources locally if they are not carried over. Made primarily for food")]
    public LocalProduction localFoodProduction;
    [Serializable]
    public class LocalProduction
    {
        public List<ResourceType> inputTypes;
        public int inputPerProduct;
        public ResourceType outputType;
    }
    [Serializable]
    public class AllObjects
    {
        public BuildingType[] buildingTypes;
        [SerializeField] ResourceType[] _allResourceTypes;
        [Header("Important resource types")]
        public ResourceType goldResourceType;
        public ResourceType vesselResourceType;
        public ResourceType wagonResourceType;
        public ResourceType mealType;
        public ResourceType beverageType;
        public ResourceType seasoningType;
        public ResourceType sweetType;
        public ResourceType cigarType;
        public ResourceType bookType;
        public ResourceType artworkType;
        [SerializeField] Production[] _allProductions;
        [SerializeField] Recruitment[] _allRecruitments;
        [SerializeField] RecruitType[] _allRecruitTypes;
        [SerializeField] public SerializableDictionary<RecruitType, Trait> _originRecTypeToTrait;
        [SerializeField] Trait[] _allTraits;
        [Header("Obsolete: Use Trait's own keepWhenXXXX attribute")]
        [Obsolete("use Trait's own keepWhenXXXX attribute")]
        [SerializeField] Trait[] _transferrableTraits;
        [Header("Base Traits")]
        public BaseTrait BaseUnitTrait;
        public BaseTrait BaseAgentTrait;
        public BaseTrait BaseCitizenTrait;
        [Header("Resources to be sought/ Raw resources")]
        public ResourceType[] resourcesSoughtByTowns;

        public ResourceType[] ResourceTypes => _allResourceTypes;
        public Production[] Productions => _allProductions;
        public Recruitment[] Recruitments => _allRecruitments;
        public RecruitType[] RecruitTypes => _allRecruitTypes;
        public SerializableDictionary<RecruitType, Trait> originRecTypeToTrait => _originRecTypeToTrait;
        public Trait[] traits => _allTraits;
    }


    #region Fields
    [Header("All lists all SerializableObjects used in the game. Seperate from AssetReferences, because this is more structured.")]
    public AllObjects All;
    /// <summary>
    /// Play starts in Winter 1500, turn 0, and advances one season per full cycle of factions.
    /// </summary>
    public Date date = new Date(Date.enum_seasons.Winter, 1500, 0);
    /// <summary>
    /// A faction wins with at least half of the towns or half of the population; otherwise the top
    /// score wins once endYear is reached.
    /// </summary>
    public VictoryConditions victoryConditions = new VictoryConditions()
    {
        endYear = 1650,
        winningPopFraction = 0.5f,
        winningTownFraction = 0.5f
    };
    #endregion

    /// <summary>
    /// Awake runs before Start, so the seed is settled before any Start code could read it.
    /// </summary>
    private void Awake()
    {
        Debug.LogWarning("GAmeManager Awake");
        if (seed == -1)
        {
            seed = UnityEngine.Random.Range(0, 10);
        }
    }
    #region Properties
    public int difficulty { get { return _difficulty; } set { _difficulty = value; } }
    #endregion

    #region Gameplay Loop

    /// <summary>
    /// Requests a one-level drop instead of changing the level directly, and repeats the request
    /// every cycle while the town stays empty and above level 0.
    /// </summary>
    void DecreaseLogisticsOfEmptyTowns()
    {
        foreach (Town town in Town.allTowns.Values)
        {
            if (town != null && town.population == 0 && town.logistics.level > 0)
            {
                town.logistics.pendingLogisticLevelChange = -1;
            }
        }
    }
    public PopGrowthSettings growthSettings => PrefabsManager.main.popGrowthSettings;
    public EndGameSetings endGameSettings => PrefabsManager.main.endGameSettings;

    void CalculatePopGrowths()
    {
        foreach (var item in Town.allTowns)
        {
            item.Value.ApplyContributionToPopGrowth();
        }
    }
    /// <summary>
    /// For each vicinity cell of each town that holds a road tile revealing resources, those
    /// resources are added to the owner's visible resource map. The cell is skipped when the owner,
    /// its perceived map or that resource map is missing.
    /// </summary>
    void CalculateRoadRevealedResources()
    {
        foreach (var item in Town.allTowns)
        {
            foreach (var roadCell in item.Value.cellsInVicinity)
            {
                var road = Map.main.GetRoadTile(roadCell.Key);
                if (road != null && road.revealedResources != null)
                {
                    var townOwner = item.Value.ownerFaction;
                    if (townOwner != null && townOwner.perceptedMap != null && townOwner.perceptedMap.visibleResourceMap != null)
                        townOwner.perceptedMap.visibleResourceMap.AddRange(roadCell.Key, road.revealedResources);
                }
            }
        }
    }
    /// <summary>
    /// Rebuilds each town's influence table every cycle. Factions missing from the new targets are
    /// dropped rather than faded out, and new factions ease up from 0. For example, an old value of
    /// 10, a target of 20 and lerpSpeed 0.25 give 12.5.
    /// </summary>
    void CalculateInfluences()
    {
        foreach (var item in Town.allTowns)
        {
            var town = item.Value;
            var newInfDict = new SerializableDictionary<Faction, float>(influenceSettings.GetInfluences(item.Value));
            foreach (var faction in newInfDict.Keys.ToArray())
            {
                newInfDict[faction] = Mathf.Lerp(
                    town.influences.GetValueOrDefault(faction, 0),
                    newInfDict[faction], influenceSettings.lerpSpeed);
            }
            town.influences = newInfDict;
            
            // Only free-state towns change owner here. The bar scales with population: 0.1 per pop
            // at 200 pop needs 20.
            if (town.ownerFaction == main.freeState)
            {
                var ThresholdForHandingOverInfluenceForRebels = influenceSettings.thresholdPerPopForSwitchingOwnerForRebels * town.population;
                // The table always holds at least the owner, so Aggregate never sees an empty
                // sequence; on a tie the later entry wins.
                var topInf = newInfDict.Aggregate((x, y) => x.Value > y.Value ? x : y);
                if (topInf.Key != town.ownerFaction && topInf.Value >= ThresholdForHandingOverInfluenceForRebels)
                {
                    EventReporter.ReportMessage(Color.red, new Faction[] { town.ownerFaction, topInf.Key }, (string)new SmartString($"{town.name} has opted to join {topInf.Key.naming.noun}!"), false);
                    town.ownerFaction = topInf.Key;
                }
            }
        }
    }
    /// <summary>
    /// Scores are reset and then rebuilt from town contributions, recruits stationed in towns and
    /// recruits in every party's regiments.
    /// </summary>
    void CalculateScores()
    {
        foreach (var faction in allFactions)
        {
            faction.score = 0;
        }
        foreach (var town in Town.allTowns.Values)
        {
            if (town == null) continue;
            var faction = town.ownerFaction;
            faction.score += town.scoreContribution;
            foreach (var recruit in town.allRecruits)
            {
                faction.score += recruit.type.scoreContribution;
            }
        }
        foreach (var party in Party.allParties)
        {
            party.faction.score += party.regiments.Sum(r => r.recruits.Sum(rec => rec.type.scoreContribution));
        }
    }
    /// <summary>
    /// Runs after CalculateScores in the cycle, so the recorded stats include this cycle's scores.
    /// </summary>
    void CalculateStats()
    {
        foreach (var faction in allFactions)
        {
            faction.statManager.RecordTurnStats(faction);
        }
    }
    /// <summary>
    /// Loops over a list copy so the town collection can change while towns are destroyed. Unity
    /// defers Destroy until the end of the frame, so the towns still exist for the remaining
    /// handlers of this cycle.
    /// </summary>
    async void DestroyMarkedTowns()
    {
        foreach (Town town in Town.allTowns.Values.ToList())
        {
            if (town.markedForDestruction)
            {
                Destroy(town.gameObject);
            }
        }
        await Task.Yield();
    }
    /// <summary>
    /// All last-turn results are cleared before any route runs, so each route's results cover only
    /// this cycle. The keys are copied so the dictionary can change while routes run or are
    /// cancelled.
    /// </summary>
    public void PerformTradeRoutes()
    {
        var tradeRouteDict = tradeManager.MerchantToChainedRoute;
        //we empty out the results
        foreach (var item in tradeRouteDict)
        {
            item.Value.tradeResultsLastTurn.Clear();
        }
        foreach (var item in new List<Recruit>(tradeRouteDict.Keys))
        {
            if(item == null) tradeRouteDict[item].CancelRoute();
            else tradeRouteDict[item].RunRoute(true, out _, out _, out _);
        }
    }

    /// <summary>
    /// Only regular factions collect taxes; the free, civilian and native states are skipped.
    /// </summary>
    public void PerformTaxes()
    {
        foreach (var faction in allFactions)
        {
            if (faction == freeState || faction == civilianState || faction == nativesState) continue;
            faction.PerformTaxIncome();
        }
    }
    public void ExpandShrinkRoads()
    {
        foreach (var town in Town.allTowns)
        {
            town.Value.ExpandShrinkRoadSystem(0, 3);
        }
    }
    #endregion
    #region Set up

    /// <summary>
    /// Handlers are appended after the default logging delegates and run in subscription order: AI
    /// first, then production automation, trade offers, and the path-to-route table. Market prices
    /// start from a random seed between -999 and 998.
    /// </summary>
    public void Start()
    {
        Debug.LogWarning("GAmeManager Start");
        if (allFactions.Count == 0)
        {
            allFactions = FindObjectsOfType<Faction>(false).ToList();
        }
        if (main == null)
        {
            main = this;
        }
        else
        {
            Debug.LogError("There cannot be more than one GameManager");
        }
        market.SetupInitialPricesRandomly(UnityEngine.Random.Range(-999, 999));
        
        OnGameTurnBegin += () =>
        {
            // activePlayer is read when the event fires, so each handler acts on the faction whose
            // turn is beginning.
            activePlayer.AIbehaviour?.Initiate(activePlayer);
        };
        OnGameTurnBegin += () =>
        {
            activePlayer.CheckAutomateProductionAllocation();
        };
        OnGameTurnBegin += () =>
        {
            activePlayer.CheckAutomateTradeOffersBids();
        };
        OnGameTurnBegin += () =>
        {
            tradeManager.FillPathToRouteDict();
        };

        // This is appended after the default cycle pipeline, so every pipeline step, including the
        // victory check, sees the date before it advances.
        OnGameTurnCycleComplete += () =>
        {
            date.NextTurn();
            EventReporter.ReportMessage(Color.white, main.allFactions.ToArray(), (string)new SmartString($"______{main.date}______"), true);
        };
        // After a 0.25-second delay, ResetView fires OnGameStep_Async once.
        Invoke(nameof(ResetView), 0.25F);

        Debug.LogWarning("GameManager Start ended");
    }
    [ContextMenu("Reset View")]
    public void ResetView()
    {
        OnGameStep_Async();
    }
    #endregion
    #region turn system
    /// <summary>
    /// Replaces every turn delegate with an empty one, which drops all subscribers, including the
    /// default cycle pipeline, so later invocations do nothing.
    /// </summary>
    [Button]
    public void UnloadGame()
    {
        main.OnGameStep = () => { };
        main.OnGameStep_Async = () => { };
        main.OnGameTurnEnd = () => { };
        main.OnGameTurnBegin = () => { };
        main.OnGameTurnCycleComplete = () => { };
    }
    private void OnApplicationQuit()
    {
        // Freezes time-scaled updates before the delegates are cleared.
        Time.timeScale = 0;
        UnloadGame();
    }

    public UnityAction OnGameStep = () => { Debug.Log("OnGameStep"); };
    public UnityAction OnGameStep_Async = () => { Debug.Log("OnGameStepAsync"); };
    public UnityAction OnGameTurnEnd = () => { Debug.Log("OnGameTurnEnd"); };
    public UnityAction OnGameTurnBegin = () => { Debug.Log("OnGameTurnBegin"); };

    /// <summary>
    /// Order matters: prices first, trade before taxes, scores before stats, and the logistics
    /// decay request before influence. Marked towns are removed after influence is calculated, and
    /// the victory check runs last. Builds whose version ends in "demo" also call
    /// EndGameIfDemoAsync.
    /// </summary>
    public UnityAction OnGameTurnCycleComplete = () => { Debug.Log("OnGameTurnCycleComplete"); main.market.RecalculatePrices(0.2F); main.CalculatePopGrowths(); main.PerformTradeRoutes(); main.PerformTaxes(); main.CalculateScores(); main.CalculateStats(); main.DecreaseLogisticsOfEmptyTowns(); 
            main.CalculateInfluences();
            if(main.expandShrinkRoadsInSummer && main.date.season == Date.enum_seasons.Summer) main.ExpandShrinkRoads();
            main.DestroyMarkedTowns();
            
            if(Application.version.EndsWith("demo")) TestMoveArmy.main.EndGameIfDemoAsync();
            main.VictoryDefeatCheck();
        };
    [HideInInspector]
    public List<EventReporter.EventLog> events = new List<EventReporter.EventLog>();
    /// <summary>
    /// With 3 factions and the active one at index 2, the index becomes 3, which equals the count,
    /// so the cycle completes and play wraps to index 0. The cycle fires before activePlayer
    /// changes, so its handlers still see the last faction as active. A faction not in the list
    /// gives IndexOf -1, which moves play to index 0 without completing a cycle.
    /// </summary>
    public void ActivateNextFaction()
    {
        var ind = allFactions.IndexOf(activePlayer);
        ind += 1;
        if (ind == allFactions.Count())
        {
            OnGameTurnCycleComplete();
            ind = 0;
        }
        activePlayer = allFactions[ind];
        if (hotseatFactions.Contains(activePlayer)) localPlayer = activePlayer;
    }
    #endregion

    #region Faction Management
    public Faction freeState, civilianState, nativesState;
    [Serializable]
    public enum FactionType
    {
        European, FreeState, CivilianState, Natives
    }
    /// <summary>
    /// Both calls reassign hotseatFactions with the returned array. An added faction goes to the
    /// end of the turn order.
    /// </summary>
    public void RemoveFaction(Faction faction)
    {
        allFactions.Remove(faction);
        hotseatFactions = hotseatFactions.RemoveAll(faction);
    }
    public void AddFaction(Faction faction)
    {
        allFactions.Add(faction);
        hotseatFactions = hotseatFactions.AddtoArray(faction);
    }

    /// <summary>
    /// Defeats are resolved first, over a copy of allFactions so that Defeat can change the list.
    /// The first regular faction in list order that meets either threshold wins. For example, with
    /// 20 towns and winningTownFraction 0.5, 10 towns are enough. The enqueued command carries no
    /// winner.
    /// </summary>
    public void VictoryDefeatCheck()
    {
        // First, check for individual faction defeats
        foreach (var faction in allFactions.ToList())
        {
            if (faction == freeState || faction == civilianState || faction == nativesState)
                continue;

            if (faction.towns.Count() == 0)
            {
                if (hotseatFactions.Contains(faction))
                {
                    var endGameCommand = new EndGameSetings.EndGameCommand();
                    TestMoveArmy.commandQueue.Enqueue(endGameCommand);
                }
                faction.Defeat();
            }
        }

        // Calculate map-wide stats
        int totalMapPopulation = Town.allTowns.Values.Sum(t => t.population);
        int totalMapTowns = Town.allTowns.Count;

        Faction potentialWinner = null;

        // Check victory condition for every regular faction
        foreach (var faction in allFactions)
        {
            // Skip special factions
            if (faction == freeState || faction == civilianState || faction == nativesState)
                continue;

            int factionPop = faction.towns.Sum(t => t.population);
            int factionTowns = faction.towns.Count();

            // Check threshold victory
            if (factionPop >= totalMapPopulation * victoryConditions.winningPopFraction ||
                factionTowns >= totalMapTowns * victoryConditions.winningTownFraction)
            {
                potentialWinner = faction;
                break;
            }
        }
        // Because the date has not advanced yet, this fallback applies to the cycle played in
        // Winter of endYear, and the top score among regular factions wins.
        if (potentialWinner == null && 
            date.year == victoryConditions.endYear && 
            date.season == Date.enum_seasons.Winter)
        {
            potentialWinner = allFactions
                .Where(f => f != freeState && f != civilianState && f != nativesState)
                .OrderByDescending(f => f.score)
                .FirstOrDefault();
        }
        if(potentialWinner != null)
        {
            var tt = new EndGameSetings.EndGameCommand();
            TestMoveArmy.commandQueue.Enqueue(tt);
        }
    }

    /// <summary>
    /// Only logs the winner and the reason.
    /// </summary>
    void TriggerVictory(Faction winner, string reason)
    {
        Debug.Log($"GAME OVER: {winner.naming.noun} wins via {reason}!");
    }
    #endregion

    #region SpecialActorManagement

    #endregion
    /// <summary>
    /// One season per completed cycle, so four cycles make a year.
    /// </summary>
    [Serializable]
    public struct Date
    {
        public enum enum_seasons
        {
            Winter, Spring, Summer, Fall
        }
        public static int startingYear = 1500;
        public static enum_seasons startingMonth = enum_seasons.Winter;
        public int turnNo;
        public enum_seasons season;
        public static int endingYear = 1650;
        public int year;
        public Date(enum_seasons month, int year, int turn = 0)
        {
            season = month;
            this.year = year;
            turnNo = turn;
        }
        /// <summary>
        /// Fall rolls over to Winter and the year goes up, for example Fall 1520 becomes Winter
        /// 1521. The other seasons rely on the enum order for season++.
        /// </summary>
        public void NextTurn()
        {
            turnNo++;
            if (season == enum_seasons.Fall)
            {
                season = enum_seasons.Winter;
                year++;
            }
            else
            {
                season++;
            }
        }
        /// <summary>
        /// Converts through SmartString like ToString, while ToRawString uses plain interpolation.
        /// </summary>
        public static implicit operator string(Date date)
        {
            return (string)new SmartString($"{date.season} of {date.year}");
        }
        public override string ToString()
        {
            return (string)new SmartString($"{season} of {year}");
        }
        public string ToRawString()
        {
            return $"{season} of {year}";
        }
        public SmartString ToSmartString()
        {
            return new SmartString($"{season} of {year}");
        }
    }

    /// <summary>
    /// Both fractions are compared with &gt;= against map-wide totals, so a value of 0.5 means half
    /// or more.
    /// </summary>
    [System.Serializable]
    public struct VictoryConditions
    {
        [Header("Fraction of towns needed to win (0-1)")]
        public float winningTownFraction;
        
        [Header("Fraction of population needed to win (0-1)")]
        public float winningPopFraction;
        
        [Header("Year by which victory must be achieved")]
        public int endYear;
    }
}
