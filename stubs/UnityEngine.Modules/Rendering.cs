// Stand-in for the render pipeline types that the game names: SortingGroup, URP's VolumeComponent and its
// parameters, UniversalRenderPipelineAsset, the 2D PixelPerfectCamera, and GraphicsBuffer. They hold state; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class GraphicsBuffer
    {
        /// <summary>
        /// The only constructor is private, so no buffer can be created here, while Unity's
        /// GraphicsBuffer has public constructors.
        /// </summary>
        GraphicsBuffer() { }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        [SerializeField] int m_SortingOrder;
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
    }

    public class VolumeComponent : ScriptableObject { }

    [Serializable]
    public class VolumeParameter<T>
    {
        [SerializeField] protected T m_Value;
        [SerializeField] bool m_OverrideState;

        public VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            m_OverrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }
        public bool overrideState { get => m_OverrideState; set => m_OverrideState = value; }
    }

    [Serializable]
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        [SerializeField] float m_Min, m_Max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            m_Min = min;
            m_Max = max;
        }

        public float min => m_Min;
        public float max => m_Max;
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, m_Min, m_Max); }
    }

    [Serializable]
    public class NoInterpColorParameter : VolumeParameter<Color>
    {
        public NoInterpColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VolumeComponentMenuForRenderPipeline : Attribute
    {
        public readonly string menu;
        public readonly Type[] pipelineTypes;

        public VolumeComponentMenuForRenderPipeline(string menu, params Type[] pipelineTypes)
        {
            this.menu = menu;
            this.pipelineTypes = pipelineTypes;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public interface IPostProcessComponent
    {
        bool IsActive();
        bool IsTileCompatible();
    }

    public sealed class UniversalRenderPipeline
    {
        UniversalRenderPipeline() { }
    }

    public sealed class UniversalRenderPipelineAsset : ScriptableObject
    {
        [SerializeField] float m_RenderScale = 1f;
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
    }
}

namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        [SerializeField] int m_AssetsPPU = 100;
        public int assetsPPU { get => m_AssetsPPU; set => m_AssetsPPU = value > 0 ? value : 1; }
    }
}
