// Traits and their abilities, recruit types and recruitments.
using System.Collections.Generic;
using Aoiti.Parties;
using Aoiti.Traits;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Base traits tag a recruit's kind; only the unit trait changes a default, being set not
        /// to be kept when the recruit is trained.
        /// </summary>
        public static BaseTrait baseUnitTrait, baseAgentTrait, baseCitizenTrait;
        /// <summary>A soldier's trait whose cycle-end passive (StatAffectorPassiveAbility) adds a point of experience each cycle.</summary>
        public static Trait drilled;
        public static Trait[] traits;

        public static RecruitType laborer, native, soldier, crossbowman, explorer, merchant;
        public static RecruitType[] recruitTypes;

        public static Recruitment trainSoldier, trainCrossbowman, trainExplorer, trainMerchant;
        public static Recruitment[] recruitments;

        [Part(20)]
        static void BuildUnits()
        {
            baseUnitTrait = Asset<BaseTrait>("Unit", t => t.keepWhenTrained = false);
            baseAgentTrait = Asset<BaseTrait>("Agent");
            baseCitizenTrait = Asset<BaseTrait>("Citizen");
            // Drilled sets its one ability to be called both when garrisoned and when assembled,
            // and the trait itself is flagged to stay on the recruit after retirement.
            drilled = Asset<Trait>("Drilled", t =>
            {
                t.info = "Drills each season: +1 experience.";
                t.keepWhenRetired = true;
                t.abilities = new List<Ability>
                {
                    Asset<StatAffectorPassiveAbility>("Drill", a => { a.callWhenGarrisoned = true; a.callWhenAssembled = true; a.ExperienceEffects = new MinMaxInt(1, 2); })
                };
            });
            // BuildWindowsArt, at Part 65, walks this array to give traits their sprites, so a
            // trait left out of it gets no named sprite.
            traits = new Trait[] { baseUnitTrait, baseAgentTrait, baseCitizenTrait, drilled };

            // Laborers and natives are town population with one labor each, differing in melee
            // strength (2 against 5); only laborers have a periodic meal requirement.
            laborer = Recruit("Laborer", r => { r.isTownPop = true; r.labor = 1; r.meleeStrength = 2; r.periodicRequirements.Add(meal); r.starterTraits.Add(baseCitizenTrait); });
            native = Recruit("Native", r => { r.isTownPop = true; r.labor = 1; r.meleeStrength = 5; r.starterTraits.Add(baseCitizenTrait); });
            soldier = Recruit("Soldier", r => { r.isSoldier = true; r.meleeStrength = 30; r.armor = 10; r.periodicWage = 2; r.scoreContribution = 3; r.starterTraits.AddRange(new Trait[] { baseUnitTrait, drilled }); });
            crossbowman = Recruit("Crossbowman", r => { r.isSoldier = true; r.isMelee = false; r.range = 2; r.rangedStrength = 25; r.periodicWage = 2; r.scoreContribution = 3; r.starterTraits.Add(baseUnitTrait); });
            explorer = Recruit("Explorer", r => { r.visionRange = 3; r.baseActionPoints = 150; r.periodicWage = 1; r.starterTraits.Add(baseAgentTrait); });
            merchant = Recruit("Merchant", r => { r.periodicWage = 1; r.scoreContribution = 2; r.starterTraits.Add(baseAgentTrait); });
            // These links are set once all six types exist, since each points at another type:
            // natives and laborers both lead to soldier on resistance, and a laborer's refugee
            // type is laborer itself.
            native.onResistanceRecruitType = soldier;
            laborer.onResistanceRecruitType = soldier;
            laborer.onRefugeeRecruitType = laborer;
            recruitTypes = new[] { laborer, native, soldier, explorer, merchant, crossbowman };

            // Each training turns a laborer into another type; for example trainSoldier costs 10
            // and lists timber as its one input, while trainExplorer passes no inputs and so adds
            // nothing to its list.
            trainSoldier = Recruitment("Train soldier", laborer, soldier, 10, timber);
            trainCrossbowman = Recruitment("Train crossbowman", laborer, crossbowman, 10, timber);
            trainExplorer = Recruitment("Train explorer", laborer, explorer, 5);
            trainMerchant = Recruitment("Train merchant", laborer, merchant, 20);
            recruitments = new[] { trainSoldier, trainExplorer, trainMerchant, trainCrossbowman };
        }

        /// <summary>
        /// Recruit fills in the name, the blank sprite and a portrait sprite named after the type
        /// before the settings run, so the settings can override them; BuildWindowsArt later
        /// replaces the blank sprite with one named after recruitName.
        /// </summary>
        static RecruitType Recruit(string name, System.Action<RecruitType> settings)
        {
            return Asset<RecruitType>(name, r => { r.recruitName = name; r.sprite = blank; r.portrait = Sprite(name + " portrait"); settings(r); });
        }

        static Recruitment Recruitment(string name, RecruitType from, RecruitType to, int cost, params Aoiti.Industry.ResourceType[] inputs)
        {
            return Asset<Recruitment>(name, r => { r.inputRecruitType = from; r.outputRecruitType = to; r.cost = cost; r.inputs.AddRange(inputs); });
        }
    }
}
