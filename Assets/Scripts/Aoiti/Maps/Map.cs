/*
 * Keeps the game map as a set of layered tilemaps and answers cell queries against them: terrain,
 * resources, improvements, roads, rivers and ownership. Start hooks the map into the game loop.
 * Each game step rebuilds a cell-to-regiments index and redraws fog of war from the local player's
 * perception, and each turn start redraws with everything unseen. The shared cellOwners table is
 * rebuilt by UpdateCellOwnerships from every town's vicinity costs, and ownership, cost and
 * minimap queries all read it. Shading goes through SetShade, which turns a fog density into a
 * grey tint on the terrain, improvement, road and river layers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Factions;
using System.Linq;
using CommandTerminal;
using System.Threading.Tasks;
using static UnityEngine.Mathf;

namespace Aoiti.Maps
{
    ///<summary>
    /// Unlike regiments or towns, map is a singleton. No need for a global reference.
    ///</summary>
    public class Map : MonoBehaviour, ITileShadeSetter
    {

        /// <summary>
        /// Set in Awake to the latest Map, so any earlier instance is replaced rather than kept.
        /// </summary>
        public static Map main;
        /// <summary>
        /// Fog Of War tilemap
        /// </summary>
        [SerializeField, Tooltip("Fog Of War tilemap")]
        Tilemap FOWMap;
        /// <summary>
        /// Each layer is its own tilemap sharing cell coordinates with topologyMap, which alone
        /// defines the map's bounds and origin.
        /// </summary>
        [SerializeField] Tilemap resourceMap;
        [SerializeField] Tilemap improvementMap;
        [SerializeField] Tilemap roadMap;
        [SerializeField] Tilemap riverMap;
        [SerializeField] Tilemap topologyMap;

        [SerializeField] Tilemap ownershipMap;
        [SerializeField] Tilemap borderMap;
        [SerializeField] Tilemap highlighterMap;

        [Tooltip("standard tile for covering uncharted sections of the map")]
        public Tile OpaqueFOWTile;
        [Tooltip("standard tile for covering unseen parts of the map. ie.Shade tile")]
        public Tile ShadowFOWTile;

        /// <summary>
        /// Used by FillGaps to paint every empty cell inside the topology bounds.
        /// </summary>
        [SerializeField, Tooltip("Fill the gaps with this tile. ie.Ocean tile")] topologyTile defaultOceanTile;

        /// <summary>
        /// The serialized value is overwritten in Awake by whichever TownsManager FindObjectOfType
        /// returns.
        /// </summary>
        [SerializeField, Tooltip("Manages all towns")] TownsManager townsManager;

        

       
        /// <summary>
        /// Regiments grouped by the cell they stand in; rebuilt from scratch on every game step by
        /// UpdateRegiments or UpdateRegiments_Async.
        /// </summary>
        [System.Obsolete("Can be gradually abandoned for Regiment.allRegiments. Currently untouched for being isolated for pathfinding only")]
        public static Dictionary<Vector3Int, List<Regiment>> allRegimentsSinceLastUpdate;

        public BoundsInt bounds => topologyMap.cellBounds;
        public Vector3Int origin => topologyMap.origin;
        /// <summary>
        /// Filled once in Start from the compressed topology bounds, so it covers every position in
        /// the rectangle, including empty ones.
        /// </summary>
        HashSet<Vector3Int> _allCellPositions = new HashSet<Vector3Int>();
        public HashSet<Vector3Int> allCellPositions => _allCellPositions;

        /// <summary>
        /// Cell to owning town, cleared and refilled by UpdateCellOwnerships; a cell may map to a
        /// town whose cellsInVicinity lacks it, when gap brushing assigned it.
        /// </summary>
        SerializableDictionary<Vector3Int, Town> cellOwners = new SerializableDictionary<Vector3Int, Town>();
        #region Properties
        [Header("Map coordinate properties")]
        public int hemisphereSeparatingLongitude;
        public int TropicOfCancerY, AcrticCircleY;

       
        #endregion
        [Header("Visuals related settings")]
        #region visuals related settings

        [SerializeField] Vector2 _minMaxShadeIn;
        /// <summary>
        /// SetShade remaps inverted densities from the _minMaxShadeIn range into 0..1, then lerps
        /// between the two ends of this range to get the grey level.
        /// </summary>
        [SerializeField] Vector2 _minMaxShadeOut;
        #endregion

        #region Init

        void Awake()
        {
            // Compressing first shrinks cellBounds to painted cells, so every later use of bounds
            // and origin sees the tight rectangle.
            topologyMap.CompressBounds();
            townsManager = FindObjectOfType<TownsManager>();
            if (main != null && main != this)
            {
                // Destroy on main removes the older Map component, not its GameObject.
                Destroy(main);
            }
            main = this;
        }
        void Start()
        {
            if (hemisphereSeparatingLongitude == 0)
            {
                // Example: bounds starting at x = -10 with width 40 give -10 + 40 / 2 = 10.
                hemisphereSeparatingLongitude = topologyMap.cellBounds.position.x + topologyMap.cellBounds.size.x / 2;
            }
            FOWMap.RefreshAllTiles();
            resourceMap.RefreshAllTiles();
            improvementMap.RefreshAllTiles();
            roadMap.RefreshAllTiles();
            riverMap.RefreshAllTiles();
            topologyMap.RefreshAllTiles();
            ownershipMap.RefreshAllTiles();
            borderMap.RefreshAllTiles();
            // Must run after the refreshes and CropEmpty so the cached positions match the final
            // bounds.
            SetAllCellPositions();

            // Subscription order sets call order: the map view is updated before UpdateRegiments
            // rebuilds the regiment index on each step.
            GameManager.main.OnGameStep += delegate { UpdateMap(false); };
            GameManager.main.OnGameStep_Async += delegate { UpdateMap_Async(false); };
            // The dictionary must exist before OnGameStep is invoked below, because
            // UpdateRegiments clears it first.
            allRegimentsSinceLastUpdate = new Dictionary<Vector3Int, List<Regiment>>();
            GameManager.main.OnGameStep += UpdateRegiments;
            GameManager.main.OnGameStep_Async += UpdateRegiments_Async;
            // Fires one step immediately so perception, fog, ownership and the regiment index are
            // filled before the first real step.
            GameManager.main.OnGameStep();
            GameManager.main.OnGameTurnBegin += delegate { UpdateMap(true); };
            // Resource reveals from extraction sites happen once per full turn cycle, not on every
            // step.
            GameManager.main.OnGameTurnCycleComplete += RevealExtractedResources;


        }
        /// <summary>
        /// Rebuilds the index by appending each regiment to the list for its locatedCell, creating
        /// the list on first sight; two regiments in one cell share one list.
        /// </summary>
        private static void UpdateRegiments()
        {
            allRegimentsSinceLastUpdate.Clear();
            foreach (Regiment r in Regiment.IterateAllRegiments())
            {
                if (allRegimentsSinceLastUpdate.ContainsKey(r.locatedCell))
                {
                    allRegimentsSinceLastUpdate[r.locatedCell].Add(r);
                }
                else
                {
                    allRegimentsSinceLastUpdate[r.locatedCell] = new List<Regiment> { r };
                }
            }
        }
        /// <summary>
        /// Spreads the rebuild over frames with Task.Yield; as async void, callers get no task to
        /// wait on.
        /// </summary>
        static async void UpdateRegiments_Async()
        {
            allRegimentsSinceLastUpdate.Clear();
            await Task.Yield();
            // The regiments are copied into a list so the loop walks a fixed collection while
            // frames pass between iterations.
            List<Regiment> currectCollection = Regiment.IterateAllRegiments().ToList();
            await Task.Yield();
            foreach (Regiment r in currectCollection)
            {
                // Skips entries that became null during the frames spent yielding.
                if (r == null) continue;
                await Task.Yield();
                if (allRegimentsSinceLastUpdate.ContainsKey(r.locatedCell))
                {
                    allRegimentsSinceLastUpdate[r.locatedCell].Add(r);
                }
                else
                {
                    allRegimentsSinceLastUpdate[r.locatedCell] = new List<Regiment> { r };
                }
            }
        }



        /// <summary>
        /// update fog of war , visibility of towns and visibility of unit graphic.
        /// </summary>
        public void UpdateMap(bool unseeEverything)
        {
            // The active player's perception is recalculated first; the local player is
            // recalculated only when it is a different player, so a shared player is not
            // calculated twice.
            GameManager.main.activePlayer.perceptedMap.CalculateRegimentPerception();
            GameManager.main.activePlayer.perceptedMap.CalculateFOWPerception(unseeEverything);

            if (GameManager.main.activePlayer != GameManager.main.localPlayer)
            {
                GameManager.main.localPlayer.perceptedMap.CalculateRegimentPerception();
                GameManager.main.localPlayer.perceptedMap.CalculateFOWPerception(unseeEverything);
            }
            // The view always shows the local player's perception, whoever is active.
            UpdateMapView(GameManager.main.localPlayer.perceptedMap);
            // Ownership is rebuilt after the view, so the ownership and border tilemaps refresh
            // from the new cellOwners.
            UpdateCellOwnerships();
        }
        /// <summary>
        /// Same sequence as UpdateMap but split across frames. The view covers only the camera's
        /// visible cells, and cell ownership is not recomputed here.
        /// </summary>
        public async void UpdateMap_Async(bool unseeEverything)
        {
            await Task.Yield();
            // After every yield the Unity null check stops the work once this component is
            // destroyed.
            if (this == null) return;  //destruction might not be instant
            GameManager.main.activePlayer.perceptedMap.CalculateRegimentPerception();
            await Task.Yield();
            if (this == null) return;
            GameManager.main.activePlayer.perceptedMap.CalculateFOWPerception_Async(unseeEverything);
            if (GameManager.main.activePlayer != GameManager.main.localPlayer)
            {
                await Task.Yield();
                if (this == null) return;
                GameManager.main.localPlayer.perceptedMap.CalculateRegimentPerception();
                await Task.Yield();
                if (this == null) return;
                GameManager.main.localPlayer.perceptedMap.CalculateFOWPerception_Async(unseeEverything);
            }
            await Task.Yield();
            if (this == null) return;
            UpdateMapView_Async(GameManager.main.localPlayer.perceptedMap, true);
        }
        #endregion
        /// <summary>
        /// With onlyVisible the fog pass covers CameraController's visible bounds; otherwise it
        /// covers the whole topology rectangle. Regiment renderers are toggled one frame later.
        /// </summary>
        public async void UpdateMapView_Async(MapPerception perception, bool onlyVisible)
        {
            Debug.Log("Updating map");
            if (this != null)
            {
                if (FOWMap != null)
                {
                    //FOW here

                    float constantOffset = 0f;
                    // A FogTile shadow tile adds its shademodifier to every density passed to
                    // SetShade.
                    if (ShadowFOWTile is FogTile fogTile)
                    {
                        constantOffset = fogTile.shademodifier;
                    }
                    if (onlyVisible)
                    {
                        BoundsInt visibleBounds = CameraController.GetVisibleBounds();
                        // Holds size.x * size.y entries, filled in allPositionsWithin order, which
                        // matches the order SetTilesBlock reads; the bounds are expected to be one
                        // layer deep.
                        TileBase[] toSet = new TileBase[visibleBounds.size.x * visibleBounds.size.y];
                        int i = 0;
                        foreach (var pos in visibleBounds.allPositionsWithin)
                        {
                            bool v = perception.visitedMap.Contains(pos);
                            // Visited cells get the shadow tile; never-visited cells get the
                            // opaque tile.
                            toSet[i++] = v ? ShadowFOWTile : OpaqueFOWTile;

                            // Cells missing from the perception's FOWMap are treated as density 1.
                            float s = perception.FOWMap.TryGetValue(pos, out float shadeDensity) ? shadeDensity : 1f;
                            SetShade(pos, (s + constantOffset));


                        }
                        FOWMap.SetTilesBlock(visibleBounds, toSet);
                    }
                    else
                    {
                        // Full-map branch, the same per-cell logic over the whole topology
                        // rectangle.
                        BoundsInt visibleBounds = topologyMap.cellBounds;
                        TileBase[] toSet = new TileBase[visibleBounds.size.x * visibleBounds.size.y];
                        int i = 0;
                        foreach (var pos in visibleBounds.allPositionsWithin)
                        {
                            bool v = perception.visitedMap.Contains(pos);
                            toSet[i++] = v ? ShadowFOWTile : OpaqueFOWTile;

                            float s = perception.FOWMap.TryGetValue(pos, out float shadeDensity) ? shadeDensity : 1f;
                            SetShade(pos, (s + constantOffset));

                        }
                        FOWMap.SetTilesBlock(visibleBounds, toSet);
                    }
                    await Task.Yield();
                    if (this != null)
                    {
                        foreach (var party in Party.allParties)
                        {
                            foreach (var regiment in party.regiments)
                            {
                                regiment.SetRenderers(perception.visibleRegiments.Contains(regiment));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the whole map for a perception in one call: fog tiles and shading per cell, a
        /// refresh of the improvement and resource layers, regiment visibility, and the shade of
        /// free ships and town graphics.
        /// </summary>
        public void UpdateMapView(MapPerception perception)
        {

            //FOW here
            BoundsInt visibleBounds = topologyMap.cellBounds;
            TileBase[] toSet = new TileBase[visibleBounds.size.x * visibleBounds.size.y];
            float constantOffset = 0f;
            if (ShadowFOWTile is FogTile fogTile)
            {
                constantOffset = fogTile.shademodifier;
            }
            int i = 0;
            foreach (var pos in visibleBounds.allPositionsWithin)
            {
                bool v = perception.visitedMap.Contains(pos);
                // Visited cells show the shadow tile; cells never visited stay covered by the
                // opaque tile.
                toSet[i++] = v ? ShadowFOWTile : OpaqueFOWTile;

                float s = perception.FOWMap.TryGetValue(pos, out float shadeDensity) ? shadeDensity : 1f;

                // Example: a cell absent from FOWMap gives s = 1, so with no FogTile offset
                // SetShade receives 1.
                SetShade(pos, s + constantOffset);
            }
            FOWMap.SetTilesBlock(visibleBounds, toSet);
            //Refresh improvement tiles
            improvementMap.RefreshAllTiles();
            //Refresh resource tiles
            resourceMap.RefreshAllTiles();
            //Refresh armies
            foreach (Party p in Party.allParties)
            {
                foreach (Regiment r in p.regiments)
                {
                    // A regiment is drawn only when the perception lists it as visible.
                    r.SetRenderers(perception.visibleRegiments.Contains(r));
                }
            }
            //Refresh ships
            foreach (var ship in Ship.allShips)
            {
                //Town occupants are handled by town unit stack drawer.
                if (ship.recruit == null)
                {
                    // Ships outside the perception's FOWMap get shade 1.
                    ship.SetShade(perception.FOWMap.GetValueOrDefault(ship.cell, 1));
                }


            }
            //Refresh town graphics
            foreach (var townpair in Town.allTowns)
            {
                Vector3Int townPos = townpair.Key;
                Town townData = townpair.Value;
                // Town graphics follow the fog density of the town's own cell, defaulting to 1.
                townData.detailsDrawer.SetShade(perception.FOWMap.GetValueOrDefault(townPos, 1));
            }

        }

        /// <summary>
        /// Scans every topology cell for a resource whose improvement is an extraction site that
        /// reveals resources and lists that type in pastureCollections. That resource is added to
        /// the visible resource map of each faction that has visited the cell.
        /// </summary>
        public void RevealExtractedResources()
        {
            BoundsInt visibleBounds = topologyMap.cellBounds;
            //Refresh improvement tiles
            foreach (Vector3Int cell in visibleBounds.allPositionsWithin)
            {
                ResourceType type = GetResourceAt(cell);
                if (type == null) continue;
                if (GetImprovementTile<extractionSiteTile>(cell) is extractionSiteTile extractionSiteTile && extractionSiteTile.revealsResource && extractionSiteTile.pastureCollections.Contains(type))
                {
                    foreach (var faction in GameManager.main.allFactions)
                    {
                        // Factions that never visited the cell learn nothing about it.
                        if (!faction.perceptedMap.visitedMap.Contains(cell)) continue;
                        faction.perceptedMap.visibleResourceMap.AddItem(cell, type);
                    }
                }
            }
        }
        #region Readonly Commands

        #region Town
        /// <summary>
        /// determine if <param name="cell"> </param> can be taken under a faction's control. Not guaranteeing whether the Town control it or not.
        /// </summary>
        public bool IsTileConnected(Vector3Int cell)
        {
            // An unowned cell yields a null town and returns false; a cell owned only through gap
            // brushing also returns false, because it is absent from the town's vicinity.
            cellOwners.TryGetValue(cell, out Town town);
            if (town == null) return false;
            return town.cellsInVicinity.ContainsKey(cell);
        }
        public bool IsTileConnected(Vector3Int cell, out Town town)
        {
            // Same test as the overload above, also handing out the owner found in cellOwners,
            // null when none is stored.
            cellOwners.TryGetValue(cell, out town);
            if (town == null) return false;
            return town.cellsInVicinity.ContainsKey(cell);
        }

        /// <summary>
        /// Two passes. First every town offers its vicinity cells and the lowest cost wins each
        /// cell; then unowned cells are filled by looking at a snapshot of the result.
        /// </summary>
        public void UpdateCellOwnerships()
        {

            cellOwners.Clear();
            //clear irrelavent cells
            //pour cells onto cellOwners.

            //pour cells from each town
            Dictionary<Vector2Int, float> flattenedCellOwners = new Dictionary<Vector2Int, float>();
            // Towns are read from TownsManager.main, not from the townsManager field.
            foreach (Town town in TownsManager.main.allTowns.Values)
            {
                if (town == null) continue;
                foreach (var c in town.cellsInVicinity)
                {
                    Vector2Int flatCell = c.Key.flattenToV2Int();
                    // Costs are compared per flattened x,y cell. With equal costs the later town
                    // overwrites, because the test is cost >= new cost; for example a town
                    // offering 3.0 replaces an earlier 3.0 but not an earlier 2.5.
                    if (!flattenedCellOwners.TryGetValue(flatCell, out float cost) || cost >= c.Value)
                    {
                        flattenedCellOwners[flatCell] = c.Value;
                        cellOwners[c.Key] = town;
                    }
                }
            }
            //"brush" the gaps, 
            Dictionary<Vector3Int, Town> c1 = new Dictionary<Vector3Int, Town>(cellOwners);
            foreach (var pos in topologyMap.cellBounds.allPositionsWithin)
            {
                if (!c1.GetValueOrDefault(pos))
                {
                    int i = 0;
                    Town o = null;
                    foreach (var neighbourPos in pos.Neighbours(true, false))
                    {
                        if (c1.TryGetValue(neighbourPos, out Town t) && t != null)
                        {
                            i++;
                            o = t;
                        }
                    }
                    // A gap cell is claimed only when at least three neighbours are owned, and it
                    // goes to the last owned neighbour in enumeration order, not to the most
                    // common one.
                    if (i >= 3)
                    {
                        cellOwners[pos] = o;
                    }
                }
            }
            // Ownership and border tiles draw from cellOwners, so they are refreshed only after it
            // is complete.
            ownershipMap.RefreshAllTiles();
            borderMap.RefreshAllTiles();
        }
        #endregion
        #region MapShading

        /// <summary>
        /// Turns a fog density into a grey tint. The density is inverted, remapped from
        /// _minMaxShadeIn to 0..1, then lerped (Mathf.Lerp clamps t) between the ends of
        /// _minMaxShadeOut. Example: density 1 with _minMaxShadeIn (0,1) inverts to 0, remaps to 0,
        /// and gives the tint _minMaxShadeOut.x.
        /// </summary>
        public void SetShade(Vector3Int cell, float shadeIntensity)
        {
            shadeIntensity = 1 - shadeIntensity;
            float absoluteShade = shadeIntensity.Remap(_minMaxShadeIn.x, _minMaxShadeIn.y, 0, 1, true);

            shadeIntensity = Lerp(_minMaxShadeOut.x, _minMaxShadeOut.y, absoluteShade);
            Color newCol = new Color(shadeIntensity, shadeIntensity, shadeIntensity);
            // Only these four layers are tinted; resource, ownership, border and fog layers keep
            // their colours.
            topologyMap.SetColor(cell, newCol);
            improvementMap.SetColor(cell, newCol);
            roadMap.SetColor(cell, newCol);
            riverMap.SetColor(cell, newCol);
        }
        /// <summary>
        /// Multiplies colour channels pairwise and keeps a's alpha unchanged.
        /// </summary>
        static Color MultiplyRgb(Color a, Color b)
        {
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
        }
        #endregion

        /// <summary>
        /// Reads the true resource with no discovery check, so it can expose resources a player has
        /// not found.
        /// </summary>
        public ResourceType GetResourceAt(Vector3Int cell)
        {
            resourceTile type = resourceMap.GetTile<resourceTile>(cell);
            if (type == null) return null;
            return type.resourceType;
        }


        #region Used by regiment.
        //Might not be visible to another radio. use with caution. This allow access when in range.
        public ResourceType GetResourceAt(Vector3Int cell, MapPerception perception)
        {
            // Resources marked requiresDiscovery are returned only once the perception's
            // visibleResourceMap holds that cell and type; others are returned unconditionally.
            if (GetResourceAt(cell, out ResourceType type, out var _))
            {
                if (type.requiresDiscovery)
                {
                    if (!perception.visibleResourceMap.Contains(cell, type)) return null;
                }
                return type;
            }

            return null;
        }
        //Might not be visible to another radio. use with caution. This allow access when in range.
        public bool GetResourceAt(Vector3Int cell, MapPerception perception, out ResourceType resourceType, out resourceTile resourceTile)
        {
            // Same discovery gate as above, also handing out the tile; both outs are null when the
            // call returns false.
            if (GetResourceAt(cell, out var resType, out var _))
            {
                if (!resType.requiresDiscovery || perception.visibleResourceMap.Contains(cell, resType))
                {
                    resourceTile = resourceMap.GetTile<resourceTile>(cell);
                    resourceType = resourceTile?.resourceType;
                    return true;
                }
            }
            resourceTile = null;
            resourceType = null;
            return false;
        }

        //Resource getters shouldn't return the tile or anything "unrefined". just the resource type.
        public bool GetResourceAt(Vector3Int cell, out ResourceType resourceType, out resourceTile resourceTile)
        {
            // Returns false both when there is no resource tile and when the tile has no
            // resourceType.
            resourceTile = resourceMap.GetTile<resourceTile>(cell);
            resourceType = resourceTile?.resourceType;
            if (resourceType == null) return false;
            return true;
        }

        /// <param name="overwriteEnabled">cell should override other resources? </param>
        public bool AddResourceAt(Vector3Int cell, resourceTile resourceTile, bool overwriteEnabled = true)
        {
            // With overwriteEnabled any existing resource is replaced and the call always returns
            // true.
            if (overwriteEnabled)
            {
                resourceMap.SetTile(cell, resourceTile);
                return true;
            }
            else if (resourceMap.GetTile(cell) == null)     //more efficient than checking bool res = GetResourceAt(cell, out _);
            {
                resourceMap.SetTile(cell, resourceTile);
                return true;
            }
            return false;
        }
        public bool AddResourceAt(Vector3Int cell, ResourceType resourceType, bool overwriteEnabled = true)
        {
            if (overwriteEnabled)
            {

                // Places the ResourceType's own tile, cast to TileBase, using the same overwrite
                // rule as the overload above.
                resourceMap.SetTile(cell, (TileBase)resourceType.tile);
                return true;
            }
            else if (resourceMap.GetTile(cell) == null)     //more efficient than checking bool res = GetResourceAt(cell, out _);
            {
                resourceMap.SetTile(cell, (TileBase)resourceType.tile);
                return true;
            }
            return false;
        }
        public void GetBaseProductionAt(Vector3Int cell, out ResourceType type, out int count)
        {
            resourceTile tile = resourceMap.GetTile<resourceTile>(cell);
            // Callers must ask only about cells holding a resource tile; otherwise this throws.
            if (tile == null) throw new System.AccessViolationException("Should not search ");
            type = tile.resourceType;
            if (type == null)
            {
                // A tile with no resourceType is logged but its baseProduction is still returned.
                Debug.LogError($"no resource to find at {cell}");
            }
            count = tile.baseProduction;
        }
        #endregion
        public int GetBonusProductionAt(Vector3Int cell, ResourceType res)
        {
            extractionTileBase tile = improvementMap.GetTile<extractionTileBase>(cell);
            // Cells without an extraction improvement yield a bonus of 0.
            int output = tile?.GetProductionBonus(res) ?? 0;
            return output;
        }


        /// <summary>
        /// return null for unclaimed land.
        /// </summary>
        public Town GetCellOwnerTown(Vector3Int cell)
        {
            if (!cellOwners.ContainsKey(cell)) return null;
            return cellOwners[cell];
        }
        //Map roughly delegate it.
        public Faction GetCellOwnerFaction(Vector3Int cell)
        {
            return cellOwners.GetValueOrDefault(cell, null)?.ownerFaction;
        }
        /// <summary>
        /// Returns float.MaxValue when the cell has no owner, or when its owner got it by gap
        /// brushing and so has no vicinity cost for it.
        /// </summary>
        public float GetCostToOwnerTown(Vector3Int cell)
        {
            if (!cellOwners.ContainsKey(cell)) return float.MaxValue;
            return cellOwners[cell].cellsInVicinity.GetValueOrDefault(cell, float.MaxValue); ;
        }

        /// <summary>
        /// Distance on a grid whose odd rows are shifted: each row step can also cover half a
        /// column, rounded up or down by the start row's parity and the direction of dx. Example:
        /// (0,0) to (2,2) gives absX 2 - 2/2 = 1, total 3; (0,1) to (1,2) gives absX 1 - (1+1)/2 =
        /// 0, total 1.
        /// </summary>
        public static int GetTileDistance(Vector3Int from, Vector3Int to)
        {
            int dx = to.x - from.x;
            int dy = to.y - from.y;
            int absX = Abs(dx);
            int absY = Abs(dy);
            if ((dx < 0) ^ ((from.y & 1) == 1))
            {
                absX = Max(0, absX - (absY + 1) / 2);
            }
            else
            {
                absX = Max(0, absX - absY / 2);
            }
            return absX + absY;
        }

        /// <summary>
        /// Lazily yields every cell in the resource layer's bounds that holds a resourceTile.
        /// </summary>
        public IEnumerable<Vector3Int> EnumerateResourceCells()
        {
            var r = resourceMap;
            foreach (var pos in r.cellBounds.allPositionsWithin)
            {
                if (r.GetTile<resourceTile>(pos) != null) yield return pos;
            }
        }
        #region Generic functions
        /// <summary>
        /// With XYswitch true, the default, the cell size comes back with x and y swapped.
        /// </summary>
        public Vector2 GetCellSize(bool XYswitch = true)
        {
            if (!XYswitch)
                return topologyMap.cellSize.flattenToV2();
            else return new Vector2(topologyMap.cellSize.y, topologyMap.cellSize.x);

        }
        /// <summary>
        /// Current method uses Tilemap.localbounds which only consider cell sizes. 
        /// </summary>
        public Rect GetMapRect()
        {
            // Builds a rect from the bottom-left corner (center minus extents) and the full size
            // of the topology layer's local bounds.
            return new Rect(topologyMap.localBounds.center - topologyMap.localBounds.extents, topologyMap.localBounds.size);
        }

        void SetAllCellPositions()
        {

            _allCellPositions = new HashSet<Vector3Int>();
            CropEmpty();
            foreach (var pos in topologyMap.cellBounds.allPositionsWithin)
            {
                _allCellPositions.Add(pos);
            }
        }

        #endregion
        public IEnumerable<Vector3Int> EnumerateCellsInBetween(Vector3Int cornerCellA, Vector3Int cornerCellB)
        {
            // The corners are normalised so the loops run left to right and top to bottom whatever
            // order A and B are given in; z is taken from cornerCellA.
            Vector2Int topleft = new Vector2Int(Mathf.Min(cornerCellA.x, cornerCellB.x), Mathf.Max(cornerCellA.y, cornerCellB.y));
            Vector2Int bottomright = new Vector2Int(Mathf.Max(cornerCellA.x, cornerCellB.x), Mathf.Min(cornerCellA.y, cornerCellB.y));
            for (int i = topleft.x; i <= bottomright.x; i++)
            {
                for (int j = topleft.y; j >= bottomright.y; j--)
                {
                    yield return new Vector3Int(i, j, cornerCellA.z);
                }
            }
            yield break;
        }
        /// <summary>
        /// Covers every position in the improvement layer's bounds, empty or not.
        /// </summary>
        public BoundsInt.PositionEnumerator EnumerateImprovementCells()
        {
            return improvementMap.cellBounds.allPositionsWithin;
        }

        public BoundsInt.PositionEnumerator EnumerateAllCells()
        {
            return topologyMap.cellBounds.allPositionsWithin;
        }



        /// <summary>
        /// Walks in a straight world-space line from A's cell position to B's, in steps of 0.4 of
        /// the cell diagonal, collecting each cell passed. Example: a 1 x 1 cell gives steps of
        /// about 0.566. The flags are then applied: BExclusive true adds B and false removes it,
        /// and AExclusive does the same for A.
        /// </summary>
        public HashSet<Vector3Int> CellsBetween(Vector3Int A, Vector3Int B, bool AExclusive = false, bool BExclusive = false)
        {
            //Loop from point A to point B and add the cells to a HashSet<Vector3Int>
            HashSet<Vector3Int> path = new HashSet<Vector3Int>();
            Vector3 pointB = CellToWorld(B);

            float epsilon = topologyMap.layoutGrid.cellSize.magnitude / 2.5f;
            Vector3 position = CellToWorld(A);
            // Vector3.MoveTowards lands exactly on pointB at the last step, which ends the loop;
            // the position at pointB itself is never added inside the loop.
            while (position != pointB)
            {
                path.Add(main.WorldToCell(position));
                position = Vector3.MoveTowards(position, pointB, epsilon);
                //Simply add all mouse position cells within, not necessary to look at raycast result
            }
            if (BExclusive)
            {
                path.Add(B);
            }
            else
            {
                path.Remove(B);
            }
            if (AExclusive)
            {
                path.Add(A);
            }
            else
            {
                path.Remove(A);
            }


            return path;
        }
        public Vector3Int MouseToCell()
        {

            // The screen point is flattened to z = 0 before conversion, so the cell lies on the
            // map plane.
            return WorldToCell(Camera.main.ScreenToWorldPoint(Input.mousePosition).flatten(0f));
        }
        public Vector3Int GetCellUnderMouse()
        {
            return MouseToCell();
        }

        public Vector3 MouseToCellCenter()
        {
            return WorldToCellCenter(Camera.main.ScreenToWorldPoint(Input.mousePosition).flatten(0f));
        }
        public Vector3Int WorldToCell(Vector3 worldPos)
        {
            // The result is always on layer z = 0.
            return topologyMap.WorldToCell(worldPos).flatten(0);
        }
        public Vector3 WorldToCellCenter(Vector3 worldPos)
        {
            return topologyMap.GetCellCenterWorld(topologyMap.WorldToCell(worldPos).flatten(0));
        }
        public Vector3 CellToWorld(Vector3Int cell)
        {
            return topologyMap.CellToWorld(cell);
        }


        public topologyTile GetTopologyTile(Vector3Int cell)
        {
            return topologyMap.GetTile<topologyTile>(cell);
        }
        public Sprite GetTopologySprite(Vector3Int cell)
        {
            return topologyMap.GetSprite(cell);
        }
        /// <summary>
        /// Setting a tile also refreshes the cells from Neighbours so the surrounding tiles are
        /// redrawn; the road and river setters follow the same pattern.
        /// </summary>
        public void SetTopologyTile(Vector3Int cell, topologyTile tile)
        {
            topologyMap.SetTile(cell, tile);
            cell.Neighbours(true, true).ToList().ForEach(x => topologyMap.RefreshTile(x));
        }
        public improvementTileBase GetImprovementTile(Vector3Int cell)
        {
            return improvementMap.GetTile<improvementTileBase>(cell);
        }
        public T GetImprovementTile<T>(Vector3Int cell) where T : improvementTileBase
        {
            return improvementMap.GetTile<T>(cell);
        }

        public void RemoveImprovement(Vector3Int cell)
        {
            improvementMap.SetTile(cell, null);
        }
        ///<summary>
        /// Should only be called when things are confirmed. Will overwrite other tiles if isEmpty is false
        ///</summary>
        public bool AddImprovement(Vector3Int cell, improvementTileBase improvement, bool ifEmpty = false)
        {
            // With ifEmpty true an occupied cell is left alone and false is returned; otherwise
            // any existing improvement is replaced.
            if (ifEmpty && improvementMap.GetTile(cell) != null)
            {
                return false;
            }
            improvementMap.SetTile(cell, improvement);
            return true;
        }


        #region Dock Region
        public dockTile GetDockTile(Vector3Int cell)
        {
            return improvementMap.GetTile<dockTile>(cell);
        }
        #endregion

        #region Road Region
        public roadTile GetRoadTile(Vector3Int cell)
        {
            return roadMap.GetTile<roadTile>(cell);
        }
        public void SetRoadTile(Vector3Int cell, roadTile tile)
        {
            roadMap.SetTile(cell, tile);

            cell.Neighbours(true, true).ToList().ForEach(x => roadMap.RefreshTile(x));
        }
        #endregion

        #region River Region
        public riverTile GetRiverTile(Vector3Int cell)
        {
            return riverMap.GetTile<riverTile>(cell);
        }
        public void SetRiverTile(Vector3Int cell, riverTile tile)
        {
            riverMap.SetTile(cell, tile);

            cell.Neighbours(true, true).ToList().ForEach(x => riverMap.RefreshTile(x));
        }
        #endregion
        public bool IsLand(Vector3Int cell)
        {
            var tile = topologyMap.GetTile<topologyTile>(cell);
            // A cell with no topology tile counts as land.
            if (tile == null) return true;
            return tile.isLand;
        }
        public bool AreBothOnLandOrSea(Vector3Int cell1, Vector3Int cell2)
        {
            return IsLand(cell1) == IsLand(cell2);
        }
        /// <summary>
        /// Last checked: 0.3.0 This might be unused(not completely sure).
        /// </summary>
        public bool IsWithinMap(Vector3Int cell)
        {
            return topologyMap.cellBounds.Contains(cell);
        }


        public Climate_enum GetClimateAt(Vector3Int tilePos)
        {
            // Throws if the cell has no topologyTile.
            return topologyMap.GetTile<topologyTile>(tilePos).climate;
        }
        #region Used by unit

        public float GetDisguisability(Vector3Int cell)
        {
            // Cells outside the topology bounds get 0 disguisability and a warning.
            if (!main.IsWithinMap(cell))
            {
                Debug.LogWarning($"{cell} not in map");
                return 0;
            }
            // Only forest improvements add to disguise; the terrain's base value is always
            // included.
            float improvementDisguise = (improvementMap.GetTile<forestTile>(cell)?.disguiseBonus ?? 0f);
            return topologyMap.GetTile<topologyTile>(cell).baseDisguisibility + improvementDisguise;

        }
        public int GetDefensiveBonusAt(Vector3Int cell)
        {
            // Any improvement's defenseBonus adds to the terrain's base bonus; no improvement adds
            // 0.
            int improvementSecurity = (improvementMap.GetTile<improvementTileBase>(cell)?.defenseBonus ?? 0);
            return topologyMap.GetTile<topologyTile>(cell).baseDefenseBonus + improvementSecurity;
        }
        #endregion


        #endregion

        #region Utility functions

        public float GetManhattanDistance(Vector3Int A, Vector3Int B)
        {
            // Raw coordinate distance, ignoring the row offset that GetTileDistance accounts for.
            return Abs(A.x - B.x) + Abs(A.y - B.y);
        }


        [ContextMenu("Crop empty cells")]
        public void CropEmpty()
        {
            // Shrinks the topology bounds to painted cells, which also moves bounds and origin.
            topologyMap.CompressBounds();
        }

        [ContextMenu("Fill in gaps")]
        public void FillGaps()
        {
            // Fills every empty position in the current bounds with the default ocean tile.
            foreach (var cell in topologyMap.cellBounds.allPositionsWithin)
            {
                if (topologyMap.GetTile(cell) == null)
                {
                    topologyMap.SetTile(cell, defaultOceanTile);
                }
            }
        }

        public Texture2D GenerateMinimapTexture()
        {

            // Makes a texture with one pixel per cell, sized to the topology bounds so its pixel
            // count matches the array RedrawMinimapTexture writes.
            int height = topologyMap.cellBounds.size.x;
            int width = topologyMap.cellBounds.size.y;
            Texture2D minimap = new Texture2D(height, width, TextureFormat.RGB24, false, false);
            return minimap;
        }

        /// <summary>
        /// Colours each cell from its terrain's minimapColor, or the opaque fog colour when it is
        /// hidden and evaluateFOW is true. It then paints owned land cells in faction colours and
        /// regiment cells in their faction colour. When highlightedFaction is given, highlightColor
        /// must have a value, since .Value is read.
        /// </summary>
        public void RedrawMinimapTexture(ref Texture2D minimap, bool DrawUnits = true, Faction highlightedFaction = null, Color? highlightColor = null, bool evaluateFOW = true)
        {


            BoundsInt targetBounds = topologyMap.cellBounds;
            // Pixel indices run row by row from the origin, so a cell maps to width * (y -
            // origin.y) + (x - origin.x), the same order GetTilesBlock returns.
            Color[] textureData = new Color[targetBounds.size.x * targetBounds.size.y];
            int width = targetBounds.size.x;
            int i = 0, row = 0, height = 0;
            TileBase[] topologyTiles = topologyMap.GetTilesBlock(targetBounds);
            TileBase[] FOWTiles = FOWMap.GetTilesBlock(targetBounds);
            for (i = 0; i < topologyTiles.Length; i++)
            {
                if (++row > targetBounds.size.x)
                {
                    row = 0;
                    ++height;
                }

                if (evaluateFOW && FOWTiles[i] == OpaqueFOWTile)
                {
                    textureData[i] = OpaqueFOWTile.color;
                    continue;
                }
                // Every tile in the bounds must be a topologyTile for its minimap colour to be
                // read; FillGaps ensures there are no empty cells.
                textureData[i] = (topologyTiles[i] as topologyTile).minimapColor;
            }
            if (highlightedFaction != null)
            {
                Color c = highlightColor.Value;
                //Highlight faction area
                foreach (var cellData in main.cellOwners)
                {
                    // Ownership colour goes only on land cells that are not covered by the opaque
                    // fog tile.
                    if (!main.IsLand(cellData.Key)) continue;
                    if (cellData.Value == null) continue;
                    if (cellData.Value.ownerFaction == null) continue;
                    if (FOWMap.GetTile(cellData.Key) == OpaqueFOWTile) continue;
                    var p = cellData.Key - topologyMap.origin;
                    // The highlighted faction's cells take highlightColor and all other owners
                    // keep their own colour.
                    textureData[width * p.y + p.x] = (cellData.Value.ownerFaction == highlightedFaction) ? c : cellData.Value.ownerFaction.color;
                }
            }
            else
            {
                foreach (var cellData in main.cellOwners)
                {
                    if (!main.IsLand(cellData.Key)) continue;
                    if (cellData.Value == null) continue;
                    if (cellData.Value.ownerFaction == null) continue;
                    if (FOWMap.GetTile(cellData.Key) == OpaqueFOWTile) continue;
                    var p = cellData.Key - topologyMap.origin;
                    textureData[width * p.y + p.x] = cellData.Value.ownerFaction.color;
                }
            }
            if (DrawUnits)
            {
                //Highlight visible units
                foreach (Party p in Party.allParties)
                {
                    foreach (Regiment r in p.regiments)
                    {
                        // Regiments are drawn on top of ownership and skipped only when their cell
                        // is covered by the opaque fog tile.
                        if (FOWMap.GetTile(r.locatedCell) == OpaqueFOWTile) continue;
                        var q = r.locatedCell - topologyMap.origin;
                        textureData[width * q.y + q.x] = r.party.faction.color;
                    }
                }
            }
            // The pixel array must match the texture's size, which GenerateMinimapTexture
            // arranges.
            minimap.SetPixels(textureData);
            minimap.Apply();
        }
        #endregion

        public Vector3Int GetRandomTilePosition()
        {
            BoundsInt bounds = topologyMap.cellBounds;
            // Random.Range with ints excludes the maximum, and BoundsInt xMax and yMax are
            // exclusive, so the result stays inside the bounds.
            int xTile = Random.Range(bounds.xMin, bounds.xMax);
            int yTile = Random.Range(bounds.yMin, bounds.yMax);
            return new Vector3Int(xTile, yTile, 0);
        }
    }

}
