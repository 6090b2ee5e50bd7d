/*
 * Handles per-frame player input on a turn-based map: selecting regiments or towns, fusing,
 * splitting, moving, attacking and ending turns, plus drawing hover hints and selection markers.
 * Input handlers never act on units directly. They enqueue Command objects into a static queue,
 * and CheckExecuteCommands starts them one at a time, each only after the previous one reports
 * complete. The static `main` instance, queue and active command are shared with other code, and
 * AwaitCommandQueue lets async callers wait until they drain. Start resets this shared state and
 * builds meshes, then runs perception and ownership calculations before the first harvest.
 */
using Aoiti.Debugging;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using EasyButtons;
using SickDev.CommandSystem.Example2D;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Gizmos = UnityEngine.Gizmos;

public class TestMoveArmy : MonoBehaviour
{
    public const bool playtestOverride = false;
    [SerializeField]
    Sprite endDemoTexture;

    /// <summary>
    /// These inspector fields mirror the active command and queue each frame in Update and have no
    /// effect on behaviour.
    /// </summary>
    [Header("Information about current command")]
    [System.ComponentModel.ReadOnly(true)] public string info_lastCommandName;
    [System.ComponentModel.ReadOnly(true)] public Command.CommandState info_lastCommandState;
    [System.ComponentModel.ReadOnly(true)] public int info_commandQueueSize;

    [Header("global parameters")]

    public static TestMoveArmy main;
    Regiment _selectedRegiment;
    Aoiti.Maps.Town _selectedTown;
    /// <summary>
    /// Selection is exclusive: setting a non-null regiment clears the town. Setting null leaves the
    /// other selection as it was.
    /// </summary>
    public Regiment selectedRegiment 
    {
        get {
            return _selectedRegiment;
        }
        set {
            _selectedRegiment = value;
            if (value != null)
            {
                _selectedTown = null;
            }
        } 
    }
    /// <summary>
    /// Assigning non-null clears the selected regiment, and every assignment, including null or the
    /// same town, triggers a full refresh of the ownership tilemap.
    /// </summary>
    public Aoiti.Maps.Town selectedTown
    {
        get
        {
            return _selectedTown;
        }
        set
        {
            _selectedTown = value;
            if (value != null)
            {
                _selectedRegiment = null;
            }
            ownershipTilemap.RefreshAllTiles();
        }
    }
    public UnityEngine.Tilemaps.Tilemap ownershipTilemap;
    public bool ledBySelected = false;
    /// <summary>
    /// Passed as the zone-of-control cost to every MoveCommand and to its path hints.
    /// </summary>
    public const int ZOCCOST = 20;
    /// <summary>
    /// Alpha used when redrawing the selected regiment's remembered last move path.
    /// </summary>
    public const float LASTCOMMAND_ALPHA = 0.6f;

    private Mesh quadMesh;

    [Header("unit UI dimensions")]
    [SerializeField] float minDisguisability = 0.1f;
    [SerializeField] float mpBarHeight;
    [SerializeField] float hpBarHeight;
    [SerializeField] float barGap;

    public int HoverUILayer = 5;
    public int PathUILayer = 6;

    /// <summary>
    /// Converts texture pixel sizes into quad sizes, so a 100-pixel-wide texture gives a
    /// 2-unit-wide quad.
    /// </summary>
    float scale = 0.02f;
    Mesh quadMeshBase;
    Mesh quadMeshTop;
    Mesh quadMesh2Top;
    /// <summary>
    /// One handler each for mouse buttons 0, 1 and 2. The second argument uses integer division at
    /// field initialization, so a 1080-pixel screen gives 7.
    /// </summary>
    public MouseButtonHandler[] mouseHandlers = new MouseButtonHandler[] { new MouseButtonHandler(0, Screen.height / 150), new MouseButtonHandler(1, Screen.height / 150), new MouseButtonHandler(2, Screen.height / 150) };


