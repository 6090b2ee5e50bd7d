// Techs and the tech tree that the factions share.
using System.Collections.Generic;
using Aoiti.Techs;

namespace GameHost
{
    public static partial class Content
    {
        public static Tech agriculture, carpentry, drill, trade, exploration, plantations;
        public static Techtree techtree;

        /// <summary>
        /// Needs the productions, recruitments and buildings (bakeMeal, trainSoldier, barracks and
        /// so on) to be set when it runs; BuildTechs2 and BuildTrade read techtree and these tech
        /// fields.
        /// </summary>
        [Part(30)]
        static void BuildTechs()
        {
            agriculture = Tech("Agriculture", Aoiti.Techs.Tech.TechCategory.Economic);
            carpentry = Tech("Carpentry", Aoiti.Techs.Tech.TechCategory.Engineering);
            drill = Tech("Drill", Aoiti.Techs.Tech.TechCategory.Military);
            trade = Tech("Trade", Aoiti.Techs.Tech.TechCategory.Economic);
            exploration = Tech("Exploration", Aoiti.Techs.Tech.TechCategory.Science);
            plantations = Tech("Plantations", Aoiti.Techs.Tech.TechCategory.Economic);

            // UIposition is (x, y) on a three-by-two grid; only Trade (after Carpentry, 2 books)
            // and Plantations (after Agriculture, 3 books) have requirements and a book cost.
            // BuildTrade finds the Trade node with First, so that node must stay in this list.
            techtree = Asset<Techtree>("Techtree", t => t.tree = new List<TechNode>
            {
                new TechNode { tech = agriculture, productions = List(bakeMeal, brewBeverage), UIposition = new UnityEngine.Vector2(0, 0) },
                new TechNode { tech = carpentry, productions = List(buildWagon, buildVessel), UIposition = new UnityEngine.Vector2(0, 1) },
                new TechNode { tech = drill, townRecruitments = List(trainSoldier, trainCrossbowman), buildings = List(barracks), UIposition = new UnityEngine.Vector2(1, 0) },
                new TechNode { tech = trade, capitalRecruitments = List(trainMerchant), buildings = List(marketHall), requirements = List(carpentry), bookCost = 2, UIposition = new UnityEngine.Vector2(1, 1) },
                new TechNode { tech = exploration, capitalRecruitments = List(trainExplorer), UIposition = new UnityEngine.Vector2(2, 0) },
                new TechNode { tech = plantations, productions = List(refineSugar, rollCigars), requirements = List(agriculture), bookCost = 3, UIposition = new UnityEngine.Vector2(2, 1) },
            });
        }

        static Tech Tech(string name, Tech.TechCategory category)
        {
            // The tech's definition and its only synonym are both its name, which is also the name
            // passed to Asset.
            return Asset<Tech>(name, t => { t.definition = name; t.synonyms = new[] { name }; t.category = category; t.image = blank; });
        }
    }
}
