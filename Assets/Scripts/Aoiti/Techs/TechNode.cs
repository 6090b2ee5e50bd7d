/*
 * Serializable data for one node of a tech tree: the techs it requires, its book and artwork
 * costs, its position in the tree's UI, and what discovering it unlocks, namely recruitments keyed
 * by building, capital and town recruitments, starter traits per recruit type, productions and
 * buildings. Techtree reads tech and requirements to decide which nodes are available.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Industry;

namespace Aoiti.Techs
{
    /// <summary>
    /// A tech in a tech tree: what it requires, what it costs and what it unlocks.
    /// </summary>
    [Serializable]
    public class TechNode
    {
        /// <summary>
        /// Concrete storage types for the dictionaries' list values, given as the third type
        /// argument of the dictionaries below.
        /// </summary>
        [Serializable] public class recruitmentStorage : SerializableDictionary.Storage<List<Recruitment>> { }
        [Serializable] public class traitStorage : SerializableDictionary.Storage<List<Trait>> { }

        public Tech tech;
        /// <summary>
        /// Techtree counts a null entry here as already met.
        /// </summary>
        public List<Tech> requirements = new List<Tech>();
        public int bookCost;
        public int artworkCost;
        public Vector2 UIposition;

        [Header("Unlocks")]
        public SerializableDictionary<BuildingType, List<Recruitment>, recruitmentStorage> buildingDependentRecruitments = new SerializableDictionary<BuildingType, List<Recruitment>, recruitmentStorage>();
        public List<Recruitment> capitalRecruitments = new List<Recruitment>();
        public List<Recruitment> townRecruitments = new List<Recruitment>();
        public SerializableDictionary<RecruitType, List<Trait>, traitStorage> starterTraits = new SerializableDictionary<RecruitType, List<Trait>, traitStorage>();
        public List<Production> productions = new List<Production>();
        public List<BuildingType> buildings = new List<BuildingType>();
    }

    public enum RecruitmentPatchScope { EverywhereSelected, TownRecruitments, CapitalRecruitments, BuildingDependentRecruitments }
}
