// Stand-in for Unity's runtime services: Time, Application, PlayerPrefs, Debug, Input, Screen,
// QualitySettings, Resources and the inspector attributes. Input and Screen are set by the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static float s_Time;
        static float s_Unscaled;
        static float s_LevelLoad;
        static readonly System.Diagnostics.Stopwatch s_Real = System.Diagnostics.Stopwatch.StartNew();

        public static float time => s_Time;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledTime => s_Unscaled;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        /// <summary>
        /// No smoothing is done in this stub; Unity's smoothDeltaTime is a smoothed deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float timeSinceLevelLoad => s_Time - s_LevelLoad;
        public static float realtimeSinceStartup => (float)s_Real.Elapsed.TotalSeconds;
        public static int frameCount => Engine.frameCount;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // The step is not capped in this stub, while Unity limits deltaTime to
            // Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            s_Unscaled += dt;
            s_Time += deltaTime;
        }

        internal static void LevelLoaded() => s_LevelLoad = s_Time;

        internal static void ResetTime()
        {
            s_Time = 0;
            s_Unscaled = 0;
            s_LevelLoad = 0;
            timeScale = 1f;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French,
        German, Greek, Hebrew, Hungarian = 18, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese,
        Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional,
        Hindi, Unknown
    }

    public static class Application
    {
        /// <summary>The version the build carries; a demo build ends in "demo". Only a test's own call changes it.</summary>
        public static string version { get; set; } = "1.0.0demo";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Aoiti";
        public static bool isPlaying { get; set; } = true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode => true;
        /// <summary>
        /// Always LinuxPlayer here, whatever the host runs on, while Unity reports the platform it
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string dataPath { get; set; } = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Data")).FullName; // a folder that exists, as Unity's
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        static string s_PersistentDataPath;

        /// <summary>A folder for saves and preferences: the UNITY_PERSISTENT_DATA_PATH environment variable, or a folder under the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(p))
                    {
                        p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), companyName, productName);
                    }
                    Directory.CreateDirectory(p);
                    s_PersistentDataPath = p;
                }
                return s_PersistentDataPath;
            }
            set
            {
                s_PersistentDataPath = value;
                if (value != null)
                {
                    Directory.CreateDirectory(value);
                }
            }
        }

        /// <summary>Every address the game asked to open; nothing is opened.</summary>
        public static readonly List<string> openedURLs = new List<string>();
        public static void OpenURL(string url) => openedURLs.Add(url);

        public static bool quitRequested { get; private set; }
        public static event Action quitting;
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process keeps running in this stub; only the flag is
        /// set and quitting is raised, while Unity closes the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            quitRequested = true;
            quitting?.Invoke();
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values == null)
                {
                    s_Values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0)
                            {
                                s_Values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                            }
                        }
                    }
                }
                return s_Values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = "i" + value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = "s" + value;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out string v) && v.StartsWith("i") && int.TryParse(v.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out string v) && v.StartsWith("f") && float.TryParse(v.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string v) && v.StartsWith("s") ? v.Substring(1) : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        /// <summary>
        /// Quit in this stub does not call Save, while Unity writes the preferences to disk when
        /// the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath); // as Unity's, the folder is there even if something removed it
            File.WriteAllLines(FilePath, Values.Select(kv => Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value)));
        }

        /// <summary>Forgets the values in memory, so that the next read loads them from the folder again.</summary>
        public static void Reload() => s_Values = null;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where log lines go; the host may point it elsewhere. Null drops them.</summary>
        public static TextWriter writer = Console.Error;
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        static void Write(LogType type, object message)
        {
            writer?.WriteLine($"[{type}] {message}");
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            lock (Engine.exceptions)
            {
                Engine.exceptions.Add(exception);
            }
            Write(LogType.Exception, exception);
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void Break() { }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_ReleaseNext = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        /// <summary>
        /// EndFrame does not clear this, so a value set by the host stays across frames, while
        /// Unity's inputString holds only the characters typed in the current frame.
        /// </summary>
        public static string inputString { get; set; } = "";
        public static bool mousePresent => true;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => s_Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_Up.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Axes and named buttons always read as 0 or false here, even for keys pressed through
        /// PressKey or HoldKey, unlike Unity, which maps them through its input settings.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;

        /// <summary>Host: the key goes down for the next frame and comes up on the frame after.</summary>
        public static void PressKey(KeyCode key)
        {
            s_Held.Add(key);
            s_Down.Add(key);
            s_ReleaseNext.Add(key);
        }

        /// <summary>Host: holds a key (or mouse button) down until ReleaseKey.</summary>
        public static void HoldKey(KeyCode key)
        {
            if (s_Held.Add(key))
            {
                s_Down.Add(key);
            }
        }

        public static void ReleaseKey(KeyCode key)
        {
            if (s_Held.Remove(key))
            {
                s_Up.Add(key);
            }
        }

        /// <summary>Host: a click of a mouse button (0 left, 1 right) at the current mouse position.</summary>
        public static void ClickMouse(int button) => PressKey(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode k in s_ReleaseNext)
            {
                if (s_Held.Remove(k))
                {
                    s_Up.Add(k);
                }
            }
            s_ReleaseNext.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        internal static void ResetInput()
        {
            s_Held.Clear();
            s_Down.Clear();
            s_Up.Clear();
            s_ReleaseNext.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        /// <summary>
        /// The level is always 0 here and SetQualityLevel ignores its index, while Unity switches
        /// to the chosen quality level.
        /// </summary>
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>();

        /// <summary>Host: makes an asset loadable at a Resources path.</summary>
        public static void Register(string path, Object asset) => s_Registered[path] = asset;

        public static T Load<T>(string path) where T : Object => s_Registered.TryGetValue(path, out Object o) ? o as T : null;
        public static Object Load(string path) => s_Registered.TryGetValue(path, out Object o) ? o : null;
        public static T[] LoadAll<T>(string path) where T : Object => s_Registered.Where(kv => kv.Key == path || kv.Key.StartsWith(path.TrimEnd('/') + "/") || path == "").Select(kv => kv.Value).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.AllObjects().Where(type.IsInstanceOfType).ToArray();
        public static void UnloadAsset(Object o) { }
        public static AsyncOperation UnloadUnusedAssets() { AsyncOperation op = new AsyncOperation(); op.Complete(); return op; }
        internal static void ResetResources() => s_Registered.Clear();
    }

    // ---- attributes ----
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NonReorderableAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class MinAttribute : PropertyAttribute
    {
        public readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class TextAreaAttribute : PropertyAttribute
    {
        public readonly int minLines;
        public readonly int maxLines;
        public TextAreaAttribute() { minLines = 3; maxLines = 3; }
        public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class MultilineAttribute : PropertyAttribute
    {
        public readonly int lines;
        public MultilineAttribute() { lines = 3; }
        public MultilineAttribute(int lines) { this.lines = lines; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute() { height = 8; }
        public SpaceAttribute(float height) { this.height = height; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ColorUsageAttribute : PropertyAttribute
    {
        public ColorUsageAttribute(bool showAlpha) { }
        public ColorUsageAttribute(bool showAlpha, bool hdr) { }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
        public ContextMenu(string itemName, bool isValidateFunction) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ContextMenuItemAttribute : PropertyAttribute
    {
        public ContextMenuItemAttribute(string name, string function) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
        public AddComponentMenu(string menuName, int order) { }
    }

    public sealed class ExecuteInEditMode : Attribute { }
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SelectionBaseAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class HelpURLAttribute : Attribute
    {
        public HelpURLAttribute(string url) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        static readonly string[] s_Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only the built-in layer names are known in this stub, so a project's own layer name
        /// gives -1, while Unity also resolves the layers a project defines.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Layers, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_Layers.Length ? s_Layers[layer] : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
