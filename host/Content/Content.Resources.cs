// Resource types (each with the resource tile that places it on the map), productions and building types.
using Aoiti.Industry;
using Aoiti.Maps;

namespace GameHost
{
    public static partial class Content
    {
        // the "important" resource types that GameManager.All names
        public static ResourceType gold, vessel, wagon, meal, beverage, seasoning, sweet, cigar, book, artwork;
        // raw resources found on the map
        public static ResourceType grain, timber, fish, sugar, tobacco, furs;
        /// <summary>
        /// resourceTypes lists all sixteen types, ten made goods and then the six raw ones, and
        /// rawResources repeats those six.
        /// </summary>
        public static ResourceType[] resourceTypes, rawResources;

        public static Production bakeMeal, brewBeverage, buildWagon, buildVessel, refineSugar, rollCigars;
        public static Production[] productions;

        public static BuildingType barracks, marketHall;
        public static BuildingType[] buildingTypes;

        [Part(10)]
        static void BuildResources()
        {
            gold = Resource("gold", false);
            vessel = Resource("vessel", false);
            wagon = Resource("wagon", false);
            meal = Resource("meal", false);
            beverage = Resource("beverage", false);
            seasoning = Resource("seasoning", false);
            sweet = Resource("sweet", false);
            cigar = Resource("cigar", false);
            book = Resource("book", false);
            artwork = Resource("artwork", false);
            // Grain's tile yields a base production of 2, while every other tile yields the
            // default 1.
            grain = Resource("grain", false, 2);
            timber = Resource("timber", false);
            fish = Resource("fish", false);
            // Only sugar, tobacco and furs have requiresDiscovery set.
            sugar = Resource("sugar", true);
            tobacco = Resource("tobacco", true);
            furs = Resource("furs", true);
            rawResources = new[] { grain, timber, fish, sugar, tobacco, furs };
            resourceTypes = new[] { gold, vessel, wagon, meal, beverage, seasoning, sweet, cigar, book, artwork, grain, timber, fish, sugar, tobacco, furs };

            // The name spells out inputs and output; an input listed twice, as grain in
            // brewBeverage, appears twice in the inputs list.
            bakeMeal = Production("grain=>meal", 1, new[] { grain }, meal);
            brewBeverage = Production("grain+grain=>beverage", 1, new[] { grain, grain }, beverage);
            buildWagon = Production("timber=>wagon", 1, new[] { timber }, wagon);
            // The vessel is the only production with a labor cost of 2; the others cost 1.
            buildVessel = Production("timber+timber=>vessel", 2, new[] { timber, timber }, vessel);
            refineSugar = Production("sugar=>sweet", 1, new[] { sugar }, sweet);
            rollCigars = Production("tobacco=>cigar", 1, new[] { tobacco }, cigar);
            productions = new[] { bakeMeal, brewBeverage, buildWagon, buildVessel, refineSugar, rollCigars };

            // The barracks costs 50 gold and also requires 2 timber, while the market hall costs
            // 80 gold and has no resource requirement.
            barracks = Asset<BuildingType>("Barracks", b => { b.goldCost = 50; b.sprite = blank; b.requirements[timber] = 2; });
            marketHall = Asset<BuildingType>("Market hall", b => { b.goldCost = 80; b.sprite = blank; });
            buildingTypes = new[] { barracks, marketHall };
        }

        static ResourceType Resource(string name, bool requiresDiscovery, int baseProduction = 1)
        {
            // The type is created first so that its tile can point back to it and reuse its
            // sprite.
            ResourceType type = Asset<ResourceType>(name, r => { r.sprite = Sprite(name); r.requiresDiscovery = requiresDiscovery; });
            // The tile's sprite is read from the type made on the line above, and the tile is
            // linked through type.tile.
            type.tile = Asset<resourceTile>(name + " tile", t => { t.resourceType = type; t.baseProduction = baseProduction; t.sprite = type.sprite; });
            return type;
        }

        /// <summary>
        /// Outputs is params, and every call here passes exactly one output.
        /// </summary>
        static Production Production(string name, int laborCost, ResourceType[] inputs, params ResourceType[] outputs)
        {
            return Asset<Production>(name, p => { p.laborCost = laborCost; p.inputs.AddRange(inputs); p.outputs.AddRange(outputs); });
        }
    }
}
