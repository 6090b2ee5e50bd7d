// Stand-in for UnityEngine.UI graphics: Graphic, MaskableGraphic, Image, RawImage and VertexHelper.
// Nothing is drawn. A graphic whose vertices were made dirty is rebuilt at the end of the frame (as the canvas
// update does in Unity): its OnPopulateMesh fills a VertexHelper that the graphic keeps.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();
        static Material s_DefaultGraphicMaterial;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        float m_CanvasRendererAlpha = 1f;
        internal readonly VertexHelper m_Vertices = new VertexHelper();

        static Graphic()
        {
            Engine.frameEnded += RebuildDirty;
        }

        static void RebuildDirty()
        {
            Graphic[] dirty = s_Dirty.ToArray();
            s_Dirty.Clear();
            foreach (Graphic g in dirty)
            {
                if (!g || !g.IsActive())
                {
                    continue;
                }
                try
                {
                    g.Rebuild();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e, g);
                }
            }
        }

        public static Material defaultGraphicMaterial => s_DefaultGraphicMaterial ?? (s_DefaultGraphicMaterial = new Material(Shader.Find("UI/Default")));

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value)
                {
                    return;
                }
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Empty in this stub, so nothing is marked for layout; Unity's Graphic marks its rect for
        /// rebuild with LayoutRebuilder here.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty()
        {
            s_Dirty.Add(this);
        }

        /// <summary>
        /// Empty in this stub, so a new material rebuilds nothing; Unity's Graphic queues a
        /// material update for the canvas.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        public virtual void SetNativeSize() { }

        /// <summary>Fades the rendered alpha (not the colour); the stand-in applies the target at once.</summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            m_CanvasRendererAlpha = alpha;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        // The canvas update of this graphic.
        internal virtual void Rebuild()
        {
            m_Vertices.Clear();
            OnPopulateMesh(m_Vertices);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            vh.Clear();
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            foreach (Vector2 corner in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) })
            {
                v.position = corner;
                vh.AddVert(v);
            }
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image keeps Graphic's plain coloured quad, so sprite and fillAmount never shape its mesh,
    /// unlike Unity, whose Image builds the mesh from the sprite, its image type and its fill
    /// settings.
    /// </summary>
    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value)
                {
                    return;
                }
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                m_FillAmount = Mathf.Clamp01(value);
                SetVerticesDirty();
            }
        }

        // Sprite pixels per canvas unit (the canvas reference is Unity's default, 100).
        public float pixelsPerUnit => (m_Sprite ? m_Sprite.pixelsPerUnit : 100f) / 100f;

        public override void SetNativeSize()
        {
            if (!m_Sprite || rectTransform == null)
            {
                return;
            }
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = m_Sprite.rect.size / pixelsPerUnit;
            SetAllDirty();
        }
    }

    /// <summary>
    /// RawImage likewise draws only the plain quad, whereas Unity's maps the texture onto it.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value)
                {
                    return;
                }
                m_Texture = value;
                SetAllDirty();
            }
        }
    }

    /// <summary>The vertices and triangles that a graphic's OnPopulateMesh produces.</summary>
    public class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void AddVert(UIVertex v) => m_Verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }
    }
}
