// Actions on towns and on land: the traits holding them and the recruit types carrying the traits. The
// soldier raids ("Raider": plunder, slave raid, massacre, arson, raid a route, demolish) and builds ("Pioneer": farm,
// road, demolish a road, hire a settler); the settler settles a town or founds one; the explorer scouts (prospect, dig
// for antiques, and on the move: ruins, spotting, highland trait); the missionary preaches and prosecutes; the
// diplomat negotiates, gives gifts, gathers rumours, recruits informants and opens trade consulates; the botanist
// saves seeds, plants them and finds plants on the move. Antiques may give a relic, whose holder finds random gifts.
// The faiths and the wealth ladder that plundering moves along are Content.Traits'; the ruins are Content.Map's.
using System.Collections.Generic;
using System.Linq;
using Aoiti.Diplomacy;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Assigned in BuildAbilities. The first seven group abilities that recruit types get as
        /// starter traits; the second line holds marker traits that abilities add, test or remove.
        /// </summary>
        public static Trait raider, pioneer, colonist, scouting, preacher, envoy, herbalist;
        public static Trait persecuted, grateful, informant, highlander, relic, sugarSeeds, tobaccoSeeds;
        /// <summary>The faiths (Content.Traits) that preaching converts to and the inquisition prosecutes.</summary>
        public static TraitGroup religions;
        /// <summary>
        /// These five recruit types are created here, while soldier, explorer, laborer, native and
        /// merchant come from other parts of Content and are only extended here.
        /// </summary>
        public static RecruitType settler, slave, missionary, diplomat, botanist;
        /// <summary>
        /// Each of the three converts a laborer into one of the new agents, with the costs given at
        /// the end of BuildAbilities.
        /// </summary>
        public static Recruitment trainMissionary, trainDiplomat, trainBotanist;
        /// <summary>What the map's ruins become once a scout walks in: the site where antiques are dug.</summary>
        public static DiscoverableTile excavatedRuins;

        /// <summary>
        /// Each ability field is set once in BuildAbilities and then reached through a trait's
        /// abilities list, except that the AI behaviours also name some of them directly.
        /// </summary>
        public static PlunderTownActionAbility plunderTown;
        public static EnslaveActionAbility slaveRaid;
        public static MassacreTownActionAbility massacre;
        public static DestroyTownBuildingAbility arson;
        public static RaidActionAbility raidRoute;
        public static DemolishAbility demolish;
        public static BuildAbility buildFarm;
        public static RoadBuildAbility buildRoad;
        public static DemolishRoadAbility demolishRoad;
        public static CreateSettlerActionAbility hireSettler;
        public static SettleActionAbility settle;
        public static ProspectingActionAbility prospect;
        public static DiscoverAntiquesActionAbility digAntiques;
        public static DiscoverRuinPassiveAbility exploreRuins;
        public static XPonMovementPassiveAbility spotter;
        public static LocationDependentTraitSetterAbility highlands;
        public static PreachReligionActionAbility preach;
        public static InquisitionActiveAbility inquisition;
        public static NegotiateActionAbility negotiatePeace;
        public static PresentGiftActionAbility presentGift;
        public static GatherRumorsActionAbility gatherRumours;
        public static AddTraitToTownResidentAbility recruitInformant;
        public static EstablishTradeConsulateActionAbility tradeConsulate;
        public static SeedSavingActionAbility saveSeeds;
        public static PlantingActionAbility plant;
        public static PlantDiscoveryPassiveActionAbility plantLore;
        public static RandomGiftPassiveAbility relicGifts;

        /// <summary>
        /// Runs at part 45, before BuildAI (50) and BuildAIBehaviours (67), which read settle,
        /// hireSettler, tradeRoute-like abilities and the recruit types made here.
        /// </summary>
        [Part(45)]
        static void BuildAbilities()
        {
            // Marker traits with no abilities: persecuted gates the inquisition, grateful and
            // informant are added by the diplomat's abilities, highlander follows the recruit's
            // tile, and the seed traits link saveSeeds and plant.
            persecuted = Asset<Trait>("Persecuted", t => t.info = "Prosecuted by the inquisition.");
            grateful = Asset<Trait>("Grateful", t => t.info = "Received a gift.");
            informant = Asset<Trait>("Informant", t => t.info = "Passes on what the town says.");
            highlander = Asset<Trait>("Highlander", t => t.info = "Stands on high ground.");
            sugarSeeds = Asset<Trait>("Sugar cane seeds", t => t.info = "Carries sugar cane seeds.");
            tobaccoSeeds = Asset<Trait>("Tobacco seeds", t => t.info = "Carries tobacco seeds.");
            // preach and inquisition share this group, so a faith added here becomes both
            // preachable and prosecutable.
            religions = Asset<TraitGroup>("Religions", g => { g.traits.Add(catholicTrait); g.traits.Add(animistTrait); });
            // Kept local because only plunderTown uses it; the list runs from poorTrait up to
            // veryRichTrait.
            var spoils = Asset<WealthTransitionPassiveAbility>("Spoils", a => a.wealthTraits = List(poorTrait, middleclassTrait, richTrait, veryRichTrait));

            // relic has to exist before relicGifts, whose condition names it, and relicGifts has
            // to exist before relic can list it; so the trait is made first and its abilities are
            // filled in afterward.
            relic = Asset<Trait>("Ancient relic", t => t.info = "An ancient item that brings luck.");
            // gifts come to a regiment: the holder finds them on the road, not at home
            relicGifts = Asset<RandomGiftPassiveAbility>("Relic's luck", a =>
            {
                // The requirement checks the relic over every member of the same regiment, not
                // only the holder.
                a.conditions = List(TraitChange(1, null, null, requirements: new[] { TraitIf(TraitTransition.TraitTarget.AllInSameRegiment_forReg, new[] { relic }) }));
                // A single entry: probability 0.3 of a gold gift drawn from the 10 to 30 range.
                a.giftsLookupTable = List(new RandomGiftPassiveAbility.ProbValPair<float, GiftData> { Probability = 0.3f, Value = GiftOf(GiftData.OnDiscoveryEvent.Gold, g => g.goldGiftAmount = new Vector2Int(10, 30)) });
            });
            relic.abilities = new List<Ability> { relicGifts };

            // Marked discovered from the start, since it only exists once a scout has turned ruins
            // into it.
            excavatedRuins = Asset<DiscoverableTile>("Excavated ruins", t =>
            {
                t.improvementType = ImprovementType.discoverable;
                t.discovered = true;
                t.definition = "Excavated ruins";
                t.staticSpriteSet = new[] { Sprite("excavated ruins") };
            });
            // Set after Asset so that GiftOf runs on the finished tile. Both entries have
            // probability 1: one gives 1 to 3 furs, the other one relic trait.
            excavatedRuins.giftsLookupTable = List(
                new DiscoverableTile.ProbValPair<float, GiftData> { Probability = 1, Value = GiftOf(GiftData.OnDiscoveryEvent.Resource, g => { g.giftableResources = new[] { furs }; g.resourceGiftAmount = new Vector2Int(1, 3); }) },
                new DiscoverableTile.ProbValPair<float, GiftData> { Probability = 1, Value = GiftOf(GiftData.OnDiscoveryEvent.Trait, g => { g.giftableTraits = new[] { relic }; g.traitGiftAmount = 1; }) });

            // A town member with 1 labor and 1 melee strength that starts with the base citizen
            // trait.
            slave = Recruit("Slave", r => { r.isTownPop = true; r.labor = 1; r.meleeStrength = 1; r.starterTraits.Add(baseCitizenTrait); });
            popGrowth.recruitTypesToPickFrom[slave] = slave; // a town's people (the recruitment cheater's pick) all have children
            childbirth.recruitTypesToPickFrom[slave] = slave; // an enslaved townsman keeps his expected child

            // the soldier raids
            plunderTown = Asset<PlunderTownActionAbility>("Plunder town", a =>
            {
                // Label "Plunder town", 2 experience on success.
                Labelled(a, "Plunder town", 2);
                a.brawl = true;
                // At most 3 plunders, 10 gold per plundered target, so 30 gold at most from one
                // action under these settings.
                a.maxPlunderCount = 3;
                a.wealthTransition = spoils;
                a.goldPerPlundered = 10;
                // poorTrait is left out, so a target on the ladder's bottom rung does not match
                // this requirement.
                a.traitRequiredToBeTargeted.Add(middleclassTrait);
                a.traitRequiredToBeTargeted.Add(richTrait);
                a.traitRequiredToBeTargeted.Add(veryRichTrait);
                a.availableInOtherTown = true;
                // The raiding abilities set delayTimeMS to 0, so their results take effect without
                // a wait.
                a.delayTimeMS = 0;
            });
            slaveRaid = Asset<EnslaveActionAbility>("Slave raid", a =>
            {
                Labelled(a, "Slave raid", 2);
                // One captive per action, turned into the slave recruit type and moved into the
                // raiding regiment; only laborers and natives can be taken.
                a.maxEnslavementCount = 1;
                a.moveToRegiment = true;
                a.slaveType = slave;
                a.targatableRecruitTypes.Add(laborer);
                a.targatableRecruitTypes.Add(native);
                a.availableInOtherTown = true;
                a.delayTimeMS = 0;
            });
            // postBrawlMassacreCount is 1 and the action gives 1 experience.
            massacre = Asset<MassacreTownActionAbility>("Massacre", a => { Labelled(a, "Massacre", 1); a.postBrawlMassacreCount = 1; a.delayTimeMS = 0; });
            arson = Asset<DestroyTownBuildingAbility>("Arson", a =>
            {
                Labelled(a, "Arson", 2);
                // Arson succeeds with base probability 0.5 and is allowed only up to Neutral
                // relations; its self-transition is left at the defaults.
                a.requirements = new ActionAbility.Requirements(30);
                a.baseProbability = 0.5f;
                a.MaxDiplomaticRelation = DiplomaticRelation.Neutral;
                a.selfTransitionIfSuccessful = Serialized.Defaults(new TraitTransition());
                a.delayTimeMS = 0;
            });
            // chanceToDecreaseLogisticLevel is 0, so raiding here never lowers the route's
            // logistic level by that chance.
            raidRoute = Asset<RaidActionAbility>("Raid route", a => { Labelled(a, "Raid route", 1); a.AP_Cost = 30; a.chanceToDecreaseLogisticLevel = 0; });
            demolish = Asset<DemolishAbility>("Demolish", a =>
            {
                Labelled(a, "Demolish", 1);
                a.AP_Cost = 30;
                // Only farms can be demolished, in own, enemy and neutral territory alike;
                // returnRate is 0.5 and the opponent's grudge grows by 5.
                a.demolishableTiles = List<improvementTileBase>(farm);
                a.availableInOwnTerritory = a.availableInEnemyTerritory = a.availableInNeutralTerritory = true;
                a.returnRate = 0.5f;
                a.GrudgeEffectToOpponent = 5;
            });
            // Granted to the soldier together with pioneer below.
            raider = Asset<Trait>("Raider", t =>
            {
                t.info = "Plunders, raids and burns.";
                t.abilities = new List<Ability> { plunderTown, slaveRaid, massacre, arson, raidRoute, demolish };
            });

            // the soldier builds
            farm.requirements[timber] = 2;
            // farm is defined in another part; here it gets a 20 building cost and its definition,
            // next to the 2 timber it requires.
            farm.buildingCost = 20;
            farm.definition = "Farm";
            // The chained assignment points the grain, sugar and tobacco tiles to farm as their
            // next improvement, the only tile buildFarm can build.
            grain.tile.nextImprovementTile = sugar.tile.nextImprovementTile = tobacco.tile.nextImprovementTile = farm;
            // Costs 40 AP, and the acting recruit needs at least 20 AP to use it.
            buildFarm = Asset<BuildAbility>("Build farm", a => { Labelled(a, "Build", 1); a.AP_Cost = 40; a.minAPforActingRecruit = 20; a.buildableTileImprovements = List<improvementTileBase>(farm); });
            // The 5 gold is scaled by the count of connected roads, so a tile touching three roads
            // would cost 15 gold; the AP cost is 30 with a 10 AP minimum.
            buildRoad = Asset<RoadBuildAbility>("Build road", a => { Labelled(a, "Build road", 1); a.AP_Cost = 30; a.minAPforActingRecruit = 10; a.goldCost = 5; a.costMultipliedByConnectedRoadCount = true; a.roadTile = road; });
            demolishRoad = Asset<DemolishRoadAbility>("Demolish road", a => { Labelled(a, "Demolish road", 0); a.AP_Cost = 20; });
            settler = Recruit("Settler", r => { r.isTownPop = true; r.labor = 1; r.starterTraits.Add(baseAgentTrait); });
            // Unlike the slave entries, a settler's pick here gives a laborer rather than another
            // settler.
            popGrowth.recruitTypesToPickFrom[settler] = laborer;
            hireSettler = Asset<CreateSettlerActionAbility>("Hire settler", a =>
            {
                Labelled(a, "Hire settler", 1);
                a.settlerTransition = Serialized.Defaults(new TraitTransition());
                // Only laborers can be hired as settlers, and the town needs at least 2 citizens.
                // Each hire costs 20 gold and 20 AP, and colonizeAI uses this ability to make
                // settlers.
                a.sourceToTargetRecruitTypes[laborer] = settler;
                a.minCitizenCountInTownToHireSettler = 2;
                a.actionGoldCost = 20;
                a.actionPointsRequired = 20;
            });
            pioneer = Asset<Trait>("Pioneer", t =>
            {
                t.info = "Builds farms and roads, hires settlers.";
                t.abilities = new List<Ability> { buildFarm, buildRoad, demolishRoad, hireSettler };
            });
            soldier.starterTraits.Add(raider);
            soldier.starterTraits.Add(pioneer);

            // the settler
            settle = Asset<SettleActionAbility>("Settle", a =>
            {
                // Settle gives 5 experience on success, the most of any ability here, and costs
                // 10.
                Labelled(a, "Settle", 5);
                a.ActionCost = 10;
                // The highlighter tile is made as its own asset with the blank sprite.
                a.highlighterTile = Asset<UnityEngine.Tilemaps.Tile>("New town coverage", t => t.sprite = blank);
                a.canFoundNewTown = true;
                // A new town must lie at least 2 tiles from the nearest owned land, and gets a
                // road tile; the settler may instead join an existing town, keeping all
                // transferable traits.
                a.minDistanceToNearestOwnedLand = 2;
                a.roadTileToAdd = road;
                a.canImmigrateToExistingTown = true;
                a.keepAllTransferableTraits = true;
            });
            colonist = Asset<Trait>("Colonist", t => { t.info = "Settles in a town or founds a new one."; t.abilities = new List<Ability> { settle }; });
            settler.starterTraits.Add(colonist);

            // the explorer scouts
            prospect = Asset<ProspectingActionAbility>("Prospect", a =>
            {
                // Prospecting reaches 2 tiles and finds only sugar, tobacco or furs that are still
                // undiscovered.
                Labelled(a, "Prospect", 2);
                a.AP_Cost = 30;
                a.scrapingRange = 2;
                a.discoverableResourceTypes = List(sugar, tobacco, furs);
                a.resourceMustBeUndiscoveredForScraping = true;
            });
            digAntiques = Asset<DiscoverAntiquesActionAbility>("Dig for antiques", a =>
            {
                Labelled(a, "Dig for antiques", 2);
                // The field is set by name, so the compiler does not check the string; renaming
                // the field breaks only this line.
                Serialized.Set(a, "requirements", new ActionAbility.Requirements(30));
                // Digging targets excavatedRuins, the tile that ruins turn into in
                // BuildAbilitiesOnRuins, with probability 0.8.
                a.discoverableRuinTiles.Add(excavatedRuins);
                a.probability = 0.8f;
            });
            exploreRuins = Asset<DiscoverRuinPassiveAbility>("Explore ruins");
            // XP needs fog of war of at least 0.1 and steps costing at least 5 AP, and is
            // multiplied by 5 per step.
            spotter = Asset<XPonMovementPassiveAbility>("Spotter", a => { a.min_FOW_for_XP_gain = 0.1f; a.min_step_AP_cost_for_XP_gain = 5; a.xp_multiplier_per_step = 5; });
            highlands = Asset<LocationDependentTraitSetterAbility>("Highlands", a =>
            {
                // Only hills and mountains count: standing on one adds highlander, and standing
                // elsewhere removes it, so the trait follows the recruit's current tile.
                var onHighGround = new LocationDependentTraitSetterAbility.LocationDependentStatus
                {
                    useOnlyTopologyTiles = true,
                    topologyTiles = new SerializableHashSet<topologyTile>(new[] { hills, mountains }),
                    transitionsOnSuccess = List(TransitionAdding(highlander)),
                    transitionsOnFail = List(Serialized.Defaults(new TraitTransition { traitsToRemoveOnSuccess = List(highlander) })),
                };
                a.LocationDependentStatusList = List(onHighGround);
            });
            scouting = Asset<Trait>("Scout", t =>
            {
                t.info = "Prospects, digs for antiques, explores ruins and spots from high ground.";
                t.abilities = new List<Ability> { prospect, digAntiques, exploreRuins, spotter, highlands };
            });
            // explorer is built in another part; here it gains the scout trait.
            explorer.starterTraits.Add(scouting);

            // the missionary
            var sermon = Asset<converterPassiveAbilityWithinTownOrRegiment>("Sermon", a =>
            {
                // The matrix is asymmetric: catholicTrait's row gives animistTrait 0.3 and
                // animistTrait's row gives catholicTrait 0.4, with 0.5 set as the default. A
                // successful conversion adds newlyConvertTrait.
                a.defaultConversionProbability = 0.5f;
                a.baseConversionProbabilityMatrix[catholicTrait] = new SerializableDictionary<Trait, float> { { animistTrait, 0.3f } };
                a.baseConversionProbabilityMatrix[animistTrait] = new SerializableDictionary<Trait, float> { { catholicTrait, 0.4f } };
                a.traitsToAddUponSuccessfulConversion = List(newlyConvertTrait);
            });
            // Preaching runs the sermon converter at range 1, costs 30 AP and is limited to the
            // religions group.
            preach = Asset<PreachReligionActionAbility>("Preach", a => { Labelled(a, "Preach", 1); a.converterPA = sermon; a.range = 1; a.convertibleReligions = religions; a.APcost = 30; });
            inquisition = Asset<InquisitionActiveAbility>("Inquisition", a =>
            {
                Labelled(a, "Inquisition", 2);
                a.AP_Cost = 30;
                a.religionsTraitGroup = religions;
                a.hereticsMustHaveTransitionProbabilityAboveZero = true;
                // The blocker tests persecuted on the recruit itself, and success adds persecuted,
                // so a recruit can be persecuted once and a second inquisition on it is blocked.
                a.transitionOnInquisition = Serialized.Defaults(new TraitTransition { blockers = new[] { SelfHas(persecuted) }, traitsToAddOnSuccess = List(persecuted) });
            });
            preacher = Asset<Trait>("Preacher", t => { t.info = "Preaches the faith and prosecutes heretics."; t.abilities = new List<Ability> { preach, inquisition }; });
            // Wage 1; the missionary starts with the catholic faith as well as the preacher trait.
            missionary = Recruit("Missionary", r => { r.periodicWage = 1; r.starterTraits.AddRange(new[] { baseAgentTrait, catholicTrait, preacher }); });

            // the diplomat
            negotiatePeace = Asset<NegotiateActionAbility>("Negotiate peace", a =>
            {
                Labelled(a, "Negotiate peace", 5);
                // Moves the relation to AtPeace at a base cost of 20 gold; lacking gold gives a
                // 0.2 penalty, and the grudge impact upon a gift is 10.
                a.newDiplomaticState = DiplomaticRelation.AtPeace;
                a.discriminationSettings = discrimination;
                a.baseGoldCost = 20;
                a.lackOfGoldPenalty = 0.2f;
                a.grudgeImpactUponGift = 10;
            });
            // The 20-gold gift goes only to negotiable opponents and adds grateful to them.
            presentGift = Asset<PresentGiftActionAbility>("Present gift", a => { Labelled(a, "Present gift", 1); a.onlyNegotiableOpponents = true; a.giftAmount = 20; a.traitTransitionOnOpponentPostSuccessfulGift = TransitionAdding(grateful); });
            gatherRumours = Asset<GatherRumorsActionAbility>("Gather rumours", a => { Labelled(a, "Gather rumours", 2); a.revealTradeRouteTowns = true; });
            recruitInformant = Asset<AddTraitToTownResidentAbility>("Recruit informant", a =>
            {
                Labelled(a, "Recruit informant", 2);
                // With addTraitOnlyIfAbsent, a resident who is already an informant does not get
                // the trait again; the action needs at least 30 AP.
                a.addTraitOnlyIfAbsent = true;
                a.objectTransition = TransitionAdding(informant);
                a.minAP_requirement = 30;
            });
            // The action bar shows "Establish trade consulate" while the asset is named "Trade
            // consulate".
            tradeConsulate = Asset<EstablishTradeConsulateActionAbility>("Trade consulate", a => { Labelled(a, "Establish trade consulate", 3); a.AP_cost = 30; });
            envoy = Asset<Trait>("Envoy", t =>
            {
                t.info = "Negotiates, gives gifts, gathers rumours, recruits informants and opens trade consulates.";
                t.abilities = new List<Ability> { negotiatePeace, presentGift, gatherRumours, recruitInformant, tradeConsulate };
            });
            // The diplomat costs a wage of 2 and adds 2 to the score, against 1 wage for the
            // missionary and the botanist.
            diplomat = Recruit("Diplomat", r => { r.periodicWage = 2; r.scoreContribution = 2; r.starterTraits.AddRange(new[] { baseAgentTrait, envoy }); });

            // the botanist
            saveSeeds = Asset<SeedSavingActionAbility>("Save seeds", a =>
            {
                Labelled(a, "Save seeds", 2);
                // Sugar gives sugarSeeds and tobacco gives tobaccoSeeds; the transition's base
                // probability is 0.8, and if tobacco's 0.2 bonus is added to it, tobacco would
                // reach 1.0.
                a.min_extraction_count = 1;
                a.AP_cost = 30;
                a.seedableResources[sugar] = sugarSeeds;
                a.seedableResources[tobacco] = tobaccoSeeds;
                a.traitTransition = Serialized.Defaults(new TraitTransition { baseProbability = 0.8f });
                a.seedingProbabiltyBonuses[tobacco] = 0.2f;
            });
            plant = Asset<PlantingActionAbility>("Plant", a =>
            {
                Labelled(a, "Plant", 3);
                // A failed planting costs 30 AP and a success sets AP to zero; each trial uses one
                // seed, only on own land without an improvement.
                a.AP_cost_onFail = 30;
                a.zero_AP_on_success = true;
                a.seedConsumedPerTrial = 1;
                // This map is the inverse of saveSeeds' map, so each seed trait turns back into
                // the resource it came from.
                a.seedTraitToResource[sugarSeeds] = sugar;
                a.seedTraitToResource[tobaccoSeeds] = tobacco;
                a.transition = Serialized.Defaults(new TraitTransition());
                a.noImprovementAllowed = true;
                a.onlyOnOwnLand = true;
            });
            // Plant lore finds sugar and tobacco, the two resources with seed traits.
            plantLore = Asset<PlantDiscoveryPassiveActionAbility>("Plant lore", a => a.discoverableResourceTypes = List(sugar, tobacco));
            herbalist = Asset<Trait>("Herbalist", t => { t.info = "Saves seeds, plants them and spots wild plants."; t.abilities = new List<Ability> { saveSeeds, plant, plantLore }; });
            botanist = Recruit("Botanist", r => { r.periodicWage = 1; r.starterTraits.AddRange(new[] { baseAgentTrait, herbalist }); });

            // All three trainings take a laborer, with the numbers 15, 25 and 15 passed as the
            // last argument.
            trainMissionary = Recruitment("Train missionary", laborer, missionary, 15);
            trainDiplomat = Recruitment("Train diplomat", laborer, diplomat, 25);
            trainBotanist = Recruitment("Train botanist", laborer, botanist, 15);
            // These Concat calls append to arrays that earlier parts filled and replace them with
            // new arrays; if an earlier array were null, Concat would throw ArgumentNullException.
            recruitTypes = recruitTypes.Concat(new[] { settler, slave, missionary, diplomat, botanist }).ToArray();
            recruitments = recruitments.Concat(new[] { trainMissionary, trainDiplomat, trainBotanist }).ToArray();
            traits = traits.Concat(new[] { raider, pioneer, colonist, scouting, preacher, envoy, herbalist, persecuted, grateful, informant, highlander, relic, sugarSeeds, tobaccoSeeds }).ToArray();
        }

        /// <summary>The map's ruins (Content.Map) give their gift once: a scout walking in leaves them excavated.</summary>
        [Part(66)]
        static void BuildAbilitiesOnRuins()
        {
            // Ruins replace themselves with excavatedRuins, which digAntiques targets, so a ruin
            // is explored once and can then be dug.
            ruins.replaceTile = true;
            ruins.tileToReplace = excavatedRuins;
        }

        /// <summary>The action bar's label, and the experience a success gives.</summary>
        static void Labelled(ActionAbility ability, string label, int experience)
        {
            // Every action ability here goes through this helper, so each has both a label and an
            // experience value set.
            ability.label = label;
            ability.experienceOnSuccess = experience;
        }

        /// <summary>
        /// Used for grateful, informant and highlander: a default transition whose success adds one
        /// trait.
        /// </summary>
        static TraitTransition TransitionAdding(Trait trait) => Serialized.Defaults(new TraitTransition { traitsToAddOnSuccess = List(trait) });

        /// <summary>The recruit itself has the trait.</summary>
        static TraitTransition.TraitCondition SelfHas(Trait trait)
        {
            var condition = new TraitTransition.TraitCondition { target = TraitTransition.TraitTarget.Self };
            // A minimum age of 0 means any recruit that holds the trait, however recently added,
            // meets the condition.
            condition.requiredTraitAndMinAges[trait] = 0;
            return condition;
        }

        static GiftData GiftOf(GiftData.OnDiscoveryEvent discoveryEvent, System.Action<GiftData> settings)
        {
            // Defaults are applied before settings runs, so the caller's values are not
            // overwritten by them.
            var gift = Serialized.Defaults(new GiftData { discoveryEvent = discoveryEvent });
            settings(gift);
            return gift;
        }
    }
}
