/*
 * Serializable bundle pairing a production bonus with per-climate arrays of tile animations and
 * sprites; the nested Storage subclasses give the generic dictionaries concrete, non-generic
 * storage types for their array values.
 */
using UnityEngine;
using Aoiti.Ui;
using EasyButtons;

namespace Aoiti.Maps{
    [System.Serializable]
    public class ClimateKeyedTileCollection{
        public int productionBonus;
        public SerializableDictionary<Climate_enum, TileAnimation[], tileAnimCollection> climateAnimations;
        public SerializableDictionary<Climate_enum, Sprite[], tileSpriteCollection> climateSprites;

        [System.Serializable]
        public class tileAnimCollection : SerializableDictionary.Storage<TileAnimation[]>{ };

        [System.Serializable]
        public class tileSpriteCollection : SerializableDictionary.Storage<Sprite[]> { }
    }
}
