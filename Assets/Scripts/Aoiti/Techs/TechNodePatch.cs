/*
 * Holds the edits a faction applies to one existing tech node, found by its tech. FactionTechTree
 * applies each group as clear, then remove, then add without duplicates, in this order: town,
 * capital, building-dependent recruitments, starter traits, productions, buildings.
 */
using System;
using System.Collections.Generic;
using Aoiti.Parties;
using Aoiti.Industry;

namespace Aoiti.Techs
{
    [Serializable]
    public class TechNodePatch
    {
        public Tech tech;

        /// <summary>
        /// Clearing runs before this patch's removals and additions, so clear plus add replaces a
        /// list outright.
        /// </summary>
        public bool clearTownRecruitments;
        public bool clearCapitalRecruitments;
        public bool clearProductions;
        public bool clearBuildings;

        public List<Recruitment> removeTownRecruitments = new List<Recruitment>();
        public List<Recruitment> addTownRecruitments = new List<Recruitment>();

        public List<Recruitment> removeCapitalRecruitments = new List<Recruitment>();
        public List<Recruitment> addCapitalRecruitments = new List<Recruitment>();

        public List<BuildingRecruitmentPatch> buildingRecruitmentPatches = new List<BuildingRecruitmentPatch>();
        public List<StarterTraitPatch> starterTraitPatches = new List<StarterTraitPatch>();

        public List<Production> removeProductions = new List<Production>();
        public List<Production> addProductions = new List<Production>();

        public List<BuildingType> removeBuildings = new List<BuildingType>();
        public List<BuildingType> addBuildings = new List<BuildingType>();
    }
}