    /// <summary>
    /// Polls once per yield until the queue is empty and the active command has stopped executing.
    /// Progress depends on Update calling CheckExecuteCommands, so this only finishes while the
    /// component keeps updating.
    /// </summary>
    public static async Task AwaitCommandQueue() {
        while (commandQueue.Count > 0 || (activeCommand!=null && activeCommand.isExecuting)) await Task.Yield();
    }

    void Start()
    {
        // Destroys the previous instance's component so only the newest one keeps `main`.
        if(main!=null && main!=this) {
            Destroy(main);
        }
        main = this;

        // The queue and active command are static and outlive a scene reload, so they are reset
        // here. NullCommand starts as successful, so the first queued command can start at once.
        activeCommand = new NullCommand();
        commandQueue.Clear();



        foreach (var faction in GameManager.main.allFactions)
        {
            // Integer Range excludes the upper bound, so scores fall between 1 and 14.
            faction.score = UnityEngine.Random.Range(1, 15);
        }

        quadMesh = UIManager.GenerateQuad(1.5f, 1.5f, 0.25f, 0);

        quadMeshBase = UIManager.GenerateQuad(UIManager.main.regimentHitPointsUIBaseMaterial.mainTexture.width * scale, UIManager.main.regimentHitPointsUIBaseMaterial.mainTexture.height * scale, 0, 0);
        quadMeshTop = UIManager.GenerateQuad(UIManager.main.regimentHitPointsUIMaterial.mainTexture.width * scale, UIManager.main.regimentHitPointsUIMaterial.mainTexture.height * scale, hpBarHeight, 0);
        // Uses the hit-point texture's width with the move-point texture's height.
        quadMesh2Top = UIManager.GenerateQuad(UIManager.main.regimentHitPointsUIMaterial.mainTexture.width * scale, UIManager.main.regimentMovePointsUIMaterial.mainTexture.height * scale, mpBarHeight, 0);

        RunMapCalculations();

        //harvest bonuses will apply in the first turn
        foreach (var faction in GameManager.main.allFactions)
        {
            faction.PerformHarvest();
        }
    }

    /// <summary>
    /// Each faction recomputes regiment perception and then fog of war. Cell ownership is updated
    /// once, after all factions are done.
    /// </summary>
    public static void RunMapCalculations() {
        var playerFaction = GameManager.main.activePlayer;
        foreach (var faction in GameManager.main.allFactions)
        {
            faction.perceptedMap.CalculateRegimentPerception();
            faction.perceptedMap.CalculateFOWPerception(false);
        }
        Aoiti.Maps.Map.main.UpdateCellOwnerships();
    }

    public void SendEndTurnCommandThroughButton() {
        commandQueue.Enqueue(new EndTurnCommand(GameManager.main.activePlayer));
    }
    public void SendEndTurnCommand(Aoiti.Factions.Faction activePlayer) {
        commandQueue.Enqueue(new EndTurnCommand(activePlayer));
    }

    /// <summary>
    /// Applies only when the application version contains "demo" and the turn number is above 40.
    /// After the modal is dismissed, pending tweens are cancelled and scene 0 is loaded.
    /// </summary>
    public async Task EndGameIfDemoAsync() {
        if (Application.version.Contains("demo") && GameManager.main.date.turnNo > 40) {
            await UIManager.main.modalWindow.ShowModal("Thank you for playing the demo.", endDemoTexture, "OK");
            LeanTween.cancelAll(); // don't wait for eventual animations like demons.
            SceneManager.LoadScene(0);
        }
    }

