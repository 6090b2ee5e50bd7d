// The traits that citizens and units carry and the passives they run each turn (Recruit.OnTurnBegin, OnTurnEnd,
// OnCycleEnd), with the trait transitions of game events: culture (names) and religion (conversion), family (a child
// born, a trait removed after its turns), fortune (wealth), hunger (consumption events, flight), discontent (similarity,
// agitation, rebellion, resistance), refugees (flight, migration, settling), and the units' own (morale and desertion,
// action-point bonus, vision, gifts, weather, the trespass grudge).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;
using static Aoiti.Traits.TraitTransition;
using EventType = Aoiti.Traits.TraitTransitionWithEvent.EventType;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Culture and religion traits come from CultureTrait and ReligionTrait, which mark them
        /// permanent and kept through training, retiring and garrisoning; Newly Convert lasts three
        /// seasons.
        /// </summary>
        public static Trait latinTrait, germanicTrait, mesoamericanTrait, catholicTrait, animistTrait, newlyConvertTrait;
        /// <summary>
        /// Parent and Expected Parent drive births through childbirth; Recent Parent lasts two
        /// seasons and blocks a new pregnancy in the meantime.
        /// </summary>
        public static Trait townsfolkTrait, parentTrait, expectingTrait, recentParentTrait;
        public static CreateRecruitPassiveAbility childbirth;
        /// <summary>
        /// The wealth classes run poor, middleclass, rich, very rich, which is the order
        /// WealthTransitionPassiveAbility receives them in; hungry and starving come from the meal
        /// consumption event.
        /// </summary>
        public static Trait poorTrait, middleclassTrait, richTrait, veryRichTrait, hungryTrait, starvingTrait;
        /// <summary>
        /// Discriminated leads to dissatisfied, dissatisfied to protesting and protesting to
        /// resistance; a refugee gains immigrant when he settles.
        /// </summary>
        public static Trait discriminatedTrait, dissatisfiedTrait, protestingTrait, resistanceTrait, refugeeTrait, immigrantTrait;
        /// <summary>
        /// Conscript goes to soldiers and Pathfinder to explorers; OnSea and SeaSick are set by the
        /// shared Weather ability.
        /// </summary>
        public static Trait conscriptTrait, pathfinderTrait, onSeaTrait, seaSickTrait;
        /// <summary>The settling of refugees: retiring into the town next to the regiment, as immigrants.</summary>
        public static RetireActionAbility settleDown;

        /// <summary>
        /// Order matters: every trait is created before any transition, condition or ability refers
        /// to it, because the arrays and lists built here capture each field's current value, and a
        /// field that is still null would be stored as null. laborer, native, soldier, explorer,
        /// meal and the base unit, agent and citizen traits come from other builders.
        /// </summary>
        [Part(25)]
        static void BuildTraits()
        {
            // TraitNamed gives each trait the sprite of the same name, so these names also pick
            // the art.
            parentTrait = TraitNamed("Parent", "May have children.");
            expectingTrait = TraitNamed("Expected Parent", "Expects a child.");
            poorTrait = TraitNamed("Poor", "Lives from hand to mouth.");
            middleclassTrait = TraitNamed("middleclass", "Makes a modest living.");
            richTrait = TraitNamed("Rich", "Lives well.");
            veryRichTrait = TraitNamed("Very Rich", "Employs others.");
            hungryTrait = TraitNamed("Hungry", "Went without a meal.");
            starvingTrait = TraitNamed("Starving", "Went without meals for seasons.");
            discriminatedTrait = TraitNamed("Discriminated", "Differs from the neighbours.");
            dissatisfiedTrait = TraitNamed("Dissatisfied", "Has grievances.");
            protestingTrait = TraitNamed("Protesting", "Protests in the streets.");
            resistanceTrait = TraitNamed("Resistance", "Resists the town's owner.");
            refugeeTrait = TraitNamed("Immigrating Refugee", "Seeks a new home.");
            townsfolkTrait = TraitNamed("Townsfolk", "A citizen.");
            conscriptTrait = TraitNamed("Conscript", "Serves far from home: morale falls in the field and recovers in a town.");
            pathfinderTrait = TraitNamed("Pathfinder", "Knows the land: more action points on land, sees further, finds things.");
            onSeaTrait = TraitNamed("OnSea", "At sea.");
            seaSickTrait = TraitNamed("SeaSick", "Sick from the sea.");

            // Each list of names is a single string with the names separated by \n, passed whole
            // to the name-giver ability; Mesoamerican passes null last names, so CultureTrait
            // gives it no last-name ability.
            latinTrait = CultureTrait("Latin", "Juan\nPedro\nDiego\nAlonso\nIsabel\nMaria\nCatalina\nJoão\nAfonso\nBeatriz\nLeonor\nInés",
                "Garcia\nFernandes\nLopez\nPereira\nSanchez\nCosta\nRomero\nSilva\nMartins\nTorres");
            germanicTrait = CultureTrait("Germanic", "John\nWilliam\nThomas\nRichard\nHenry\nAgnes\nJoan\nAlice\nMargery\nEdith",
                "Smith\nTaylor\nCooper\nFletcher\nBaker\nTurner\nWright\nMiller\nThatcher");
            mesoamericanTrait = CultureTrait("MezoAmerican", "Itzel\nCitlali\nCuauhtli\nXochitl\nTenoch\nYaotl\nNayeli\nMetztli\nTochtli\nMixtli", null);
            // Created before Preaching, which adds it on every successful conversion.
            newlyConvertTrait = TemporaryTrait("Newly Convert", "Has lately taken a new faith.", 3);
            catholicTrait = ReligionTrait("Catholic");
            animistTrait = ReligionTrait("Animist");
            // One Preaching asset serves both faiths. Its matrix holds two entries: keyed
            // Catholic, 0.02 for Animist; keyed Animist, 0.1 for Catholic.
            // defaultConversionProbability is 0.02.
            var preaching = Asset<converterPassiveAbilityWithinTownOrRegiment>("Preaching", a =>
            {
                a.defaultConversionProbability = 0.02f;
                a.baseConversionProbabilityMatrix[catholicTrait] = new SerializableDictionary<Trait, float> { { animistTrait, 0.02f } };
                a.baseConversionProbabilityMatrix[animistTrait] = new SerializableDictionary<Trait, float> { { catholicTrait, 0.1f } };
                a.traitsToAddUponSuccessfulConversion = List(newlyConvertTrait);
            });
            catholicTrait.abilities.Add(preaching);
            animistTrait.abilities.Add(preaching);

            // family: a parent expects a child, the child is born, the parent is a recent parent for two seasons
            recentParentTrait = TemporaryTrait("Recent Parent", "Has a newborn child.", 2);
            // a birth is certain in a town of up to 100 neighbours, less likely past that and none from 200 on
            expectingTrait.abilities.Add(childbirth = Asset<CreateRecruitPassiveAbility>("Childbirth", a =>
            {
                // The transition removes Expected Parent and adds Recent Parent, which the
                // parent's cycle-end transition below lists as a blocker, so a new pregnancy waits
                // out those two seasons.
                a.baseTransition = TraitChange(2, new[] { expectingTrait }, new[] { recentParentTrait },
                    promoters: new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new Trait[] { baseCitizenTrait }, contribution: -0.01f) });
                a.recruitTypesToPickFrom[laborer] = laborer;
                a.recruitTypesToPickFrom[native] = native;
                a.recruitTypesToPickFrom[soldier] = laborer; // a townsman who took up arms (resistance) keeps his expected child
                // Only the two faiths are listed to carry over to the child; no culture trait is
                // in this list.
                a.traitsToCarryToChild = new[] { catholicTrait, animistTrait };
            }));
            // At each cycle end, a parent aged at least one season may become an Expected Parent
            // at 0.06, plus 0.01 for each other parent in town: with four such parents, 0.06 + 4 ×
            // 0.01 = 0.10. Each blocker is its own Self condition for a single trait.
            WithTransitions(parentTrait, OnEvent(EventType.OnCycleEnd, TraitChange<TraitTransitionWithEvent>(0.06f, null, new[] { expectingTrait },
                requirements: new[] { TraitIf(TraitTarget.Self, new[] { parentTrait }, minAge: 1) },
                promoters: new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { parentTrait }, contribution: 0.01f) },
                blockers: new[] { expectingTrait, recentParentTrait, hungryTrait, starvingTrait }.Select(t => TraitIf(TraitTarget.Self, new[] { t })).ToArray())));

            // fortune: wealth drifts with the town's sales; the very rich employ a poor neighbour
            veryRichTrait.abilities.Add(Asset<ClassDependentLaborAffectorPassiveAbility>("Workshop", a => a.bonusMultiplier = 0.25f));
            // At 0.2, a very rich citizen lifts a poor neighbour to middleclass and in exchange
            // drops from very rich to rich.
            veryRichTrait.abilities.Add(Asset<EffectOtherCitizenPassiveAbility>("Patronage", a =>
            {
                a.baseProbability = 0.2f;
                a.Conditions = new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { poorTrait }) };
                a.traitExchangesForTarget[poorTrait] = middleclassTrait;
                a.traitsToRemoveOnSuccessInHostRecruit = new[] { veryRichTrait };
                a.traitsToAddOnSuccessInHostRecruit = new[] { richTrait };
            }));

            // hunger: the meal a citizen needs each season, eaten or not (the consumption event), and flight from famine
            WithTransitions(hungryTrait, OnEvent(EventType.OnConsumption, TraitChange<TraitTransitionWithEvent>(1, new[] { hungryTrait }, new[] { starvingTrait },
                requirements: new[] { TraitIf(TraitTarget.Self, new[] { hungryTrait }, minAge: 2) }), meal, false));
            immigrantTrait = TemporaryTrait("Immigrant", "Settled here lately.", 4);
            // ReturnToLaborer is false here and true in Go home below; the retiree gains Immigrant
            // for four seasons.
            settleDown = Asset<RetireActionAbility>("Settle down", a => { a.label = "Settle down"; a.ReturnToLaborer = false; a.traitsToBeAddedToTheRetiree = List(immigrantTrait); });
            // A refugee searches with size 4 and settles through settleDown; once he has been a
            // refugee for two seasons, the turn-end spontaneous action below can also settle him
            // by the road.
            refugeeTrait.abilities.Add(Asset<ImmigratingRefugeePassiveAbility>("Seek a new home", a => { a.freeRoaming = true; a.SearchSize = 4; a.retireAbility = settleDown; }));
            refugeeTrait.abilities.Add(Asset<SpontaneousBehaviourPassiveAbility>("Settle by the road", a => a.spontaneousActions = List(new SpontaneousActionInfo
            {
                eventType = EventType.OnTurnEnd,
                conditions = List(TraitIf(TraitTarget.Self, new[] { refugeeTrait }, minAge: 2)),
                actions = List<ActionAbility>(settleDown),
            })));
            // At 0.1, removes hungry, starving and dissatisfied and adds Immigrating Refugee; this
            // one asset is run both by Famine and by dissatisfied citizens.
            var flight = Asset<CreateRefugeePassiveAbility>("Flight", a => a.traitTransition = TraitChange(0.1f, new[] { hungryTrait, starvingTrait, dissatisfiedTrait }, new[] { refugeeTrait }));
            // Famine runs Flight at turn end while another citizen in town is starving; cycle-end
            // abilities get an empty array rather than null.
            starvingTrait.abilities.Add(Asset<CompoundPassiveAbility>("Famine", a =>
            {
                a.conditions = new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { starvingTrait }) };
                a.applicableEndTurnAbilities = new IEndTurnAbility[] { flight };
                a.applicableCycleEndAbilities = new ICycleEndAbility[0];
            }));

            // discontent: the odd one out in a town is discriminated, the discontented stir their poor neighbours up and
            // protest, protesters rise against the town's owner, and the resistance goes home or seizes the town
            WithTransitions(discriminatedTrait, OnEvent(EventType.OnCycleEnd, TraitChange<TraitTransitionWithEvent>(0.3f, null, new[] { dissatisfiedTrait })));
            dissatisfiedTrait.abilities.Add(flight);
            // At 0.2, the dissatisfied host makes dissatisfied a poor neighbour who is neither
            // dissatisfied nor protesting, then swaps his own Dissatisfied for Protesting.
            dissatisfiedTrait.abilities.Add(Asset<EffectOtherCitizenPassiveAbility>("Grievances", a =>
            {
                a.baseProbability = 0.2f;
                a.Conditions = new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { poorTrait }, blocking: new[] { dissatisfiedTrait, protestingTrait }) };
                a.traitsToAddOnSuccessForTarget = new[] { dissatisfiedTrait };
                a.traitsToRemoveOnSuccessInHostRecruit = new[] { dissatisfiedTrait };
                a.traitsToAddOnSuccessInHostRecruit = new[] { protestingTrait };
            }));
            var goHome = Asset<RetireActionAbility>("Go home", a => { a.label = "Go home"; a.ReturnToLaborer = true; });
            resistanceTrait.abilities.Add(Asset<ResistancePassiveAbility>("Partisans", a =>
            {
                // Set by field name through Serialized.Set, so a renamed field on
                // ResistancePassiveAbility isn't caught at compile time; the enemy check uses a
                // range of 2.
                Serialized.Set(a, "retireAbility", goHome);
                Serialized.Set(a, "seizeAbility", Asset<SeizeControlAbility>("Seize the town", s => s.label = "Seize the town"));
                Serialized.Set(a, "checkForEnemyRange", 2);
            }));
            protestingTrait.abilities.Add(Asset<LaborAffectorPassiveAbility>("On strike", a => a.percentChange = 0));
            protestingTrait.abilities.Add(Asset<RebellionPassiveAbility>("Uprising", a =>
            {
                // Base 0.25, plus 0.25 for each other protester and 0.1 for each other
                // dissatisfied citizen in town, with a unit in town as the blocker: with two
                // protesters and one dissatisfied, 0.25 + 2 × 0.25 + 0.1 = 0.85. The rebel must
                // have protested for at least one season.
                a.rebellionTransition = TraitChange(0.25f, new[] { protestingTrait, dissatisfiedTrait }, new[] { resistanceTrait },
                    requirements: new[] { TraitIf(TraitTarget.Self, new[] { protestingTrait }, minAge: 1) },
                    promoters: new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { protestingTrait }, contribution: 0.25f), TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { dissatisfiedTrait }, contribution: 0.1f) },
                    blockers: new[] { TraitIf(TraitTarget.AllInTownButSelf_forTown, new Trait[] { baseUnitTrait }) });
                a.joinByConditions = List(TraitIf(TraitTarget.AllInTownButSelf_forTown, new[] { protestingTrait }));
            }));

            // the citizens' common lot (hidden): fortune, regard of the neighbours, meals, the will to resist invaders
            townsfolkTrait.hiddenInRecruitUI = townsfolkTrait.hiddenInTownUI = true;
            townsfolkTrait.abilities.Add(Asset<WealthTransitionPassiveAbility>("Fortunes", a =>
            {
                a.wealthTraits = List(poorTrait, middleclassTrait, richTrait, veryRichTrait);
                // Sales of 0 to 100 map linearly to scores of 0 to 0.5: sales of 50 give 0.25.
                a.OutgoingSalesSumToWealthScore = AnimationCurve.Linear(0, 0, 100, 0.5f);
                // The base scores lean the poor up (+0.05) and the rich down (-0.05, very rich
                // -0.1); hunger, starvation and each very rich neighbour count against the score.
                a.traitToBaseScore = new SerializableDictionary<Trait, float> { { poorTrait, 0.05f }, { middleclassTrait, 0 }, { richTrait, -0.05f }, { veryRichTrait, -0.1f } };
                a.SelfTraitToScoreContribution = new SerializableDictionary<Trait, float> { { hungryTrait, -0.2f }, { starvingTrait, -0.4f } };
                a.OthersTraitsToScoreContribution = new SerializableDictionary<Trait, float> { { veryRichTrait, -0.02f } };
                a.recruitTypeToScoreContribution = new SerializableDictionary<RecruitType, float>();
            }));
            townsfolkTrait.abilities.Add(Asset<similarityBasedTransitionPassiveAbility>("Neighbours' regard", a =>
            {
                // A DiscriminationSettings asset of its own, separate from Content.discrimination,
                // whose curve reaches 1 at a count of 4 rather than 10; the faith traits weigh 1
                // and the culture traits 0.5.
                a.discriminationSettings = Asset<DiscriminationSettings>("Neighbours' discrimination", s =>
                {
                    s.countToScoreMultiplier = AnimationCurve.Linear(0, 0, 4, 1);
                    s.discriminationScoreForTraits = new SerializableDictionary<Trait, float> { { catholicTrait, 1 }, { animistTrait, 1 }, { latinTrait, 0.5f }, { germanicTrait, 0.5f }, { mesoamericanTrait, 0.5f } };
                });
                a.discriminationScoreToTraitLookupTable = new LookupTable<float, Trait> { { 0.5f, discriminatedTrait } };
            }));
            townsfolkTrait.abilities.Add(Asset<simpleResistanceWillAffectorPassiveAbility>("Love of home", a =>
            {
                a.baseScore = 1;
                // Against a base of 1, Dissatisfied counts -2 and Poor -1.
                a.TraitsToResistance = new SerializableDictionary<Trait, int> { { dissatisfiedTrait, -2 }, { poorTrait, -1 } };
            }));
            // Townsfolk become Hungry on a failed meal and lose both Hungry and Starving on a
            // successful one; together with Hungry's own transition above, this makes the chain
            // fed, hungry, starving.
            WithTransitions(townsfolkTrait,
                OnEvent(EventType.OnConsumption, TraitChange<TraitTransitionWithEvent>(1, null, new[] { hungryTrait }), meal, false),
                OnEvent(EventType.OnConsumption, TraitChange<TraitTransitionWithEvent>(1, new[] { hungryTrait, starvingTrait }, null), meal, true));
            var faith = Asset<complexResistanceWillAffectorPassiveAbility>("Faith against invaders", a => { a.checkForSimilarity = true; a.PenaltyForSharing = -2; a.BonusForNotSharing = 2; });
            catholicTrait.abilities.Add(faith);
            animistTrait.abilities.Add(faith);

            // units: a conscript's morale wears off in the field and comes back in a town; at its lowest he deserts
            conscriptTrait.abilities.Add(Asset<StatAffectorPassiveAbility>("Field hardship", a => { a.callWhenAssembled = true; a.DiciplinePointsEffect = new MinMaxInt(-10, -3); }));
            conscriptTrait.abilities.Add(Asset<StatAffectorPassiveAbility>("Barracks rest", a => { a.callWhenGarrisoned = true; a.callWhenAssembled = false; a.DiciplinePointsEffect = new MinMaxInt(10, 25); }));
            // With maxDisciplinePoints at 40 and the trait at least two seasons old, there is a
            // 0.3 chance to drop Conscript; keepAllOldTraits keeps the rest of his traits.
            conscriptTrait.abilities.Add(Asset<RetirePassiveAbility>("Desertion", a =>
            {
                a.maxDisciplinePoints = 40;
                a.minTraitAge = 2;
                a.transition = TraitChange(0.3f, new[] { conscriptTrait }, null);
                a.keepAllOldTraits = true;
            }));

            // agents: the pathfinder marches further on land, sees further and finds things on the way
            pathfinderTrait.abilities.Add(Asset<ActionPointBonusPassiveAbility>("Forced march", a =>
            {
                // Set by name through Serialized.Set: 30 action points to self, 10 within a
                // regiment, and MaxActionPoints of 200.
                Serialized.Set(a, "BonusToSelf", 30);
                Serialized.Set(a, "BonusInRegiment", 10);
                Serialized.Set(a, "MaxActionPoints", 200);
            }));
            pathfinderTrait.abilities.Add(Asset<visionRangeExpanderPassiveAbility>("Spyglass", a => a._visionRangeBonus = 1));
            pathfinderTrait.abilities.Add(Asset<RandomGiftPassiveAbility>("Finds", a =>
            {
                // The gift needs a pathfinder aged at least one season in the same regiment; the
                // table's only entry, at 0.2, gives 5 to 15 gold.
                a.conditions = List(TraitChange(1, null, null, requirements: new[] { TraitIf(TraitTarget.AllInSameRegiment_forReg, new[] { pathfinderTrait }, minAge: 1) }));
                a.giftsLookupTable = List(new RandomGiftPassiveAbility.ProbValPair<float, GiftData> { Probability = 0.2f, Value = Serialized.Defaults(new GiftData { discoveryEvent = GiftData.OnDiscoveryEvent.Gold, goldGiftAmount = new Vector2Int(5, 15) }) });
            }));

            // every moving unit and agent: the weather at sea, and the grudge of the nation whose land it enters
            var weather = Asset<LocationDependentTraitSetterAbility>("Weather", a =>
            {
                // Uses land, with OnLand false and an empty topology set; the success transition
                // adds OnSea, and the fail transition removes OnSea and SeaSick together, so
                // seasickness is cleared along with OnSea.
                a.LocationDependentStatusList = List(new LocationDependentTraitSetterAbility.LocationDependentStatus
                {
                    useLand = true,
                    OnLand = false,
                    topologyTiles = new SerializableHashSet<topologyTile>(),
                    transitionsOnSuccess = List(TraitChange(1, null, new[] { onSeaTrait })),
                    transitionsOnFail = List(TraitChange(1, new[] { onSeaTrait, seaSickTrait }, null)),
                });
                // At turn begin, a 0.3 chance to become SeaSick after at least one season at sea.
                a.OnTurnBeginTransitions = List(TraitChange(0.3f, null, new[] { seaSickTrait }, requirements: new[] { TraitIf(TraitTarget.Self, new[] { onSeaTrait }, minAge: 1) }));
            });
            var trespass = Asset<GrudgeOnTrespassPassiveAbility>("Trespass", a => a.ignoreOverSea = true);
            // The same Weather and Trespass assets go on the base unit trait and the base agent
            // trait, so every unit and agent shares them.
            foreach (var moving in new[] { baseUnitTrait, baseAgentTrait })
            {
                moving.abilities.Add(weather);
                moving.abilities.Add(trespass);
            }

            // Laborers and natives both start as townsfolk, parents and poor; natives also get
            // Mesoamerican culture and Animist faith.
            foreach (var citizen in new[] { laborer, native })
            {
                citizen.starterTraits.AddRange(new[] { townsfolkTrait, parentTrait, poorTrait });
            }
            native.starterTraits.AddRange(new[] { mesoamericanTrait, animistTrait });
            // onRefugeeRecruitType points native back to native itself.
            native.onRefugeeRecruitType = native;
            soldier.starterTraits.Add(conscriptTrait);
            explorer.starterTraits.Add(pathfinderTrait);
            // Appends to the shared traits array, which BuildTechs2 and BuildTrade extend as well;
            // each Concat builds a new array.
            traits = traits.Concat(new[]
            {
                latinTrait, germanicTrait, mesoamericanTrait, catholicTrait, animistTrait, newlyConvertTrait, townsfolkTrait, parentTrait, expectingTrait,
                recentParentTrait, poorTrait, middleclassTrait, richTrait, veryRichTrait, hungryTrait, starvingTrait, discriminatedTrait, dissatisfiedTrait,
                protestingTrait, resistanceTrait, refugeeTrait, immigrantTrait, conscriptTrait, pathfinderTrait, onSeaTrait, seaSickTrait,
            }).ToArray();
        }

        /// <summary>A trait with its art (named sprites) and no abilities yet.</summary>
        static Trait TraitNamed(string name, string info) => Asset<Trait>(name, t =>
        {
            t.info = info;
            // Both sprite sizes take the one sprite of the trait's name; the new abilities list
            // lets later builders call Add without a null check.
            t.sprite16 = t.sprite32 = Sprite(name);
            t.abilities = new List<Ability>();
        });

        /// <summary>A trait that removes itself after the given seasons (removeAfterNTurnsPassiveAbility).</summary>
        static Trait TemporaryTrait(string name, string info, int seasons)
        {
            Trait trait = TraitNamed(name, info);
            trait.temporaryTrait = true;
            trait.expectedMaxAge = seasons;
            trait.showTownUIInfo = Trait.ShowTownUIInfo.remainingTurns;
            // The removal ability is named after the trait plus " wears off" and removes this
            // trait once it reaches the given number of seasons: Newly Convert at 3, Recent Parent
            // at 2, Immigrant at 4.
            trait.abilities.Add(Asset<removeAfterNTurnsPassiveAbility>(name + " wears off", a => { a.minAgeToRemove = seasons; a.traitToRemove = trait; }));
            return trait;
        }

        /// <summary>A people's culture: kept for life, and it names the people born to it.</summary>
        static Trait CultureTrait(string name, string firstNames, string lastNames)
        {
            // info reads, for example, "Latin culture."; KeptTrait keeps the trait for life.
            Trait trait = KeptTrait(TraitNamed(name, $"{name} culture."));
            trait.abilities.Add(Asset<FirstnameGiverPassiveAbility>(name + " first names", a => a.FirstNames = firstNames));
            if (lastNames != null)
            {
                trait.abilities.Add(Asset<LastnameGiverPassiveAbility>(name + " last names", a => a.LastNames = lastNames));
            }
            return trait;
        }

        static Trait ReligionTrait(string name) => KeptTrait(TraitNamed(name, $"{name} faith."));

        static Trait KeptTrait(Trait trait)
        {
            // Sets the four keep flags and returns the same instance, so the calls can nest.
            trait.permanentTrait = trait.keepWhenTrained = trait.keepWhenRetired = trait.keepWhenGarrisoned = true;
            return trait;
        }

        /// <summary>A transition as an asset file holds it (no list left null).</summary>
        static TraitTransition TraitChange(float probability, Trait[] remove, Trait[] add, TraitCondition[] requirements = null, TraitCondition[] promoters = null, TraitCondition[] blockers = null)
        {
            // Fixes T to TraitTransition; the generic form also builds the
            // TraitTransitionWithEvent values used by OnEvent.
            return TraitChange<TraitTransition>(probability, remove, add, requirements, promoters, blockers);
        }

        static T TraitChange<T>(float probability, Trait[] remove, Trait[] add, TraitCondition[] requirements = null, TraitCondition[] promoters = null, TraitCondition[] blockers = null) where T : TraitTransition, new()
        {
            // Null arguments become empty lists or arrays, so every transition is stored with all
            // five collections present: TraitChange(1, null, add) gives an empty remove list and
            // empty condition arrays.
            return Serialized.Defaults(new T
            {
                baseProbability = probability,
                traitsToRemoveOnSuccess = (remove ?? new Trait[0]).ToList(),
                traitsToAddOnSuccess = (add ?? new Trait[0]).ToList(),
                requirements = requirements ?? new TraitCondition[0],
                promoters = promoters ?? new TraitCondition[0],
                blockers = blockers ?? new TraitCondition[0],
            });
        }

        /// <summary>The transition run on a game event (of a resource consumed or not, for the consumption event).</summary>
        static TraitTransitionWithEvent OnEvent(EventType eventType, TraitTransitionWithEvent transition, Object associatedObject = null, bool success = false)
        {
            // Changes the given transition in place and returns it, so the call nests inside
            // WithTransitions.
            transition.eventType = eventType;
            transition.EventAssociatedObject = associatedObject;
            transition.eventSuccess = success;
            return transition;
        }

        /// <summary>Recruits of the target having each required trait (at least minAge seasons old) and none of the blocking ones.</summary>
        static TraitCondition TraitIf(TraitTarget target, Trait[] required, Trait[] blocking = null, float contribution = 1, int minAge = 0)
        {
            // Every required trait gets the same minAge and every blocking trait age 0;
            // contribution defaults to 1.
            var condition = Serialized.Defaults(new TraitCondition { target = target, probabilityContribution = contribution, multiplyProbabilityByMatch = true });
            foreach (Trait trait in required)
            {
                condition.requiredTraitAndMinAges[trait] = minAge;
            }
            foreach (Trait trait in blocking ?? new Trait[0])
            {
                condition.blockingTraitAndMinAges[trait] = 0;
            }
            return condition;
        }

        /// <summary>The trait's transitions on events, then the trait's own OnEnable (as Unity loads the asset: fields first).</summary>
        static void WithTransitions(Trait trait, params TraitTransitionWithEvent[] transitions)
        {
            // The list is read by field name and cast, so the cast throws if that field isn't a
            // List<TraitTransitionWithEvent>. The transitions are appended before OnEnable is
            // called through reflection, so OnEnable sees them.
            var list = (List<TraitTransitionWithEvent>)Serialized.Get(trait, "traitsModifications");
            list.AddRange(transitions);
            typeof(Trait).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(trait, null);
        }
    }
}
