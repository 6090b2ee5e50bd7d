// The project's namespaces that game files name only in `using` lines and use nothing from.
// Declared empty so that those lines compile as they are.
// Aoiti.Material is left out on purpose: inside any Aoiti.* namespace it would hide UnityEngine.Material
// (ArmiesAnalysisUI, the only file that named it, no longer does).
// Inside Aoiti.* namespaces, Aoiti.Resources, Aoiti.Environment and Aoiti.Unity hide UnityEngine.Resources,
// System.Environment and the Unity.* packages: write those qualified there (UnityEngine.Resources, global::Unity...).

namespace Aoiti.Abilities { }
namespace Aoiti.Behaviours.AIBehaviours { }
namespace Aoiti.Buildings { }
namespace Aoiti.BuildingsSystem { }
namespace Aoiti.ButtonUtilities { }
namespace Aoiti.CanvasBrushes { }
namespace Aoiti.Cargolization { }
namespace Aoiti.Channels { }
namespace Aoiti.Combatting { }
namespace Aoiti.DataManagement { }
namespace Aoiti.Dates { }
namespace Aoiti.Economics { }
namespace Aoiti.Effects { }
namespace Aoiti.Enexts { }
namespace Aoiti.Enumerables { }
namespace Aoiti.Environment { }
namespace Aoiti.Equipments { }
namespace Aoiti.ExportData { }
namespace Aoiti.Factions.Laws { }
namespace Aoiti.Food { }
namespace Aoiti.Games { }
namespace Aoiti.Graphing { }
namespace Aoiti.Localization { }
namespace Aoiti.Logistics { }
namespace Aoiti.MainUi { }
namespace Aoiti.MapDrawing { }
namespace Aoiti.Maps.Effects { }
namespace Aoiti.Maths { }
namespace Aoiti.Maybe { }
namespace Aoiti.Parties.Commands { }
namespace Aoiti.Pooling { }
namespace Aoiti.Projectiles { }
namespace Aoiti.Quests { }
namespace Aoiti.RandomNumberGeneratorAoiti { }
namespace Aoiti.Religion { }
namespace Aoiti.Resources { }
namespace Aoiti.S3L { }
namespace Aoiti.Serialization { }
namespace Aoiti.Siccity.GUIExtension { }
namespace Aoiti.SimplePathfinding { }
namespace Aoiti.Simulation { }
namespace Aoiti.Steam { }
namespace Aoiti.Strings { }
namespace Aoiti.Tools { }
namespace Aoiti.Tools.Pooling { }
namespace Aoiti.Trade { }
namespace Aoiti.Trading { }
namespace Aoiti.Traits.Goals { }
namespace Aoiti.Troops { }
namespace Aoiti.Types { }
namespace Aoiti.Ui { }
namespace Aoiti.UnitControl { }
namespace Aoiti.Unity.Mathematics { }
namespace Aoiti.Utilities { }
namespace Aoiti.Utility { }
namespace Aoiti.VisualWidgets { }
namespace Aoiti.Weather { }

namespace Factions { }
namespace GameCore { }
namespace GameMaster { }
namespace Globals { }
namespace Industry { }
namespace Maps { }