    void Update()
    {
        // Mouse handlers are updated first, so every isClicked check below sees this frame's
        // state.
        foreach(var m in mouseHandlers) {
            m.Update();
        }

        if(activeCommand!=null) {
            info_lastCommandState = activeCommand.state;
            info_lastCommandName = activeCommand?.GetType().Name;
            info_commandQueueSize = commandQueue.Count;
        } else {
            info_lastCommandState = Command.CommandState.NotStarted;
            info_lastCommandName = "none";
        }


        // Markers are drawn every frame because Graphics.DrawMesh renders for a single frame only.
        CheckDrawRegimentSelectionHint();
        CheckDrawTownSelectionHint();

        // Map input is ignored when the pointer is over UI, when the hovered cell is outside the
        // local player's visited map, or when it is not the local player's turn.
        if (!EventSystem.current.IsPointerOverGameObject() && GameManager.main.localPlayer.perceptedMap.visitedMap.Contains(Aoiti.Maps.Map.main.MouseToCell()) && GameManager.main.activePlayer == GameManager.main.localPlayer)
        {
            CheckSelectTownOrRegiment();

            //merge and unmerge regiments
            if (CheckDrawUnlockHint())
            {
                if (CheckUnlockRegiment())
                {
                }
            }
            else
            {
                CheckLockRegiment();
                CheckDrawLockHint();
            }

            if(activeCommand == null || activeCommand.isComplete) {
                if (!EventSystem.current.IsPointerOverGameObject())
                {
                    CheckMovePartyOrRegiment(ledBySelected);
                    CheckDrawMoveHint(ledBySelected);

                    CheckDrawAttackHint(minDisguisability);
                    if(CheckAttackRegiment()) {
                        // CheckAttackRegiment returns true only with a regiment selected, so
                        // selectedRegiment is not null here.
                        if(selectedRegiment.availableMinActionPoints==0) {
                            NextRegiment();
                        }
                    }
                }

                CheckPerformLastCommandOnInput();
            }

        }

        // Runs outside the input gate, so queued commands still advance during other players'
        // turns.
        CheckExecuteCommands();

        CheckKeyPressCommands();
    }

    /// <summary>
    /// Space queues the selected regiment's remembered move again. Update calls this without
    /// alsoPerformAutomated, so automated abilities run only for other callers.
    /// </summary>
    void CheckPerformLastCommandOnInput(bool alsoPerformAutomated=false) {
        if (selectedRegiment != null && Input.GetKeyDown(KeyCode.Space))
        {
            commandQueue.Enqueue(selectedRegiment.LastMoveCommand);
            if(alsoPerformAutomated) { 
                // The loop runs over a copy of recruits, so actions that change the collection
                // don't affect it.
                var atDest = selectedRegiment.recruits.ToList();
                foreach (var recruit in atDest)
                {
                    foreach (var actionAbility in selectedRegiment.AutomatedActionAbilities)
                    {
                        if (actionAbility.GetCommand(recruit, out var command, out _, out _, out _))
                        {
                            actionAbility.CommandAction(command);
                        }
                    }
                }
            }
        }
    }

    void CheckKeyPressCommands() {
        if(Input.GetKeyDown(KeyCode.KeypadEnter)) {
            SendEndTurnCommandThroughButton();
            DeselectAll();
        } else if(Input.GetKeyDown(KeyCode.Keypad0)) {
            DeselectAll();
        } else if(Input.GetKeyDown(KeyCode.KeypadPlus)) {
            bool next = false;
            var allregs = Regiment.IterateAllRegiments().Where(x => x.party.faction == GameManager.main.localPlayer);
            foreach (var reg in allregs)
            {
                if(selectedRegiment == null) {
                    next = true;
                }
                if (next)
                {
                    selectedRegiment = reg;
                    return;
                }

                if(selectedRegiment == reg) {
                    next = true;
                }
            }
            selectedRegiment = allregs.FirstOrDefault();
        }
    }

    void OnGUI()
    {
    }

    public void DeselectAll() {
        selectedRegiment = null;
    }

    /// <summary>
    /// Picks the first regiment in the party with action points left, which may be the current one.
    /// If none have any, the selection is unchanged.
    /// </summary>
    public void NextRegiment() {
        if (selectedRegiment == null) return;
        var orImm = selectedRegiment.party.regiments.FirstOrDefault(x => x.availableMinActionPoints > 0);
        selectedRegiment = orImm == null ? selectedRegiment : orImm;
    }

