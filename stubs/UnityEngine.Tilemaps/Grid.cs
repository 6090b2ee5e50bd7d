// Stand-in for UnityEngine.GridLayout and Grid: the cell layout (rectangle or Unity's pointy-top hexagon with
// odd rows shifted half a cell right, rows 0.75 of a cell height apart) and the cell <-> world conversions.
using System;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public enum CellLayout { Rectangle, Hexagon, Isometric, IsometricZAsY }
        public enum CellSwizzle { XYZ, XZY, YXZ, YZX, ZXY, ZYX }

        [SerializeField] internal Vector3 m_CellSize = new Vector3(1, 1, 0);
        [SerializeField] internal CellLayout m_CellLayout = CellLayout.Rectangle;
        [SerializeField] internal CellSwizzle m_CellSwizzle = CellSwizzle.XYZ;

        // the grid whose settings this layout uses (a Tilemap uses its parent Grid)
        internal virtual GridLayout Settings => this;

        public Vector3 cellSize => Settings.m_CellSize;
        public CellLayout cellLayout => Settings.m_CellLayout;
        public CellSwizzle cellSwizzle => Settings.m_CellSwizzle;

        static Vector3 Swizzle(CellSwizzle s, Vector3 v)
        {
            switch (s)
            {
                case CellSwizzle.XZY: return new Vector3(v.x, v.z, v.y);
                case CellSwizzle.YXZ: return new Vector3(v.y, v.x, v.z);
                case CellSwizzle.YZX: return new Vector3(v.y, v.z, v.x);
                case CellSwizzle.ZXY: return new Vector3(v.z, v.x, v.y);
                case CellSwizzle.ZYX: return new Vector3(v.z, v.y, v.x);
                default: return v;
            }
        }

        static Vector3 Unswizzle(CellSwizzle s, Vector3 v)
        {
            switch (s)
            {
                case CellSwizzle.YZX: return new Vector3(v.z, v.x, v.y);
                case CellSwizzle.ZXY: return new Vector3(v.y, v.z, v.x);
                default: return Swizzle(s, v);
            }
        }

        internal Vector3 CellToLocal(Vector3Int cell)
        {
            GridLayout g = Settings;
            Vector3 size = g.m_CellSize;
            Vector3 v;
            // Isometric and IsometricZAsY fall through to the rectangle mapping here, whereas
            // Unity places the cells of those layouts on a diamond grid.
            if (g.m_CellLayout == CellLayout.Hexagon)
            {
                float shift = (cell.y & 1) != 0 ? 0.5f : 0f;
                v = new Vector3((cell.x + shift) * size.x, cell.y * size.y * 0.75f, cell.z * size.z);
            }
            else
            {
                v = new Vector3(cell.x * size.x, cell.y * size.y, cell.z * size.z);
            }
            return Swizzle(g.m_CellSwizzle, v);
        }

        internal Vector3Int LocalToCell(Vector3 local)
        {
            GridLayout g = Settings;
            Vector3 size = g.m_CellSize;
            Vector3 v = Unswizzle(g.m_CellSwizzle, local);
            int z = size.z == 0 ? 0 : Mathf.RoundToInt(v.z / size.z);
            if (g.m_CellLayout != CellLayout.Hexagon || size.x == 0 || size.y == 0)
            {
                return new Vector3Int(size.x == 0 ? 0 : Mathf.FloorToInt(v.x / size.x), size.y == 0 ? 0 : Mathf.FloorToInt(v.y / size.y), z);
            }
            // The nearest hex centre, measured where the hexagon is regular: x in cell widths, y in rows scaled by sqrt(3)/2.
            const float rowHeight = 0.8660254f;
            float px = v.x / size.x;
            float row = v.y / (size.y * 0.75f);
            int r0 = Mathf.FloorToInt(row);
            Vector3Int best = default;
            float bestDistance = float.MaxValue;
            for (int r = r0; r <= r0 + 1; r++)
            {
                float shift = (r & 1) != 0 ? 0.5f : 0f;
                int c = Mathf.RoundToInt(px - shift);
                float dx = px - (c + shift);
                float dy = (row - r) * rowHeight;
                float d = dx * dx + dy * dy;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = new Vector3Int(c, r, z);
                }
            }
            return best;
        }

        internal Vector3 GetCellCenterLocal(Vector3Int cell)
        {
            if (Settings.m_CellLayout == CellLayout.Hexagon)
            {
                return CellToLocal(cell);
            }
            Vector3 size = Settings.m_CellSize;
            return CellToLocal(cell) + Swizzle(Settings.m_CellSwizzle, new Vector3(size.x * 0.5f, size.y * 0.5f, 0f));
        }

        Vector3 LocalToWorld(Vector3 local) => transform == null ? local : transform.TransformPoint(local);
        Vector3 WorldToLocal(Vector3 world) => transform == null ? world : transform.InverseTransformPoint(world);

        public Vector3 CellToWorld(Vector3Int cellPosition) => LocalToWorld(CellToLocal(cellPosition));
        public Vector3Int WorldToCell(Vector3 worldPosition) => LocalToCell(WorldToLocal(worldPosition));
        public Vector3 GetCellCenterWorld(Vector3Int position) => LocalToWorld(GetCellCenterLocal(position));
    }

    public sealed class Grid : GridLayout
    {
        /// <summary>
        /// There is no cellGap here, so cells sit edge to edge, unlike Unity's Grid, which puts a
        /// gap between them.
        /// </summary>
        public new Vector3 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public new CellLayout cellLayout { get => m_CellLayout; set => m_CellLayout = value; }
        public new CellSwizzle cellSwizzle { get => m_CellSwizzle; set => m_CellSwizzle = value; }
    }
}
