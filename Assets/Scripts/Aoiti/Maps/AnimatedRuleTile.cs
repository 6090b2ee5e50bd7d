/*
 * A tile that chooses its sprite and animation for each cell. When applyRules is off, it cycles
 * through staticSpriteSet by cell position and can play defaultAnimation. When applyRules is on,
 * it reads six neighbouring cells and takes the first entry of rules whose six connection flags
 * all agree with whether each neighbour is in connectableTiles. GetTileData and
 * GetTileAnimationData each run that rule lookup on their own. When no rule matches, both fall
 * back to the default animation. ResetRulesWithAllCombos fills rules with every combination of the
 * six flags.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Linq;
using Aoiti.Maps;

namespace Aoiti.Maps
{
public class AnimatedRuleTile : Tile
{
    [Header("-------Default state settings--------")]
    [Tooltip("required to compare for match")] public TileBase[] connectableTiles = new TileBase[0];
    public bool isAnimated = true;
    
    /// <summary>
    /// Only values above zero replace the animation's own speed, so the default of -1, or 0, keeps
    /// each animation's speed.
    /// </summary>
    public int animationSpeedOverride = -1;



    /// <summary>
    /// The sprite for a cell is picked by |x+y| modulo the length, e.g. cell (3,-5) with 3 sprites
    /// gives |-2| = 2, which is index 2.
    /// </summary>
    public Sprite[] staticSpriteSet = new Sprite[0];

    [Header("--------Rule related settings--------")]
    public bool applyRules;

    public TileRule[] rules;
    /// <summary>
    /// Returns the first rule whose animation has the given default sprite, or null when none does.
    /// </summary>
    public TileRule? GetRule(Sprite sprite)
    {
        foreach (var r in this.rules)
        {
            if (r.animation.defaultSprite == sprite)
                return r;
        }
        return null;
    }

    public TileAnimation defaultAnimation;

    int _spriteCount = 1;

    /// <summary>
    /// Each ConditionCheck adds 1 when that neighbour's connected state agrees with the rule's
    /// flag, so a total of 6 means all six agree. Rules are tried in array order and the first full
    /// match wins. The method returns null when rules is null or nothing matches.
    /// </summary>
    protected virtual TileRule? GetRule(Vector3Int position, ITilemap tilemap)
    {
        var _east = tilemap.GetTile(position.east());
        var _northeast = tilemap.GetTile(position.northeast());
        var _southeast = tilemap.GetTile(position.southeast());
        var _west = tilemap.GetTile(position.west());
        var _southwest = tilemap.GetTile(position.southwest());
        var _northwest = tilemap.GetTile(position.northwest());
        if (this.rules == null)
            return null;

        var rulesEnumerator = this.rules.GetEnumerator();
        while (rulesEnumerator.MoveNext())
        {
            var rule = (TileRule)rulesEnumerator.Current;
            if (0 +
                ConditionCheck(_east, rule.eastConnected) +
                ConditionCheck(_northeast, rule.northeastConnected) +
                ConditionCheck(_southeast, rule.southeastConnected) +
                ConditionCheck(_west, rule.westConnected) +
                ConditionCheck(_southwest, rule.southwestConnected) +
                ConditionCheck(_northwest, rule.northwestConnected) == 6)
                return rule;

        }
        return null;
    }

    [ContextMenu("Reset rules with all combos")]
    public void ResetRulesWithAllCombos()
    {

        // Replaces any existing rules, so sprites and animations already set on them are lost.
        // Each index's bits map to neighbours as 32 east, 16 northeast, 8 southeast, 4 west, 2
        // southwest, 1 northwest; e.g. i = 37 (32+4+1) has east, west and northwest connected.
        this.rules = new TileRule[64];

        for (int i = 0; i < 64; i++)
        {
            bool ec = (i & 32) != 0;
            bool nec = (i & 16) != 0;
            bool sec = (i & 8) != 0;
            bool wc = (i & 4) != 0;
            bool swc = (i & 2) != 0;
            bool nwc = (i & 1) != 0;

            this.rules[i] = new TileRule()
            {
                eastConnected = ec,
                northeastConnected = nec , 
                southeastConnected = sec,
                westConnected = wc,
                southwestConnected = swc,
                northwestConnected = nwc,
            }; 
        }
    }

    /// <summary>
    /// Returns 1 exactly when "neighbour is in connectableTiles" equals cond, and 0 otherwise.
    /// </summary>
    protected virtual int ConditionCheck(TileBase tb, bool cond)
    {
        if (cond)
        {
            if (connectableTiles.Contains(tb))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        else
        {
            if (connectableTiles.Contains(tb))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
    }

    public override bool StartUp(Vector3Int position, ITilemap tilemap, GameObject go)
    {
        return base.StartUp(position, tilemap, go);
    }

    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {

        // Without rules, an empty staticSpriteSet leaves the sprite the caller passed in.
        if (!applyRules)
        {
            if(staticSpriteSet.Length>0)
                tileData.sprite = staticSpriteSet[(Mathf.Abs(position.x + position.y)) % staticSpriteSet.Length];
        }
        else
        {
            var r = GetRule(position, tilemap);
            // Fallback chain: a matched rule gives its animation's default sprite, or the rule's
            // own sprite when it has no animation. With no match, defaultAnimation's default
            // sprite is used, then the position-picked static sprite, and finally the sprite
            // already in tileData.
            tileData.sprite = r != null ? r.Value.animation ? r.Value.animation.defaultSprite : r.Value.sprite : defaultAnimation != null ? defaultAnimation.defaultSprite : staticSpriteSet.Length > 0 ? staticSpriteSet[(Mathf.Abs(position.x + position.y)) % staticSpriteSet.Length] : tileData.sprite;
        }
    }

    public override bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData)
    {
        if (applyRules)
        {
            if (isAnimated)
            {
                var r = GetRule(position, tilemap);
                if (r != null && r.Value.animation != null && r.Value.animation.sprites?.Length > 0)
                {

                    // The first frame is repeated delayedFrameCount extra times before the full
                    // sequence. E.g. sprites A,B,C with a count of 2 give A,A,A,B,C, which holds
                    // the first frame longer.
                    tileAnimationData.animatedSprites = Enumerable.Repeat(r.Value.animation.sprites[0], r.Value.animation.delayedFrameCount)
                        .Concat(r.Value.animation.sprites).ToArray();
                    tileAnimationData.animationSpeed = animationSpeedOverride > 0 ? animationSpeedOverride : r.Value.animation.speed;


                    // Only these two delay methods set animationStartTime; any other value leaves
                    // it as passed in.
                    switch (r.Value.animation.delayMethod)
                    {
                        case TileAnimation.Enum_AnimationDelayMethod.Random:
                            {
                                tileAnimationData.animationStartTime = UnityEngine.Random.value * r.Value.animation.delayMultiplier;
                                break;
                            }
                        case TileAnimation.Enum_AnimationDelayMethod.CellPosMultiplication:
                            {
                                // The multiplier scales only y: cell (2,3) with 0.5 gives 2 + 1.5
                                // = 3.5.
                                tileAnimationData.animationStartTime = (position.x + position.y * r.Value.animation.delayMultiplier);
                                break;
                            }
                    }
                    tileAnimationData.flags = r.Value.animation.flags;

                    return true;
                }

                // A rule that matched but has no animation frames returns false here; it does not
                // fall back to defaultAnimation.
                if (r == null)
                {
                    if (defaultAnimation?.sprites?.Length > 0)
                    {
                        tileAnimationData.animatedSprites = Enumerable.Repeat(defaultAnimation.sprites[0], defaultAnimation.delayedFrameCount)
                        .Concat(defaultAnimation.sprites).ToArray();
                        tileAnimationData.animationSpeed = animationSpeedOverride > 0 ? animationSpeedOverride :defaultAnimation.speed;
                        // Using x+y as start time offsets neighbouring cells so they don't animate
                        // in step.
                        tileAnimationData.animationStartTime = position.x + position.y;
                        tileAnimationData.flags = defaultAnimation.flags;

                        return true;
                    }
                }

                return false;
            }
        }
        else
        {
            if (isAnimated)
            {
                if (defaultAnimation?.sprites?.Length > 0)
                {
                    tileAnimationData.animatedSprites = Enumerable.Repeat(defaultAnimation.sprites[0], defaultAnimation.delayedFrameCount)
                    .Concat(defaultAnimation.sprites).ToArray();
                    tileAnimationData.animationSpeed = animationSpeedOverride > 0 ? animationSpeedOverride : defaultAnimation.speed;
                    tileAnimationData.animationStartTime = position.x + position.y;
                    tileAnimationData.flags = defaultAnimation.flags;

                    return true;
                }
            }
            return false;
        }

        // Reached when rules are applied but isAnimated is off.
        return false;
    }
}
}