    /// <summary>
    /// Draws the base bar quad at every non-null town the local player has visited.
    /// </summary>
    public void DrawTownInfo()
    {
        foreach (var town in Aoiti.Maps.TownsManager.main.allTowns.Values)
        {
            if (town == null) continue;
            if (!GameManager.main.localPlayer.perceptedMap.visitedMap.Contains(town.locatedCell)) continue;
            Graphics.DrawMesh(quadMeshBase, town.transform.position, Quaternion.identity, Aoiti.UI.UIManager.main.regimentHitPointsUIBaseMaterial, 0);
        }
    }


    public static Command activeCommand = new NullCommand();
    public static Queue<Command> commandQueue = new();
    /// <summary>
    /// Seconds the active command has been executing, reset whenever a new command is dequeued.
    /// </summary>
    static float timeExecutingActiveCommand = 0;
    void CheckExecuteCommands()
    {
        if (activeCommand != null)
        {
            // Upgrade-trait and end-game commands are exempt from this timer.
            if (!(activeCommand is UpgradeManagerActionAbility.UpgradeTraitCommand) && !(activeCommand is EndGameSetings.EndGameCommand) && activeCommand.isExecuting)
            {
                timeExecutingActiveCommand += Time.deltaTime;
                // After 60 seconds, with no modal or upgrade window open, it logs once with the
                // last ten debug commands. Setting the timer to float.MinValue keeps it far below
                // 60 after later additions, so it doesn't log again until the next command resets
                // it.
                if (timeExecutingActiveCommand > 60 && !UIManager.main.modalWindow.isActiveAndEnabled && !UIManager.main.upgradeWindow.isActiveAndEnabled)
                {
                    timeExecutingActiveCommand = float.MinValue;
                    Debug.LogException(new System.Exception("Ups! The current command " + activeCommand.GetType().Name + " may be stuck. This will be reported to the dev automatically. Press 'TAB' to ignore\n" + string.Join("\n", DebugController.commandsReceived.TakeLast(10).Select(h => h.ToString()))));
                }
            }
        }

        // At most one command starts per frame. Completion is checked again on later frames
        // through isComplete.
        if (activeCommand == null||activeCommand.isComplete) {
            if (commandQueue.Count > 0) {
                
                var previous = activeCommand;
                activeCommand = commandQueue.Dequeue();
                activeCommand?.Execute();
                timeExecutingActiveCommand = 0;
            }
        }
    }

    #region UNIT CONTROLLERS
    bool CheckLockRegiment()
    {
        // The regiment under the mouse is passed to FuseCommand without any check here, even when
        // it is null.
        if (mouseHandlers[1].isClicked && selectedRegiment!=null)
        {
            var regiment = Aoiti.Parties.Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            commandQueue.Enqueue(new FuseCommand(selectedRegiment, regiment));
            return true;
        }
        return false;
    }

    bool CheckDrawLockHint()
    {
        if (selectedRegiment != null)
        {
            var regiment = Aoiti.Parties.Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            return FuseCommand.DrawPrecommandUI(selectedRegiment, regiment, HoverUILayer);
        }
        return false;
    }


