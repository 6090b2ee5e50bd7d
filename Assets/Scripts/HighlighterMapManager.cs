/*
 * Keeps one tilemap of highlight tiles that other code draws on through static calls routed to the
 * latest instance. Each draw marks the frame as drawn, and LateUpdate wipes the map on any frame
 * without a draw unless the last draw asked to persist, so non-persistent highlights must be
 * redrawn every frame.
 */
using UnityEngine;
using EasyButtons;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

public class HighlighterMapManager : MonoBehaviour
{

    [SerializeField]
    private Tilemap tilemap = null;

    private bool drawnLastFrame = false;

    private bool persist = false;

    public static HighlighterMapManager main;

    void Start()
    {
        if (tilemap == null) tilemap = GetComponent<Tilemap>();
    }
    void Awake()
    {
        // A newer instance takes over and destroys the older instance's whole GameObject.
        if (main != null && main != this)
        {
            Destroy(main.gameObject);
        }
        main = this;

        if (tilemap == null) tilemap = GetComponent<Tilemap>();
    }

    void OnDestroy()
    {
        if (main == this) { main = null; }
    }
    public static void DrawOnHighlighterMap(BoundsInt bounds, TileBase[] tiles, bool persist)
    {
        if (!main || !main.tilemap) { return; }

        main.tilemap?.SetTilesBlock(bounds, tiles);
        main.drawnLastFrame = true;
        main.persist = persist;

    }

    public static void ClearHighlighterMap()
    {
        if (!main || !main.tilemap) { return; }
        main.tilemap.ClearAllTiles();
        main.persist = false;
    }

    void LateUpdate()
    {
        if (!main || !main.tilemap) { return; }
        if (!drawnLastFrame && !persist)
        {
            main.tilemap.ClearAllTiles();
        }
        drawnLastFrame = false;
    }
}
