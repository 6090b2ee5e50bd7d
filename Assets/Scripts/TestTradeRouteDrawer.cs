/*
 * Each frame, draws the chained trade routes of merchants in the regiment selected through
 * TestMoveArmy. DrawRoute walks the route's cached path, placing a curve sprite on each visible
 * interior cell and an end-hint sprite on every third one.
 */
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.UI;
#pragma warning disable 1591 // disable warning for missing comments, because this class has very clear methods and events that doesn't require comments.
public class TestTradeRouteDrawer : MonoBehaviour
{
    /// <summary>
    /// Layer passed to every Graphics.DrawMesh call.
    /// </summary>
    public int UILayer = 0;
    void Update()
    {
        // The second regiment test uses Unity's overloaded bool, which also rejects a destroyed
        // regiment.
        if (TestMoveArmy.main?.selectedRegiment is Regiment regiment && regiment)
        {
            foreach (var item in regiment.recruits)
            {
                if (GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(item, out var route) && route != null)
                {
                    DrawRoute(route);
                }
            }
        }
    }
    public void DrawRoute(ChainedTradeRoute CTR)
    {
        var color = Color.white;
        // The first and last cells are skipped because each sprite is chosen from the previous,
        // current and next cells. Example: a 5-cell path draws at indices 1 to 3, and a path under
        // 3 cells draws nothing.
        for (int i = 1; i < CTR.pathSinceLastUpdate.Count - 1; i++)
        {
            if (MapExtentions.IsInView(MapExtentions.WorldToRelativePositionOnScreen(MapExtentions.CellToCellCenter(CTR.pathSinceLastUpdate[i]))))
            {
                var sprite = UIManager.main.ReachableMoveCurveHintSpriteMaterial.GetSprite(CTR.pathSinceLastUpdate[i - 1], CTR.pathSinceLastUpdate[i], CTR.pathSinceLastUpdate[i + 1]);
                if (sprite != null)
                {
                    // Graphics.DrawMesh renders for the current frame only, so routes must be
                    // redrawn on every Update.
                    Graphics.DrawMesh(
                        UIManager.DirectionalSpriteMaterial.SpriteToMesh(sprite, color),
                        Map.main.CellToWorld(CTR.pathSinceLastUpdate[i]),
                        Quaternion.identity,
                        UIManager.main.TradeRouteCurveHintSpriteMaterial.spriteMaterial,
                        UILayer);
                    // Interior cells at i = 3, 6, 9 and so on also get an end hint, oriented by
                    // the previous and current cells. This happens only when the curve sprite
                    // existed.
                    if (i%3 == 0)
                    {
                        //draw end hint
                        sprite = UIManager.main.ReachableMoveCurveHintEndSpriteMaterial.GetSprite(CTR.pathSinceLastUpdate[i - 1], CTR.pathSinceLastUpdate[i]);
                        if (sprite != null)
                        {
                            Graphics.DrawMesh(
                                UIManager.DirectionalSpriteMaterial.SpriteToMesh(sprite, color),
                                Map.main.CellToWorld(CTR.pathSinceLastUpdate[i]),
                                Quaternion.identity,
                                UIManager.main.TradeRouteCurveHintEndSpriteMaterial.spriteMaterial,
                                UILayer);
                        }
                    }
                }
            }
        }
    }
}