    bool CheckUnlockRegiment()
    {
        if (mouseHandlers[1].isClicked && selectedRegiment != null)
        {
            var regiment = Aoiti.Parties.Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            commandQueue.Enqueue(new SplitCommand(selectedRegiment, regiment));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Its return value picks the split or fuse branch in Update.
    /// </summary>
    bool CheckDrawUnlockHint()
    {
        if (selectedRegiment != null)
        {
            var regiment = Aoiti.Parties.Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            return SplitCommand.DrawPrecommandUI(selectedRegiment, regiment, HoverUILayer);
        }
        return false;
    }

    /// <summary>
    /// The target comes from a global cell lookup and is queued only if the attacker's faction
    /// currently sees it. Returns true on any right click with a selection, even when nothing was
    /// queued.
    /// </summary>
    bool CheckAttackRegiment()
    {
        if (selectedRegiment != null)
        {
            if (mouseHandlers[1].isClicked)
            {
                var targetRegiment = Regiment.GetRegimentAt(Aoiti.Maps.Map.main.MouseToCell());
                if (selectedRegiment.party.faction.perceptedMap.visibleRegiments.Contains(targetRegiment))
                    commandQueue.Enqueue(new AttackCommand(selectedRegiment, targetRegiment));
                return true;
            }
        }
        return false;
    }

    void CheckDrawAttackHint(float minDisguisability)
    {
        if (selectedRegiment != null)
        {
            var targetRegiment = Regiment.GetRegimentAt(Aoiti.Maps.Map.main.MouseToCell());
            if (selectedRegiment.party.faction.perceptedMap.visibleRegiments.Contains(targetRegiment))
                AttackCommand.DrawPrecommandUI(selectedRegiment, targetRegiment, HoverUILayer, minDisguisability);
        }
    }

    /// <summary>
    /// The path hint appears only while no command is executing and the hovered cell holds no
    /// regiment visible to the selected faction. The drawn flag is discarded.
    /// </summary>
    void CheckDrawMoveHint(bool ledBySelected = false)
    {
        var hoveredCell = Aoiti.Maps.Map.main.MouseToCell();
        if (activeCommand==null || !activeCommand.isExecuting)
            if (selectedRegiment != null && !selectedRegiment.party.faction.perceptedMap.visibleRegiments.Any(x => x.locatedCell == hoveredCell))
            {
                var cell = hoveredCell;
                MoveCommand.DrawPrecommandUI(selectedRegiment, cell, ZOCCOST, ledBySelected, PathUILayer, out _);
            }
    }

    /// <summary>
    /// plans and executes a regiment/party/army move command. Returns true if command exists.
    /// </summary>
    /// <param name="ledBySelected"></param>
    bool CheckMovePartyOrRegiment(bool ledBySelected = false)
    {
        // Queues a move to any clicked cell, including one holding a visible enemy, for which an
        // attack may be queued in the same frame.
        if (mouseHandlers[1].isClicked && selectedRegiment != null)
        {
            var mousePos = Aoiti.Maps.Map.main.MouseToCell();
            var mycommand = new MoveCommand(selectedRegiment, mousePos, ledBySelected, ZOCCOST);
            commandQueue.Enqueue(mycommand);
            return true;
        }
        return false;
    }


    void CheckSelectTownOrRegiment()
    {
        // A regiment destroyed since the last frame is dropped from the selection before clicks
        // are handled.
        if(selectedRegiment.IsDestroyed()) selectedRegiment = null;
        if (mouseHandlers[0].isClicked)
        {
            var town = Aoiti.Maps.TownsManager.main.GetTownUnderMouse(GameManager.main.localPlayer.perceptedMap);
            var regiments = Party.GetRegimentsUnderMouse(GameManager.main.localPlayer.perceptedMap);
            // A null entry appended after the regiments stands for the town, so clicking
            // repeatedly cycles through the regiments and then the town.
            if (town != null) regiments.Add(null);

            // The start index is the selected regiment's position. With only a town selected, it
            // is the null entry at Count-1. Otherwise it is -1 and no reordering happens. For [A,
            // B, null] with B selected, index 1 gives Reorder(2).
            int index = !selectedRegiment ? !selectedTown ? -1 : regiments.Count()-1 : regiments.IndexOf(selectedRegiment);
            if (index > -1)
                regiments = regiments.Reorder(index + 1).ToList();
            var prevSelection = selectedRegiment;

            // The first null entry selects the town. The first live regiment owned by the local
            // player selects that regiment. Other factions' regiments are skipped.
            for (int i = 0; i < regiments.Count(); i++)
            {
                if (regiments[i] == null)
                {
                    selectedTown = town;
                    // The previously selected regiment is raised by 0.0001 on y, and a newly
                    // selected regiment is lowered by the same amount.
                    prevSelection?.transform.Translate(0, 0.0001f, 0);
                    break;
                }
                if (regiments[i]!=null && !regiments[i].IsDestroyed() && regiments[i].party != null && regiments[i].party.faction == GameManager.main.localPlayer)
                {
                    selectedRegiment = (regiments[i]);
                    prevSelection?.transform.Translate(0, 0.0001f, 0);
                    selectedRegiment?.transform.Translate(0, -0.0001f, 0);
                    break;
                }
            }

            // Only a click on a cell with no regiments and no town clears both selections. A cell
            // holding only other factions' regiments leaves the selection unchanged.
            if(regiments.Count == 0 && town == null)
            {
                selectedTown = null;
                selectedRegiment = null;
            }
        }
    }

    /// <summary>
    /// Selects the town under the mouse, or clears the town selection when there is none.
    /// </summary>
    void CheckSelectTown()
    {
        if (mouseHandlers[0].isClicked)
        {
            var town = Aoiti.Maps.TownsManager.main.GetTownUnderMouse(GameManager.main.localPlayer.perceptedMap);
            selectedTown = town;
        }
    }

    /// <summary>
    /// When the selection isn't in the list, IndexOf gives -1 and Reorder(0) is used. The loop
    /// skips the previous selection, so if it is the only owned regiment under the mouse, the click
    /// clears the selection.
    /// </summary>
    void CheckSelectRegiment() {
        if (mouseHandlers[0].isClicked)
        {
            var regiments = Party.GetRegimentsUnderMouse(GameManager.main.localPlayer.perceptedMap);
            int index = 0;
            if (selectedRegiment != null)
            {
                index = regiments.IndexOf(selectedRegiment);
                regiments = regiments.Reorder(index + 1).ToList();
            }

            var prevSelection = selectedRegiment;
            selectedRegiment = null;
            foreach (var reg in regiments)
            {
                if (reg?.party.faction == GameManager.main.localPlayer)
                {
                    if (reg == prevSelection)
                    {
                        selectedRegiment = null;
                    } else { 
                        selectedRegiment = reg;
                        break;
                    }
                }
            }

            prevSelection?.transform.Translate(0, 0.0001f, 0);
            selectedRegiment?.transform.Translate(0, -0.0001f, 0);
        }
    }

    void CheckDrawTownSelectionHint()
    {
        if (selectedTown != null)
        {
            Graphics.DrawMesh(quadMesh, selectedTown.locatedCell.CellToCellCenter(), Quaternion.identity, UIManager.main.selectedTownMarkerMaterial, 0);
        }
    }

    /// <summary>
    /// The selected regiment and its party members get separate marker materials.
    /// </summary>
    void CheckDrawRegimentSelectionHint()
    {
        if (selectedRegiment != null)
        {
            Graphics.DrawMesh(quadMesh, selectedRegiment.transform.position, Quaternion.identity, UIManager.main.selectedRegimentMarkerMaterial, 0);
            
            foreach (var reg in selectedRegiment.party.regiments)
            {
                if (reg != selectedRegiment)
                    Graphics.DrawMesh(quadMesh, reg.transform.position, Quaternion.identity, UIManager.main.selectedPartyMaterial, 0);
            }

            if (activeCommand==null || !activeCommand.isExecuting)
                if (selectedRegiment.LastMoveCommand != null && selectedRegiment.locatedCell != selectedRegiment.LastMoveCommand.target)
                {
                    MoveCommand.DrawPrecommandUI(selectedRegiment, selectedRegiment.LastMoveCommand.target, ZOCCOST, ledBySelected, PathUILayer, out var drawn, LASTCOMMAND_ALPHA);
                    // When the remembered path can no longer be drawn, LastMoveCommand is cleared.
                    if (!drawn)
                        selectedRegiment.LastMoveCommand = null;
                }
        }
    }
    #endregion

    /// <summary>
    /// Placeholder active command that is successful from construction and again when executed, so
    /// the queue treats it as already complete.
    /// </summary>
    public class NullCommand : Command
    {
        public NullCommand()
        {
            state = CommandState.Succesful;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            return CommandState.Succesful;
        }
    }
}
