// Typed input, delivered the way Unity delivers it (pointer clicks through the event system, keys and mouse buttons
// through Input, frames of the player loop), and what the screen shows, printed. No game logic: the game's own code
// decides what a click or a key does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Aoiti.Maps;
using Aoiti.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed partial class Commands
    {
        /// <summary>
        /// The text that the help verb prints; each verb listed here has a case in Run's switch,
        /// which also accepts exit for quit.
        /// </summary>
        public const string Help =
@"commands (one a line; # starts a comment):
  click PATH          click the UI object at the hierarchy path (e.g. Canvas/Main menu/New game; Name[N] is the N-th of that name)
  click PATH at X Y   press and click it at the point (X, Y) of its rect (0 0 bottom left, 1 1 top right)
  key KEY             press a key (a UnityEngine.KeyCode name: KeypadEnter ends the turn, Space, Keypad0 ...)
  cell X Y [right]    once the view is still, the mouse on map cell (X, Y), then a left (select) or right (move/attack) click
  hover X Y           the mouse on map cell (X, Y), no click
  point PATH          the mouse on the UI object at the path (its tooltip shows after a moment), then print the tooltip
  point PATH at X Y   the same, with the mouse at the point (X, Y) of its rect (the minimap names the nation there)
  drag PATH DX DY     drag the UI object at the path by (DX, DY) screen pixels
  set PATH = VALUE    set the slider, toggle (on/off), dropdown (option), input field (text, then Enter) or double slider (MIN MAX) at the path
  scroll N            turn the mouse wheel N notches where the mouse is (up, positive, zooms the camera in)
  frames N            run N frames
  wait [SECONDS]      run frames until the command queue is empty and async work settled (or a window awaits an answer)
  texts PATH          print the active texts under the path (images and sprites show their sprite's name, tooltips in parentheses)
  log [N]             print the event log on screen (the last N lines)
  events [N]          print the game's event journal (the last N entries)
  tree [PATH] [DEPTH] print the active objects under the path (the scene's roots without one)
  map                 print the map as the screen shows it (north up; odd rows shifted half a cell right)
  view                print the map cell at the centre of the screen and the cells in view
  layer PATH          print the tilemap at the path as it shows (a cell's sprite name initial, or its tile's for blank art)
  sounds [N]          print what was asked to play since the last call (or the last N): source, clip, volume
  active PATH on|off  turn the object at the path on or off (a developer's tick in the inspector)
  button PATH NAME [ARG ...]  press a script's inspector button (a [Button] method) on the object at the path
  inspect PATH        print the fields that the inspector shows for the scripts on the object at the path
  mapdrag X Y X2 Y2 [right]  drag on the map from cell (X, Y) to cell (X2, Y2) with the left (or right) mouse button
  echo TEXT           print the text
  quit                stop";

        /// <summary>
        /// Every report, echo and listing goes to this writer, fixed at construction.
        /// </summary>
        readonly TextWriter m_Out;
        /// <summary>
        /// Index into Engine.exceptions of the first exception not yet reported; ReportExceptions
        /// advances it after each command.
        /// </summary>
        int m_SeenExceptions;
        /// <summary>
        /// Set by quit or exit; Run never reads it, so whoever feeds lines in must check it to
        /// stop.
        /// </summary>
        public bool quit;

        public Commands(TextWriter output)
        {
            m_Out = output;
            // Starting at the current count means exceptions logged before this instance existed
            // are never reported by it.
            m_SeenExceptions = Engine.exceptions.Count;
        }

        /// <summary>Runs one line of input. A mistyped command or an unknown path is reported and nothing else happens.</summary>
        public void Run(string line)
        {
            // Trimmed first, so an indented comment line still counts as a comment and is skipped
            // without an echo.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return;
            }
            // Every real command is echoed with "> " before its output, so a transcript shows
            // which lines a report belongs to.
            m_Out.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            // The verb is the text before the first space, lowercased: "Click  Canvas/Main menu"
            // gives verb "click" and rest "Canvas/Main menu" once trimmed.
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "click": Click(rest); break;
                    case "key": Key(rest); break;
                    case "cell": Cell(rest, true); break;
                    case "hover": Cell(rest, false); break;
                    case "point": Point(rest); break;
                    case "drag": Drag(rest); break;
                    case "set": Set(rest); break;
                    // An empty rest counts as one notch; the delta is set once and three frames
                    // then run so the game's scroll handling sees it.
                    case "scroll": Input.mouseScrollDelta = new Vector2(0, Int(rest, 1)); Engine.Frames(3); break;
                    case "frames": Engine.Frames(Int(rest, 1)); break;
                    // Without an argument the wait gives up after 30 seconds of real time; "wait
                    // 2.5" parses with the invariant culture.
                    case "wait": Wait(rest.Length == 0 ? 30 : float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "texts": Texts(rest); break;
                    case "log": Log(rest); break;
                    case "events": Events(rest); break;
                    case "tree": Tree(rest); break;
                    case "map": PrintMap(); break;
                    case "layer": PrintLayer(rest); break;
                    case "view": View(); break;
                    case "sounds": Sounds(rest); break;
                    case "active": Activate(rest); break;
                    case "button": Button(rest); break;
                    case "inspect": Inspect(rest); break;
                    case "mapdrag": MapDrag(rest); break;
                    case "echo": m_Out.WriteLine(rest); break;
                    case "help": m_Out.WriteLine(Help); break;
                    case "quit":
                    case "exit": quit = true; break;
                    default: m_Out.WriteLine($"? unknown command '{verb}' (help lists the commands)"); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // Only format, argument and overflow errors from parsing are turned into a
                // one-line report naming the verb; any other exception leaves Run before the
                // reports below.
                m_Out.WriteLine($"? {verb}: {e.Message}");
            }
            // Both reports run after every dispatched command, including one whose arguments
            // failed to parse.
            ReportExceptions();
            ReportOpenedURLs();
        }

        /// <summary>
        /// An empty string gives the fallback; anything else goes to int.Parse, so "abc" throws a
        /// FormatException that Run reports.
        /// </summary>
        static int Int(string s, int fallback) => s.Length == 0 ? fallback : int.Parse(s);

        // ---- input ----
        void Click(string args)
        {
            // FindAt splits off a trailing "at X Y"; path is what remains and is used in the
            // reports below.
            GameObject go = FindAt(args, out string path, out Vector2? point);
            if (go == null)
            {
                return;
            }
            // An uninteractable control is only reported; the click is still delivered, so the
            // game's own handlers decide whether it does anything.
            if (go.GetComponentInParent<Selectable>() is Selectable selectable && !selectable.IsInteractable())
            {
                m_Out.WriteLine($"  ({path} is not interactable)");
            }
            // pointerPress is set to the target so handlers that read it see the clicked object as
            // pressed.
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1, pointerPress = go };
            GameObject pressed = null;
            // With a point, a down and an up are sent at that position before the click; without
            // one, only the click is sent and the position keeps its default.
            if (point.HasValue)
            {
                data.position = point.Value;
                pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
                ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
            }
            // ExecuteHierarchy returns the object that handled the event, or null; the report
            // comes only when neither the click nor the down found a handler anywhere up the
            // parents.
            if (ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerClickHandler) == null && pressed == null)
            {
                m_Out.WriteLine($"  (nothing at {path} takes a click)");
            }
            // Two frames let the game's response to the click run before the next command.
            Engine.Frames(2);
        }

        void Key(string name)
        {
            // TryParse ignores case and also accepts numbers, so "9999" parses to a value with no
            // name; IsDefined turns that away as unknown.
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
            {
                m_Out.WriteLine($"? unknown key '{name}'");
                return;
            }
            // The key is pressed, then three frames run so code that polls Input sees the press.
            Input.PressKey(key);
            Engine.Frames(3);
        }

        void Cell(string args, bool click)
        {
            string[] parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Length > 3 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y))
            {
                m_Out.WriteLine("? usage: cell X Y [left|right]");
                return;
            }
            // 1 is the right button and 0 the left; a missing third word means left.
            int button = parts.Length == 3 && parts[2].ToLowerInvariant() == "right" ? 1 : 0;
            // A third word that is neither right nor left is refused rather than treated as left.
            if (parts.Length == 3 && button == 0 && parts[2].ToLowerInvariant() != "left")
            {
                m_Out.WriteLine($"? unknown mouse button '{parts[2]}'");
                return;
            }
            Camera camera = Camera.main;
            if (Map.main == null || camera == null)
            {
                m_Out.WriteLine("  (no map on screen)");
                return;
            }
            var cell = new Vector3Int(x, y, 0);
            // Cells the map says lie outside it are reported and nothing is pointed at.
            if (!Map.main.IsWithinMap(cell))
            {
                m_Out.WriteLine($"  ({x} {y} is outside the map)");
                return;
            }
            if (EventSystem.current != null)
            {
                // The event system's pointer-over-object flag is cleared, as the mouse is about to
                // rest on the map rather than on a UI object.
                EventSystem.current.pointerOverGameObject = false;
            }
            // as a player waits for the view to stop moving (the camera may be following a selection) before pointing
            for (int i = 0; i < 100; i++)
            {
                // At most 100 frames: the loop stops at the first frame after which the camera has
                // not moved, or runs all 100 if it keeps moving.
                Vector3 before = camera.transform.position;
                Engine.Frame();
                if (camera.transform.position == before)
                {
                    break;
                }
            }
            // The cell's world position is projected through the main camera, so the mouse lands
            // where the cell is drawn after the camera settled.
            Input.mousePosition = camera.WorldToScreenPoint(Map.main.CellToWorld(cell));
            if (click)
            {
                // Hover leaves the mouse over the cell without a click; both then run three
                // frames.
                Input.ClickMouse(button);
            }
            Engine.Frames(3);
        }

        /// <summary>Runs frames, paced in real time (the game's async work waits on real time), until it is the player's turn, no
        /// loading screen shows and the command queue has been empty with no command executing for a while, or a window awaits the player's answer.</summary>
        void Wait(float maxSeconds)
        {
            // A stopwatch, not a frame count, bounds the wait, so maxSeconds is real seconds
            // whatever the frame rate.
            var clock = Stopwatch.StartNew();
            TimeSpan settledAt = TimeSpan.MinValue;
            int settledFrames = 0;
            while (clock.Elapsed.TotalSeconds < maxSeconds)
            {
                Engine.Frame();
                Thread.Sleep(1);
                // Busy while the command queue holds commands, the active command is executing,
                // another player has the turn, or a loading screen is shown.
                bool busy = TestMoveArmy.commandQueue.Count > 0 || (TestMoveArmy.activeCommand != null && TestMoveArmy.activeCommand.isExecuting)
                    || (GameManager.main != null && GameManager.main.activePlayer != GameManager.main.localPlayer)
                    || (UIManager.main != null && UIManager.main.loadingScene != null && UIManager.main.loadingScene.gameObject.activeInHierarchy);
                // A window awaiting an answer counts as settled even when busy, since nothing
                // moves until the player answers; any other busy frame restarts the count.
                if (busy && !AwaitsAnswer())
                {
                    settledFrames = 0;
                    continue;
                }
                // settledAt records when the current settled run began; it is reset only by the
                // first settled frame after a busy one.
                if (settledFrames++ == 0)
                {
                    settledAt = clock.Elapsed;
                }
                // Both conditions must hold: 20 settled frames in a row and a quarter second since
                // the run began, so fast frames alone cannot end the wait early.
                if (settledFrames >= 20 && (clock.Elapsed - settledAt).TotalSeconds >= 0.25)
                {
                    return;
                }
            }
            // Reached only on timeout; the null-conditional reads print blanks where no command or
            // game exists.
            m_Out.WriteLine($"  (still busy after {maxSeconds} s: {TestMoveArmy.activeCommand?.GetType().Name} {TestMoveArmy.activeCommand?.state}, {TestMoveArmy.commandQueue.Count} queued, {GameManager.main?.activePlayer?.name}'s turn)");
        }

        /// <summary>
        /// True when any modal window has its modal base active in the hierarchy.
        /// </summary>
        static bool AwaitsAnswer() => Object.FindObjectsOfType<ModalWindow>().Any(w => w.modalBase != null && w.modalBase.activeInHierarchy);

        // ---- what the screen shows ----
        void Texts(string path)
        {
            GameObject go = Find(path);
            if (go == null)
            {
                return;
            }
            // An inactive object is reported as not shown and its texts are not listed.
            if (!go.activeInHierarchy)
            {
                m_Out.WriteLine($"  ({path} is not shown)");
                return;
            }
            int shown = 0;
            foreach (var (child, relative) in Active(go, ""))
            {
                string what = Shows(child);
                if (what.Length > 0)
                {
                    // The object itself is named by its own name, its descendants by their path
                    // below it; multi-line text is indented under its label.
                    m_Out.WriteLine($"  {(relative.Length == 0 ? go.name : relative)}: {what.Replace("\n", "\n      ")}");
                    shown++;
                }
            }
            if (shown == 0)
            {
                m_Out.WriteLine("  (no text)");
            }
        }

        /// <summary>
        /// Matches any tag from "&lt;" to the next "&gt;", so "&lt;b&gt;Rome&lt;/b&gt;" becomes
        /// "Rome".
        /// </summary>
        static readonly Regex s_Tags = new Regex("<[^>]*>");

        /// <summary>
        /// A null text becomes empty, so callers can test Length without a null check.
        /// </summary>
        static string Plain(string richText) => s_Tags.Replace(richText ?? "", "").Trim();

        /// <summary>What one object shows: its text, the named sprite of its image, its tooltip.</summary>
        static string Shows(GameObject go)
        {
            var parts = new List<string>();
            // Only enabled text components count, and text that is empty once tags are stripped is
            // skipped.
            foreach (TMP_Text text in go.GetComponents<TMP_Text>().Where(t => t.enabled))
            {
                if (Plain(text.text).Length > 0)
                {
                    parts.Add(Plain(text.text));
                }
            }
            // Sprites that are the blank placeholder or have an empty name are left out, as they
            // show nothing worth naming.
            if (go.GetComponent<Image>() is Image image && image.enabled && image.sprite != null && image.sprite.name.Length > 0 && image.sprite != Content.blank)
            {
                parts.Add($"[{image.sprite.name}]");
            }
            if (go.GetComponent<SpriteRenderer>() is SpriteRenderer spriteRenderer && spriteRenderer.enabled && spriteRenderer.sprite != null && spriteRenderer.sprite != Content.blank)
            {
                parts.Add($"[{spriteRenderer.sprite.name}]");
            }
            if (go.GetComponent<ToolTipUI>() is ToolTipUI tip && Plain(tip.overrideText).Length > 0)
            {
                parts.Add($"({Plain(tip.overrideText)})");
            }
            // The parts are joined with spaces; an empty result means the object shows nothing and
            // Texts skips it.
            return string.Join(" ", parts);
        }

        void Log(string count)
        {
            if (EventReporterText.main == null)
            {
                m_Out.WriteLine("  (no event log on screen)");
                return;
            }
            // Tags are stripped and blank lines dropped before counting, so "log 3" gives the last
            // three non-empty lines.
            string[] lines = EventReporterText.main.text.Split('\n').Select(Plain).Where(l => l.Length > 0).ToArray();
            // With no count, Int returns the full length and everything prints; with 3 of 10 lines
            // it skips 7, and a count above the length skips none.
            foreach (string l in lines.Skip(Math.Max(0, lines.Length - Int(count, lines.Length))))
            {
                m_Out.WriteLine("  " + l);
            }
        }

        void Events(string count)
        {
            if (GameManager.main == null)
            {
                m_Out.WriteLine("  (no game running)");
                return;
            }
            var events = GameManager.main.events;
            // The same counting as the log: the last N journal entries, or all of them without N
            // or with an N larger than the journal.
            foreach (var e in events.Skip(Math.Max(0, events.Count - Int(count, events.Count))))
            {
                string title = string.IsNullOrEmpty(e.newsTitle) ? "" : e.newsTitle + ": ";
                m_Out.WriteLine($"  {e.date.ToRawString()}  {title}{Plain(e.actingMessage)}");
            }
        }

        void Tree(string args)
        {
            string[] parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int depth = 2;
            // A last word that parses as a number is the depth and is removed from the path: "tree
            // Canvas 3" lists Canvas three levels deep; the default is 2.
            if (parts.Length > 0 && int.TryParse(parts[^1], out int d))
            {
                depth = d;
                parts = parts[..^1];
            }
            string path = string.Join(" ", parts);
            // Without a path, every active root of the scene is listed; with one, Find's null on a
            // miss is filtered out below.
            IEnumerable<GameObject> tops = path.Length == 0 ? SceneManager.GetActiveScene().GetRootGameObjects().Where(g => g.activeSelf) : new[] { Find(path) };
            foreach (GameObject top in tops.Where(t => t != null))
            {
                foreach (var (go, relative) in Active(top, "", depth))
                {
                    // The depth comes from the relative path: empty for the top object (level 0),
                    // "A/B" for a grandchild (level 2), indenting two spaces per level.
                    int level = relative.Length == 0 ? 0 : relative.Count(c => c == '/') + 1;
                    m_Out.WriteLine(new string(' ', 2 + level * 2) + go.name);
                }
            }
        }

        /// <summary>The map's tilemaps as they show: @ a unit, # a town, & both, * a resource, ~ sea, a terrain's initial, blank uncharted.</summary>
        void PrintMap()
        {
            // The first Grid found is taken as the map; its named child tilemaps are looked up
            // beneath it.
            Grid grid = Object.FindObjectOfType<Grid>();
            if (grid == null)
            {
                m_Out.WriteLine("  (no map on screen)");
                return;
            }
            UnityEngine.Tilemaps.Tilemap Layer(string name) => grid.transform.Find(name)?.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            var topology = Layer("Topology");
            var improvements = Layer("Improvements");
            var resources = Layer("Resources");
            var fog = Layer("Fog of war");
            // A unit is a flag animator whose sprite renderer is enabled, placed on the topology
            // cell under its position; a set makes the lookup per cell cheap.
            var units = new HashSet<Vector3Int>(Object.FindObjectsOfType<Aoiti.Animations.FlagAnimatorController>()
                .Where(f => f.GetComponent<SpriteRenderer>() is SpriteRenderer r && r.enabled)
                .Select(f => topology.WorldToCell(f.transform.position)));
            PrintCells(topology.cellBounds, cell =>
            {
                // The checks run in priority order: fog hides everything, then units, towns, shown
                // resources, and terrain, with '?' for a cell that matched none.
                if (fog.GetTile(cell) == Content.opaqueFog) return ' ';
                if (units.Contains(cell)) return improvements.GetTile(cell) is cityTile ? '&' : '@';
                if (improvements.GetTile(cell) is cityTile) return '#';
                if (resources.GetTile(cell) is resourceTile && resources.GetSprite(cell) != null) return '*';
                // Land shows the lowercased first letter of the tile's name and water '~',
                // matching the legend printed below.
                if (topology.GetTile(cell) is topologyTile t) return t.isLand ? char.ToLowerInvariant(t.name[0]) : '~';
                return '?';
            });
            m_Out.WriteLine("  (@ unit, # town, & unit in a town, * resource, ~ sea, g grassland, p plains, t tundra, h hills, m mountains, d desert, a arctic, blank uncharted)");
        }

        void View()
        {
            Camera camera = Camera.main;
            if (Map.main == null || camera == null)
            {
                m_Out.WriteLine("  (no map on screen)");
                return;
            }
            // The screen's centre pixel is turned into a world point and then a cell, giving the
            // cell the view is centred on.
            Vector3Int centre = Map.main.WorldToCell(camera.ScreenToWorldPoint(new Vector3(camera.pixelWidth / 2f, camera.pixelHeight / 2f, 0)));
            BoundsInt bounds = CameraController.GetVisibleBounds();
            // BoundsInt maxima are exclusive, so one is subtracted to print the last visible cell
            // in each direction.
            m_Out.WriteLine($"  centre {centre.x} {centre.y}; cells {bounds.xMin} {bounds.yMin} to {bounds.xMax - 1} {bounds.yMax - 1} in view");
        }

        /// <summary>A tilemap as it shows: blank without a tile, '.' where the tile shows nothing, else the initial of the sprite's
        /// name (of the tile's name where the art is the blank placeholder).</summary>
        void PrintLayer(string path)
        {
            GameObject go = Find(path);
            if (go == null)
            {
                return;
            }
            var layer = go.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            if (layer == null)
            {
                m_Out.WriteLine($"  (no tilemap at {path})");
                return;
            }
            PrintCells(layer.cellBounds, cell =>
            {
                Sprite sprite = layer.GetSprite(cell);
                // No tile prints blank; a tile with no sprite or fully transparent colour prints
                // '.'.
                if (layer.GetTile(cell) == null) return ' ';
                if (sprite == null || layer.GetColor(cell).a == 0) return '.';
                // Where the sprite is the blank placeholder the tile's own name supplies the
                // initial, as the sprite name would say nothing.
                return char.ToLowerInvariant((sprite == Content.blank ? layer.GetTile(cell).name : sprite.name)[0]);
            });
        }

        /// <summary>The cells as the hexagonal map lays them out: a header of column numbers, then a row a line from the top, odd rows shifted.</summary>
        void PrintCells(BoundsInt bounds, Func<Vector3Int, char> shown)
        {
            var header = new System.Text.StringBuilder("     ");
            for (int x = bounds.xMin; x < bounds.xMax; x++)
            {
                // Each cell takes two characters, so the header prints a column number only where
                // x is a multiple of 10, padded to two characters, and two spaces elsewhere.
                header.Append(x % 10 == 0 ? x.ToString().PadRight(2) : "  ");
            }
            m_Out.WriteLine(header.ToString().TrimEnd());
            // Rows run from yMax-1 down to yMin so the top line is the northernmost row.
            for (int y = bounds.yMax - 1; y >= bounds.yMin; y--)
            {
                // Even rows start with a four-character prefix such as "   4", putting the first
                // cell under the header's five-space start; odd rows get one more space, the
                // half-cell shift; the bit test holds for negative y too.
                var row = new System.Text.StringBuilder($"  {y,2}{((y & 1) != 0 ? " " : "")}");
                for (int x = bounds.xMin; x < bounds.xMax; x++)
                {
                    row.Append(' ').Append(shown(new Vector3Int(x, y, 0)));
                }
                m_Out.WriteLine(row.ToString().TrimEnd());
            }
        }

        // ---- the hierarchy ----
        /// <summary>The object at "PATH [at X Y]" and, with "at", the screen point at (X, Y) of its rect (`0 0` bottom left, `1 1` top right).</summary>
        GameObject FindAt(string args, out string path, out Vector2? point)
        {
            // The path is greedy, so only the last "at X Y" splits off: "Canvas/Minimap at 0.5
            // 0.5" gives path "Canvas/Minimap" and X, Y 0.5, 0.5.
            Match at = Regex.Match(args, @"^(.*\S)\s+at\s+(\S+)\s+(\S+)$");
            path = at.Success ? at.Groups[1].Value : args;
            GameObject go = Find(path);
            point = null;
            // Only an object with a RectTransform gets a point; any other object is returned with
            // a null point, so callers act as if no "at" had been given.
            if (at.Success && go != null && go.transform is RectTransform rt)
            {
                var xy = new Vector2(float.Parse(at.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(at.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture));
                // an overlay canvas: the screen point is the world point of the rect
                point = rt.TransformPoint(rt.rect.min + Vector2.Scale(xy, rt.rect.size));
            }
            return go;
        }

        /// <summary>The object at a hierarchy path of the active scene (the first match, active ones first), or null after a report.</summary>
        GameObject Find(string path)
        {
            // Leading and trailing slashes are trimmed, so "/Canvas/" is the same path as
            // "Canvas".
            string[] names = path.Trim().Trim('/').Split('/');
            if (path.Trim().Length == 0)
            {
                m_Out.WriteLine("? a hierarchy path is needed");
                return null;
            }
            IEnumerable<Transform> level = SceneManager.GetActiveScene().GetRootGameObjects().Select(g => g.transform);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                Match nth = Regex.Match(name, @"^(.+)\[(\d+)\]$"); // Name[N]: the N-th of the objects of that name
                if (nth.Success)
                {
                    name = nth.Groups[1].Value;
                }
                // OrderBy keeps hierarchy order among equals, so active matches come first, each
                // group in scene order.
                level = level.Where(t => t.name == name).OrderBy(t => t.gameObject.activeInHierarchy ? 0 : 1).ToList();
                if (nth.Success)
                {
                    // N counts from 1: "Button[2]" skips the first match of that name and keeps
                    // the second.
                    level = level.Skip(int.Parse(nth.Groups[2].Value) - 1).Take(1).ToList();
                }
                // A step with no match ends the search with a report naming the whole path.
                if (!level.Any())
                {
                    m_Out.WriteLine($"? no object at '{path}'");
                    return null;
                }
                if (i < names.Length - 1)
                {
                    // The children of every match at this level are gathered, so the next name is
                    // searched under all same-named parents, not just the first.
                    level = level.SelectMany(t => Enumerable.Range(0, t.childCount).Select(t.GetChild)).ToList();
                }
            }
            // At the last step the first remaining match wins: an active one if there is one.
            GameObject found = level.First().gameObject;
            return found;
        }

        /// <summary>The object and its active descendants in hierarchy order, with their paths below it.</summary>
        static IEnumerable<(GameObject, string)> Active(GameObject go, string relative, int depth = int.MaxValue)
        {
            // The object itself is always yielded, whether or not it is active; Texts checks that
            // before calling.
            yield return (go, relative);
            // A depth of 0 yields only the object; each level below costs one, so depth 2 reaches
            // grandchildren.
            if (depth <= 0)
            {
                yield break;
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                // An inactive child is skipped together with its whole subtree, as none of it is
                // shown.
                if (!child.activeSelf)
                {
                    continue;
                }
                foreach (var item in Active(child, relative.Length == 0 ? child.name : relative + "/" + child.name, depth - 1))
                {
                    yield return item;
                }
            }
        }

        void ReportExceptions()
        {
            int count = Engine.exceptions.Count;
            if (count > m_SeenExceptions)
            {
                // Only the first new exception is described in full; the rest are counted.
                Exception first = Engine.exceptions[m_SeenExceptions];
                m_Out.WriteLine($"  ! the game logged {count - m_SeenExceptions} exception(s); the first: {first.GetType().Name}: {first.Message}");
            }
            // The mark moves to the current count, so each exception is reported once, after the
            // command during which it was logged.
            m_SeenExceptions = count;
        }
    }
}
