// Castile's own tech tree: a FactionTechTree over the shared tree with its patches, as the editor's "Rebuild From Base
// Tree" button leaves the asset (an added Cartography node that costs a book and an artwork and takes vessel building
// from Carpentry; Trade moves merchant training from the capital to towns with a market hall; Exploration's explorers
// start as conquistadors). The soldier's Engineer trait builds Barracks or a Market hall in an own town.
using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Techs;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        public static Tech cartography;
        public static Trait conquistador, engineer;
        public static FactionTechTree castilianTechtree;
        public static BuildInTownAbility buildInTown;

        [Part(31)]
        static void BuildTechs2()
        {
            conquistador = Asset<Trait>("Conquistador", t => { t.info = "Claims new lands for the crown."; t.sprite16 = Sprite("Conquistador"); t.abilities = new List<Ability>(); });
            cartography = Tech("Cartography", Aoiti.Techs.Tech.TechCategory.Science);
            castilianTechtree = Asset<FactionTechTree>("Castilian techtree", t =>
            {
                t.baseTree = techtree;
                t.addedTechNodes.Add(new TechNode { tech = cartography, requirements = List(exploration), bookCost = 1, artworkCost = 1, productions = List(buildVessel), UIposition = new Vector2(3, 0) });
                t.recruitmentReplacements.Add(new RecruitmentReplacement { tech = trade, scope = RecruitmentPatchScope.CapitalRecruitments, from = trainMerchant });
                t.nodePatches.Add(new TechNodePatch { tech = carpentry, removeProductions = List(buildVessel) });
                t.nodePatches.Add(new TechNodePatch { tech = trade, buildingRecruitmentPatches = List(new BuildingRecruitmentPatch { building = marketHall, addRecruitments = List(trainMerchant) }) });
                t.nodePatches.Add(new TechNodePatch { tech = exploration, starterTraitPatches = List(new StarterTraitPatch { recruitType = explorer, addTraits = List(conquistador) }) });
                t.RebuildFromBase();
            });

            buildInTown = Asset<BuildInTownAbility>("Build in town", a =>
            {
                a.label = "Build in town";
                a.minAPforActingRecruit = 50;
                a.consumeAllAP = true;
                a.potential_buildings = List(
                    Serialized.Defaults(new BuildInTownAbility.BuildingProcess { buildingToAdd = barracks }),
                    Serialized.Defaults(new BuildInTownAbility.BuildingProcess { buildingToAdd = marketHall }));
            });
            engineer = Asset<Trait>("Engineer", t => { t.info = "Builds in own towns."; t.sprite16 = Sprite("Engineer"); t.abilities = new List<Ability> { buildInTown }; });
            soldier.starterTraits.Add(engineer);
            traits = traits.Concat(new[] { conquistador, engineer }).ToArray();
        }
    }
}
