// Stand-in for UnityEngine.Tilemaps.TileBase, Tile and the data a tile gives its cell (TileData,
// TileAnimationData, TileFlags, TileAnimationFlags). The Tilemap calls the virtuals, as Unity does.
using System;

namespace UnityEngine.Tilemaps
{
    /// <summary>
    /// Imitates Unity's tile types: a Tile copies its stored sprite, color, transform, instanced
    /// GameObject, flags and collider type into the cell's TileData through GetTileData, while
    /// TileBase's virtuals refresh only the tile's own position and return false for animation and
    /// start-up.
    /// </summary>
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, InstantiateGameObjectRuntimeOnly = 4, KeepGameObjectRuntimeOnly = 8, LockAll = 3 }

    [Flags]
    public enum TileAnimationFlags { None = 0, LoopOnce = 1, PauseAnimation = 2, UpdatePhysics = 4, UnscaledTime = 8, SyncAnimation = 16 }

    public struct TileData
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public Matrix4x4 transform { get; set; }
        public GameObject gameObject { get; set; }
        public TileFlags flags { get; set; }
        public Tile.ColliderType colliderType { get; set; }
    }

    public struct TileAnimationData
    {
        public Sprite[] animatedSprites { get; set; }
        public float animationSpeed { get; set; }
        public float animationStartTime { get; set; }
        public TileAnimationFlags flags { get; set; }
    }

    public abstract class TileBase : ScriptableObject
    {
        /// <summary>Which cells to refresh when this tile is placed at or removed from a position: by default, that position.</summary>
        public virtual void RefreshTile(Vector3Int position, ITilemap tilemap) => tilemap.RefreshTile(position);

        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData) { }

        public virtual bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData) => false;

        public virtual bool StartUp(Vector3Int position, ITilemap tilemap, GameObject go) => false;
    }

    public class Tile : TileBase
    {
        public enum ColliderType { None, Sprite, Grid }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Matrix4x4 m_Transform = Matrix4x4.identity;
        [SerializeField] GameObject m_InstancedGameObject;
        [SerializeField] TileFlags m_Flags = TileFlags.LockColor;
        [SerializeField] ColliderType m_ColliderType = ColliderType.Sprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public Matrix4x4 transform { get => m_Transform; set => m_Transform = value; }
        public GameObject gameObject { get => m_InstancedGameObject; set => m_InstancedGameObject = value; }
        public TileFlags flags { get => m_Flags; set => m_Flags = value; }
        public ColliderType colliderType { get => m_ColliderType; set => m_ColliderType = value; }

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = m_Sprite;
            tileData.color = m_Color;
            tileData.transform = m_Transform;
            tileData.gameObject = m_InstancedGameObject;
            tileData.flags = m_Flags;
            tileData.colliderType = m_ColliderType;
        }
    }
}
