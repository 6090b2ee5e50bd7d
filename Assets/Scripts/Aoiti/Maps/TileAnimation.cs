/*
 * Data asset holding a tile animation's frame sprites, default sprite, speed and flags, plus
 * settings for how the start of each cell's animation is delayed.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Aoiti.Maps
{
    [CreateAssetMenu(menuName = "GameCore/Animation/Tile Animation")]
    public class TileAnimation : ScriptableObject
    {
        public int speed;
        public TileAnimationFlags flags;

        public Sprite defaultSprite;
        public Sprite[] sprites;

        public enum Enum_AnimationDelayMethod
        {
            CellPosMultiplication,
            Random
        }

        public Enum_AnimationDelayMethod delayMethod;
        public int delayedFrameCount;
        public float delayMultiplier = 2;
    }
}
