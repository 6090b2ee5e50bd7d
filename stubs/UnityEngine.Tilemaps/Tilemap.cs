// Stand-in for UnityEngine.Tilemaps.Tilemap and ITilemap: a tile per cell, and what each cell shows (sprite, colour,
// flags, animation) as the tile's GetTileData / GetTileAnimationData gave it when the cell was last refreshed.
// Setting a tile lets the old and the new tile's RefreshTile choose the cells to refresh; bounds grow with the tiles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Tilemaps
{
    public class ITilemap
    {
        readonly Tilemap m_Tilemap;
        // while a SetTile runs, the cells that the tiles ask to refresh (refreshed once the tiles are placed)
        internal HashSet<Vector3Int> m_Pending;

        internal ITilemap(Tilemap tilemap)
        {
            m_Tilemap = tilemap;
        }

        public TileBase GetTile(Vector3Int position) => m_Tilemap.GetTile(position);
        public T GetTile<T>(Vector3Int position) where T : TileBase => m_Tilemap.GetTile<T>(position);
        public T GetComponent<T>() => m_Tilemap.GetComponent<T>();

        public void RefreshTile(Vector3Int position)
        {
            if (m_Pending != null)
            {
                m_Pending.Add(position);
            }
            else
            {
                m_Tilemap.RefreshTile(position);
            }
        }
    }

    public sealed class Tilemap : GridLayout
    {
        sealed class Cell
        {
            public TileBase tile;
            public Sprite sprite;
            public Color color = Color.white;
            // a colour that SetColor gave the cell stays through refreshes, unless the tile locks the colour
            public bool colorSet;
            public TileFlags flags;
            public bool animated;
            public TileAnimationData animation;
            // the animation frame position at a time: frame = refFrame + (now - refTime) * speed
            public float refTime;
            public float refFrame;
        }

        readonly Dictionary<Vector3Int, Cell> m_Cells = new Dictionary<Vector3Int, Cell>();
        readonly ITilemap m_ITilemap;
        Vector3Int m_Origin;
        Vector3Int m_Size;

        public Tilemap()
        {
            m_ITilemap = new ITilemap(this);
        }

        internal override GridLayout Settings => layoutGrid ?? s_DefaultGrid;
        static readonly Grid s_DefaultGrid = new Grid();

        public GridLayout layoutGrid => gameObject == null ? null : gameObject.GetComponentInParent<Grid>(true);

        public Vector3Int origin => m_Origin;
        public Vector3Int size => m_Size;
        public BoundsInt cellBounds => new BoundsInt(m_Origin, m_Size);

        public Bounds localBounds
        {
            get
            {
                if (m_Size.x <= 0 || m_Size.y <= 0)
                {
                    return default;
                }
                BoundsInt b = cellBounds;
                Bounds bounds = new Bounds(GetCellCenterLocal(b.min), Vector3.zero);
                foreach (int y in new[] { b.yMin, Math.Min(b.yMin + 1, b.yMax - 1), b.yMax - 1 })
                {
                    bounds.Encapsulate(GetCellCenterLocal(new Vector3Int(b.xMin, y, b.zMin)));
                    bounds.Encapsulate(GetCellCenterLocal(new Vector3Int(b.xMax - 1, y, b.zMin)));
                }
                Vector3 half = cellSize * 0.5f;
                bounds.Encapsulate(bounds.min - half);
                bounds.Encapsulate(bounds.max + half);
                return bounds;
            }
        }

        // ---- tiles ----
        public TileBase GetTile(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) ? c.tile : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;

        public TileBase[] GetTilesBlock(BoundsInt bounds)
        {
            List<TileBase> tiles = new List<TileBase>();
            foreach (Vector3Int p in bounds.allPositionsWithin)
            {
                tiles.Add(GetTile(p));
            }
            return tiles.ToArray();
        }

        public void SetTile(Vector3Int position, TileBase tile) => SetTiles(new[] { (position, tile) });

        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            int i = 0;
            List<(Vector3Int, TileBase)> changes = new List<(Vector3Int, TileBase)>();
            foreach (Vector3Int p in position.allPositionsWithin)
            {
                if (i >= tileArray.Length)
                {
                    break;
                }
                changes.Add((p, tileArray[i++]));
            }
            SetTiles(changes);
        }

        void SetTiles(IEnumerable<(Vector3Int position, TileBase tile)> changes)
        {
            HashSet<Vector3Int> outer = m_ITilemap.m_Pending;
            HashSet<Vector3Int> pending = new HashSet<Vector3Int>();
            List<(Vector3Int, TileBase)> placed = new List<(Vector3Int, TileBase)>();
            m_ITilemap.m_Pending = pending;
            try
            {
                foreach ((Vector3Int p, TileBase tile) in changes)
                {
                    TileBase old = GetTile(p);
                    if (ReferenceEquals(old, tile))
                    {
                        continue;
                    }
                    if (old is object)
                    {
                        Call(() => old.RefreshTile(p, m_ITilemap));
                    }
                    pending.Add(p);
                    if (tile is null)
                    {
                        m_Cells.Remove(p);
                        continue;
                    }
                    m_Cells[p] = new Cell { tile = tile };
                    Grow(p);
                    Call(() => tile.RefreshTile(p, m_ITilemap));
                    placed.Add((p, tile));
                }
            }
            finally
            {
                m_ITilemap.m_Pending = outer;
            }
            foreach (Vector3Int p in pending)
            {
                RefreshCell(p);
            }
            foreach ((Vector3Int p, TileBase tile) in placed)
            {
                if (ReferenceEquals(GetTile(p), tile))
                {
                    // StartUp always gets null here and no GameObject is instantiated, whereas
                    // Unity creates the tile data's gameObject in the cell and passes that
                    // instance.
                    Call(() => tile.StartUp(p, m_ITilemap, null));
                }
            }
        }

        void Grow(Vector3Int p)
        {
            if (m_Size.x <= 0 || m_Size.y <= 0 || m_Size.z <= 0)
            {
                m_Origin = p;
                m_Size = Vector3Int.one;
                return;
            }
            Vector3Int min = Vector3Int.Min(m_Origin, p);
            Vector3Int max = Vector3Int.Max(m_Origin + m_Size, p + Vector3Int.one);
            m_Origin = min;
            m_Size = max - min;
        }

        public void ClearAllTiles()
        {
            m_Cells.Clear();
            m_Origin = Vector3Int.zero;
            m_Size = Vector3Int.zero;
        }

        public void CompressBounds()
        {
            m_Origin = Vector3Int.zero;
            m_Size = Vector3Int.zero;
            foreach (Vector3Int p in m_Cells.Keys)
            {
                Grow(p);
            }
        }

        // ---- what the cells show ----
        public void RefreshTile(Vector3Int position) => RefreshCell(position);

        public void RefreshAllTiles()
        {
            foreach (Vector3Int p in m_Cells.Keys.ToArray())
            {
                RefreshCell(p);
            }
        }

        void RefreshCell(Vector3Int p)
        {
            if (!m_Cells.TryGetValue(p, out Cell cell))
            {
                return;
            }
            // the tile's data starts from the cell's colour: a tile that sets no colour keeps what SetColor gave the cell
            TileData data = new TileData { color = cell.color, transform = Matrix4x4.identity };
            if (!Call(() => cell.tile.GetTileData(p, m_ITilemap, ref data)))
            {
                return;
            }
            TileAnimationData animation = default;
            bool animated = false;
            Call(() => animated = cell.tile.GetTileAnimationData(p, m_ITilemap, ref animation));
            if (!m_Cells.TryGetValue(p, out Cell now) || now != cell)
            {
                return;
            }
            // Only the sprite, colour and flags are kept. The tile data's transform, gameObject
            // and colliderType are dropped, whereas Unity applies them to the cell's rendering,
            // instance and collider.
            cell.sprite = data.sprite;
            cell.color = cell.colorSet && (data.flags & TileFlags.LockColor) == 0 ? cell.color : data.color;
            cell.flags = data.flags;
            animated = animated && animation.animatedSprites != null && animation.animatedSprites.Length > 0;
            if (animated && !(cell.animated && SameAnimation(cell.animation, animation)))
            {
                cell.refTime = AnimationTime(animation.flags);
                cell.refFrame = animation.animationStartTime * animation.animationSpeed;
            }
            cell.animated = animated;
            cell.animation = animated ? animation : default;
        }

        static bool SameAnimation(TileAnimationData a, TileAnimationData b)
        {
            return a.animationSpeed == b.animationSpeed && a.animationStartTime == b.animationStartTime && a.flags == b.flags && a.animatedSprites.SequenceEqual(b.animatedSprites);
        }

        static bool Call(Action callback)
        {
            try
            {
                callback();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        public Sprite GetSprite(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) ? c.sprite : null;
        public Color GetColor(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) ? c.color : Color.white;
        public TileFlags GetTileFlags(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) ? c.flags : TileFlags.None;

        /// <summary>Sets the colour of a cell, unless its tile locks the colour (TileFlags.LockColor).</summary>
        public void SetColor(Vector3Int position, Color color)
        {
            if (m_Cells.TryGetValue(position, out Cell c) && (c.flags & TileFlags.LockColor) == 0)
            {
                c.color = color;
                c.colorSet = true;
            }
        }

        // ---- animation ----
        static float AnimationTime(TileAnimationFlags flags) => (flags & TileAnimationFlags.UnscaledTime) != 0 ? Time.unscaledTime : Time.time;

        /// <summary>Stand-in only: the animation the cell's tile gave it (animatedSprites null when the cell is not animated).</summary>
        public TileAnimationData GetAnimationData(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) ? c.animation : default;

        public int GetAnimationFrameCount(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) && c.animated ? c.animation.animatedSprites.Length : 0;

        public int GetAnimationFrame(Vector3Int position)
        {
            if (!m_Cells.TryGetValue(position, out Cell c) || !c.animated)
            {
                return -1;
            }
            int count = c.animation.animatedSprites.Length;
            float framePosition = c.refFrame;
            if ((c.animation.flags & TileAnimationFlags.PauseAnimation) == 0)
            {
                framePosition += (AnimationTime(c.animation.flags) - c.refTime) * c.animation.animationSpeed;
            }
            // Tilemap.animationFrameRate plays no part here, and the SyncAnimation and
            // UpdatePhysics flags are never read, all of which Unity takes into account when it
            // animates tiles.
            int frame = Mathf.FloorToInt(framePosition + 1e-4f);
            if ((c.animation.flags & TileAnimationFlags.LoopOnce) != 0)
            {
                return Mathf.Clamp(frame, 0, count - 1);
            }
            return (frame % count + count) % count;
        }

        public void SetAnimationFrame(Vector3Int position, int frame)
        {
            if (m_Cells.TryGetValue(position, out Cell c) && c.animated)
            {
                c.refTime = AnimationTime(c.animation.flags);
                c.refFrame = frame;
            }
        }

        public TileAnimationFlags GetTileAnimationFlags(Vector3Int position) => m_Cells.TryGetValue(position, out Cell c) && c.animated ? c.animation.flags : TileAnimationFlags.None;
    }
}
