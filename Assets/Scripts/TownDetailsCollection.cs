/*
 * Asset holding the sprite lookups for town visuals: population and unit building sprites keyed by
 * two traits, grand building sprites keyed by building type, city centre sprites keyed by integer,
 * and three shared sprite collections.
 */
using UnityEngine;
using Aoiti.Animations;
using Aoiti.Traits;

[CreateAssetMenu(menuName = "GameCore/new TilesDetailsCollection")]
public class TownDetailsCollection : ScriptableObject
{
    public SerializableDictionary<Trait, SerializableDictionary<Trait, SpriteCollection>> townPopSprites;
    public SerializableDictionary<Trait, SerializableDictionary<Trait, SpriteCollection>> unitBuildingSprites;
    public SerializableDictionary<BuildingType, SpriteCollection> grandBuilidngSprites;
    public LookupTable<int, Sprite> cityCenterSprites;
    public SpriteCollection tradeRouteBuildingSprites;
    public SpriteCollection ruinBuildingSprites;
    public SpriteCollection governmentSprites;
}
