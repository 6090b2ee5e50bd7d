// Stand-in for UnityEngine.Camera: an orthographic (or simple perspective) view of the 2D world that
// converts between world, screen and viewport points. Nothing is drawn.
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Screen points come from viewport points through pixelRect. Viewport points come from
    /// camera-space points scaled by the half-height, which is orthographicSize, or
    /// tan(fieldOfView/2) times the depth for a perspective view. Render draws nothing.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);

        /// <summary>
        /// When no active camera is tagged MainCamera, this falls back to any active enabled
        /// camera, whereas Unity returns null.
        /// </summary>
        public static Camera main => Engine.AllSceneObjectsOfType(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera") && c.isActiveAndEnabled)
            ?? Engine.AllSceneObjectsOfType(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
        /// <summary>
        /// This is always the main camera, whereas in Unity it is the camera currently rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => Engine.AllSceneObjectsOfType(typeof(Camera), false).Cast<Camera>().ToArray();

        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Rect pixelRect => new Rect(Screen.width * rect.x, Screen.height * rect.y, pixelWidth, pixelHeight);
        public float aspect => pixelHeight == 0 ? 1 : (float)pixelWidth / pixelHeight;

        float HalfHeightAt(float distance) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeightAt(local.z);
            float w = h * aspect;
            return new Vector3(h == 0 ? 0.5f : local.x / (2 * w) + 0.5f, h == 0 ? 0.5f : local.y / (2 * h) + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeightAt(position.z);
            float w = h * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2 * w, (position.y - 0.5f) * 2 * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.width == 0 ? 0 : (position.x - pr.x) / pr.width, pr.height == 0 ? 0 : (position.y - pr.y) / pr.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }

        public void Render() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }
        public void Release() { }
    }
}
