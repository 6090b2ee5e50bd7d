// Stand-in for outside libraries that the game files name only in `using` lines and never use: their namespaces.
// A namespace reaches another assembly only through a type in it, so each holds an internal, unused marker.
// (Kybernetik.UltEvents is declared with UltEvents, TS.DoubleSlider has its own folder.)
namespace AYellowpaper.SerializedCollections { internal static class NamespaceMarker { } }
namespace BAStates { internal static class NamespaceMarker { } }
namespace CommandTerminal { internal static class NamespaceMarker { } }
namespace DG.Tweening { internal static class NamespaceMarker { } }
namespace GaldaNor.Utils { internal static class NamespaceMarker { } }
namespace HexasphereGrid { internal static class NamespaceMarker { } }
namespace InfallibleCode.StatusEffects { internal static class NamespaceMarker { } }
namespace InventorySystem { internal static class NamespaceMarker { } }
namespace S3L { internal static class NamespaceMarker { } }
namespace SFB { internal static class NamespaceMarker { } }
namespace SickDev.CommandSystem.Example2D { internal static class NamespaceMarker { } }
namespace SimplejSON { internal static class NamespaceMarker { } }
namespace Sirenix.OdinInspector { internal static class NamespaceMarker { } }
namespace Sirenix.Serialization { internal static class NamespaceMarker { } }
namespace SpriteGlow { internal static class NamespaceMarker { } }
namespace Zenject { internal static class NamespaceMarker { } }
namespace ft2lib { internal static class NamespaceMarker { } }
