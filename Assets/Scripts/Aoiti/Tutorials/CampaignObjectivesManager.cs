/*
 * Runs an ordered list of campaign objectives set up in the inspector, with UltEvents supplying
 * each objective's completion check and reactions. Evaluation passes come from game steps,
 * turn-cycle completion, successful local-player commands or an end-of-frame coroutine, each
 * according to its flag. Each pass rebuilds the completed-id set, recomputes availability in array
 * order (where a blocking objective hides everything after it), then invokes every eligible
 * objective's completionCheck while checkingObjective points at it. The many
 * CompleteCurrentObjective… and AddProgress… methods read that shared field, so they only act when
 * called from inside such a check. After each pass the rich-text objective list and the skip
 * button are rebuilt, and progress is saved and restored as a bool array indexed by each
 * objective's position.
 */
using PrivaDex;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Techs;
using Aoiti.Traits;
using Aoiti.UI;
using TMPro;
using UltEvents;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using EasyButtons;

namespace Aoiti.Tutorials
{
    /// <summary>
    /// The objectives array order matters. Availability blocking, the save array and the "first"
    /// skippable or blocking objective are all resolved by walking the array from the start.
    /// </summary>
    public class CampaignObjectivesManager : MonoBehaviour
    {
        /// <summary>
        /// Serializable objective entry. Its complete and progress fields are written at runtime,
        /// and available is recomputed on every availability refresh, so inspector values for
        /// available are overwritten.
        /// </summary>
        [System.Serializable]
        public class CampaignObjective
        {
            /// <summary>
            /// Key used by requiredObjectiveIds, CompleteObjective and the completed set. When ids
            /// repeat, lookups act on the first match in array order.
            /// </summary>
            public string id;
            /// <summary>
            /// Shown in the list when non-empty; otherwise the id is shown in its place.
            /// </summary>
            public string title;

            [Multiline(4)]
            public string description;

            /// <summary>
            /// Stored with each objective but not consulted by any selection, display or evaluation
            /// logic in this class.
            /// </summary>
            public ObjectiveLayer layer;
            /// <summary>
            /// Objectives that start complete are counted as complete by the first
            /// RebuildCompletedSet and satisfy dependants immediately.
            /// </summary>
            public bool complete = false;
            /// <summary>
            /// Reaching 100 through AddProgressToCurrentObjective completes the objective, and
            /// CompleteObjective forces the value to 100.
            /// </summary>
            [Range(0, 100)] public int progress = 0;

            /// <summary>
            /// Derived state: true when no earlier blocking objective is open and the objective is
            /// either complete or has all of its requirements complete.
            /// </summary>
            public bool available = false;
            /// <summary>
            /// Lets the skip button, SkipFirstSkippableObjective and SkipObjective complete this
            /// objective without its check passing, but only while it is available.
            /// </summary>
            public bool isSkippable = false;
            /// <summary>
            /// Runs completionCheck even while requirements are unmet. It still does not run while
            /// an earlier blocking objective is open.
            /// </summary>
            public bool invokeCompletionCheckWhenLocked = false;
            /// <summary>
            /// While this objective is available and incomplete, every objective after it in the
            /// array is marked blocked and unavailable.
            /// </summary>
            public bool blockFollowingObjectivesUntilComplete = false;

            /// <summary>
            /// Runtime-only flag set by RefreshAvailability. Blocked objectives are neither checked
            /// nor listed in the locked group.
            /// </summary>
            [System.NonSerialized]
            public bool blockedByPreviousObjective = false;

            /// <summary>
            /// Invoked once per evaluation pass, with this objective as checkingObjective. Handlers
            /// are expected to call the CompleteCurrentObjective… or AddProgress… methods.
            /// </summary>
            public UltEvent completionCheck;
            /// <summary>
            /// Fires on the transition from unavailable to available. During initial-setup
            /// refreshes it fires only when invokeOnAvailableDuringInitialSetup is set.
            /// </summary>
            public UltEvent onAvailable;
            /// <summary>
            /// Fired by CompleteObjective before availability is refreshed, so objectives that
            /// depend on this one are not yet available when it runs.
            /// </summary>
            public UltEvent onComplete;

            /// <summary>
            /// Every listed id must be complete before the objective becomes available. Null or
            /// empty entries are ignored, and an empty array means no requirement.
            /// </summary>
            public string[] requiredObjectiveIds = System.Array.Empty<string>();
            /// <summary>
            /// When true, the objective is left out of the locked group and only appears once it
            /// becomes available.
            /// </summary>
            public bool hiddenUntilAvailable = true;
        }

        public enum ObjectiveLayer
        {
            Economy,
            Exploration,
            Military,
            Campaign,
            Technology,
            Optional
        }

        /// <summary>
        /// Target of the rendered objective list. When it is null, text rendering is skipped
        /// entirely.
        /// </summary>
        public TextMeshProUGUI objectivesText;
        public Toggle tutorialToggle;
        public Button skipButton;
        /// <summary>
        /// Preferred object for show/hide. When it is unset, the text's own GameObject is toggled
        /// instead.
        /// </summary>
        public GameObject objectivesRoot;

        /// <summary>
        /// Read only in OnEnable and OnDisable, where it decides whether the toggle drives
        /// visibility.
        /// </summary>
        public bool isToggleable = true;
        /// <summary>
        /// These trigger flags are read once in Start, so changing them later does not subscribe or
        /// unsubscribe anything.
        /// </summary>
        public bool checkOnGameStep = true;
        public bool checkEveryFrame = false;
        public bool checkOnCommandComplete = false;
        public bool checkOnTurnCycleComplete = true;
        public bool hideCompletedObjectives = false;
        public bool hideLockedObjectives = false;
        public bool invokeOnAvailableDuringInitialSetup = false;
        /// <summary>
        /// Size of description lines relative to titles, written into a TextMeshPro size tag. For
        /// example, 80 produces &lt;size=80%&gt;.
        /// </summary>
        [Range(50, 100)]
        public int descriptionSizePercent = 80;
        public string activeHeader = "Objectives";
        public string lockedHeader = "Locked";
        public string completedHeader = "Completed";
        /// <summary>
        /// Position in this array is the identity used by GetCompletedSteps and
        /// RestoreCompletedSteps, so reordering entries misaligns saved progress.
        /// </summary>
        public CampaignObjective[] objectives = System.Array.Empty<CampaignObjective>();
        /// <summary>
        /// Cache of complete ids, used by IsObjectiveComplete and dependency checks. It is rebuilt
        /// from the objectives at each evaluation pass and updated incrementally by
        /// CompleteObjective and ResetObjective.
        /// </summary>
        readonly HashSet<string> completedObjectiveIds = new HashSet<string>();
        /// <summary>
        /// Holds the objectives that were available at the last refresh. Comparing against it,
        /// rather than against the available field that CompleteObjective sets directly, is what
        /// detects a new unavailable-to-available transition for onAvailable.
        /// </summary>
        readonly HashSet<CampaignObjective> availableObjectives = new HashSet<CampaignObjective>();

        /// <summary>
        /// Null whenever the GameManager singleton is missing. Every LocalPlayer… check therefore
        /// returns false in that case.
        /// </summary>
        Faction LocalPlayerFaction => GameManager.main == null ? null : GameManager.main.localPlayer;

        private Coroutine objectiveRoutine;
        /// <summary>
        /// Set only for the duration of one completionCheck invocation. Outside a check it is null,
        /// and the "current objective" methods do nothing.
        /// </summary>
        private CampaignObjective checkingObjective;
        /// <summary>
        /// Holds the command that triggered the current evaluation pass. It is null for passes
        /// started by any other trigger, so the LastCommand… checks are false then.
        /// </summary>
        private Command checkingCommand;
        private bool checkingCommandSuccess;
        /// <summary>
        /// Re-entrancy guard. An evaluation started from inside a check or an event handler returns
        /// immediately instead of nesting a second pass.
        /// </summary>
        private bool evaluating;

        /// <summary>
        /// On a launch that is not a new game the component disables itself, and restoration code
        /// is then expected to call StartRestoredObjectives or RestoreAfterLoad. Otherwise the
        /// initial state is computed with initialSetup true, so onAvailable is suppressed unless
        /// invokeOnAvailableDuringInitialSetup is set.
        /// </summary>
        void Awake()
        {
            if (!ShouldStartForCurrentLaunch())
            {
                DisableObjectivesOnly();
                return;
            }

            RebuildCompletedSet();
            RefreshAvailability(initialSetup: true);
            UpdateObjectiveText();
            UpdateSkipButton();
        }

        /// <summary>
        /// Editor button that clears complete and progress only. The completed set, availability
        /// and text stay stale until the next evaluation or refresh.
        /// </summary>
        [Button]
        public void ResetObjectives()
        {
            foreach (CampaignObjective objective in objectives)
            {
                objective.complete = false;
                objective.progress = 0;
            }
        }

        /// <summary>
        /// Reads the static flag that NewGameSetup holds for the current launch.
        /// </summary>
        bool ShouldStartForCurrentLaunch()
        {
            return NewGameSetup.START_NEW_GAME;
        }

        /// <summary>
        /// Because the component may be disabled in Awake, Unity defers Start until it is enabled,
        /// for example by StartRestoredObjectives. The subscriptions below and the first evaluation
        /// only happen at that point.
        /// </summary>
        void Start()
        {
            if (skipButton != null)
                skipButton.onClick.AddListener(SkipFirstSkippableObjective);

            if (checkOnGameStep && GameManager.main != null)
                GameManager.main.OnGameStep += EvaluateObjectives;

            if (checkOnCommandComplete)
                Command.OnCommandComplete += EvaluateObjectivesOnCommandComplete;

            if (checkOnTurnCycleComplete && GameManager.main != null)
                GameManager.main.OnGameTurnCycleComplete += EvaluateObjectives;

            if (checkEveryFrame)
                objectiveRoutine = StartCoroutine(AsyncObjectives());

            // Runs one pass immediately, so objectives whose checks already pass complete without
            // waiting for the first game event.
            EvaluateObjectives();
        }

        /// <summary>
        /// Unsubscribes every handler regardless of which flags subscribed it. Removing a handler
        /// that was never added to a C# event has no effect.
        /// </summary>
        void OnDestroy()
        {
            if (GameManager.main != null)
            {
                GameManager.main.OnGameStep -= EvaluateObjectives;
                GameManager.main.OnGameTurnCycleComplete -= EvaluateObjectives;
            }
            // This event is static, so a missed unsubscribe would keep this destroyed component
            // referenced from the event.
            Command.OnCommandComplete -= EvaluateObjectivesOnCommandComplete;

            if (objectiveRoutine != null)
                StopCoroutine(objectiveRoutine);

            if (skipButton != null)
                skipButton.onClick.RemoveListener(SkipFirstSkippableObjective);
        }

        /// <summary>
        /// Listeners are paired with OnDisable, so disabling the component stops the toggle from
        /// showing or hiding the list and stops locale changes from re-rendering.
        /// </summary>
        void OnEnable()
        {
            if (isToggleable && tutorialToggle != null)
                tutorialToggle.onValueChanged.AddListener(ShowHideObjectives);

            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.AddListener(UpdateObjectiveText);
        }

        void OnDisable()
        {
            if (isToggleable && tutorialToggle != null)
                tutorialToggle.onValueChanged.RemoveListener(ShowHideObjectives);

            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.RemoveListener(UpdateObjectiveText);
        }

        /// <summary>
        /// The root takes priority. The text object is toggled only when no root is assigned, and
        /// with neither assigned nothing happens.
        /// </summary>
        public void ShowHideObjectives(bool show)
        {
            if (objectivesRoot != null)
                objectivesRoot.SetActive(show);
            else if (objectivesText != null)
                objectivesText.gameObject.SetActive(show);
        }

        /// <summary>
        /// Hides the UI and the skip button, stops the per-frame coroutine and disables the
        /// component. Event subscriptions made in Start are left in place.
        /// </summary>
        public void DisableObjectivesOnly()
        {
            if (objectiveRoutine != null)
            {
                StopCoroutine(objectiveRoutine);
                objectiveRoutine = null;
            }

            ShowHideObjectives(false);
            if (skipButton != null)
                skipButton.gameObject.SetActive(false);

            // Disabling also ends the AsyncObjectives loop, whose condition tests enabled.
            enabled = false;
        }

        public string GetProgressName()
        {
            return gameObject.name;
        }

        /// <summary>
        /// One bool per array slot, in array order. Null slots are saved as false, so the array
        /// length always matches objectives.Length.
        /// </summary>
        public bool[] GetCompletedSteps()
        {
            if (objectives == null)
                return System.Array.Empty<bool>();

            return objectives
                .Select(x => x != null && x.complete)
                .ToArray();
        }

        /// <summary>
        /// Matches saved values by index. Slots past the end of completedSteps, or a null array,
        /// become incomplete, and null objectives are skipped. After restoring, the derived state
        /// is rebuilt with initialSetup true, so onAvailable does not fire for objectives that were
        /// already reached.
        /// </summary>
        public void RestoreCompletedSteps(bool[] completedSteps)
        {
            if (objectives == null)
                return;

            for (int i = 0; i < objectives.Length; i++)
            {
                if (objectives[i] != null)
                    objectives[i].complete = completedSteps != null && i < completedSteps.Length && completedSteps[i];
            }

            RebuildCompletedSet();
            RefreshAvailability(initialSetup: true);
            UpdateObjectiveText();
            UpdateSkipButton();
        }

        /// <summary>
        /// Enabling the component triggers OnEnable (which adds listeners) and, on the next frame,
        /// a deferred Start if it has not run yet. The explicit evaluation here lets objectives
        /// react straight away.
        /// </summary>
        public void StartRestoredObjectives(bool[] completedSteps)
        {
            enabled = true;
            RestoreCompletedSteps(completedSteps);
            ShowHideObjectives(true);
            EvaluateObjectives();
        }

        /// <summary>
        /// Recomputes derived state from the complete flags the objectives already hold, without
        /// changing them, and shows the list. Unlike StartRestoredObjectives, it neither re-enables
        /// the component nor evaluates.
        /// </summary>
        public void RestoreAfterLoad()
        {
            RebuildCompletedSet();
            RefreshAvailability(initialSetup: true);
            UpdateObjectiveText();
            UpdateSkipButton();
            ShowHideObjectives(true);
        }

        public void EnableParty(Parties.Party party)
        {
            if (party != null)
                party.gameObject.SetActive(true);
        }

        /// <summary>
        /// Does nothing without a local player. Otherwise it reassigns the party and renames both
        /// the party and its GameObject from the faction's naming adjective.
        /// </summary>
        public void SetOwnerToLocalPlayer(Parties.Party party)
        {
            Faction localPlayerFaction = LocalPlayerFaction;
            if (party == null || localPlayerFaction == null)
                return;

            party.faction = localPlayerFaction;
            party.partyName = localPlayerFaction.naming.adjective + " party";
            party.gameObject.name = party.partyName;
        }

        /// <summary>
        /// Places the regiment on the town's cell without checking whether another regiment
        /// occupies it. The world position is recomputed from the cell because the two are kept
        /// separately.
        /// </summary>
        public void MovePartyTo(Parties.Regiment regiment, Town town)
        {
            if (town == null || regiment == null || Map.main == null)
                return;

            regiment.locatedCell = town.locatedCell;
            regiment.transform.position = Map.main.CellToWorld(regiment.locatedCell);
            // Runs after the cell change, so the party can split off a regiment that is no longer
            // connected.
            regiment.party?.DetachIfDisconnected();

            if (GameManager.main != null && GameManager.main.localPlayer != null)
                Map.main.UpdateMapView(GameManager.main.localPlayer.perceptedMap);
        }

        /// <summary>
        /// Unlike MovePartyTo, this searches for a free, suitable cell near the capital and leaves
        /// the regiment where it is when none is found.
        /// </summary>
        public void MoveRegimentToLocalPlayerCapital(Parties.Regiment regiment)
        {
            Faction localPlayerFaction = LocalPlayerFaction;
            Town capital = localPlayerFaction != null ? localPlayerFaction.CapitalTown : null;
            if (regiment == null || capital == null || Map.main == null)
                return;

            // Null when no suitable cell exists within six rings of the capital.
            Vector3Int? startCell = PickStartingRegimentCellNearCapital(regiment, capital);
            if (!startCell.HasValue)
                return;

            regiment.locatedCell = startCell.Value;
            regiment.transform.position = Map.main.CellToWorld(regiment.locatedCell);
            regiment.party?.DetachIfDisconnected();

            if (GameManager.main != null && GameManager.main.localPlayer != null)
                Map.main.UpdateMapView(GameManager.main.localPlayer.perceptedMap);
        }

        /// <summary>
        /// Takes the first acceptable cell in ring order from the capital outward, so closer cells
        /// always win. Cells outside the map bounds, cells without a topology tile, and cells held
        /// by a different regiment are skipped. A cell already holding this same regiment is still
        /// accepted.
        /// </summary>
        Vector3Int? PickStartingRegimentCellNearCapital(Parties.Regiment regiment, Town capital)
        {
            // A regiment counts as naval when its ship array has entries. Naval regiments need a
            // water cell, and other regiments need land that is traversable.
            bool isNaval = regiment.ship != null && regiment.ship.Length > 0;
            foreach (Vector3Int cell in EnumerateCellsByDistance(capital.locatedCell, 6))
            {
                if (!Map.main.bounds.Contains(cell))
                    continue;

                Parties.Regiment occupant = Regiment.GetRegimentAt(cell);
                if (occupant != null && occupant != regiment)
                    continue;

                var tile = Map.main.GetTopologyTile(cell);
                if (tile == null)
                    continue;

                if (isNaval)
                {
                    if (!tile.isLand)
                        return cell;
                }
                else
                {
                    if (tile.isLand && tile.isTraversable)
                        return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy breadth-first ring walk. The center is yielded first, then for each distance up to
        /// maxDistance only the cells that Expand newly adds to the visited set. With maxDistance 6
        /// that is the center plus at most six rings, and callers that stop early never compute the
        /// outer rings.
        /// </summary>
        IEnumerable<Vector3Int> EnumerateCellsByDistance(Vector3Int center, int maxDistance)
        {
            yield return center;

            var visited = new HashSet<Vector3Int> { center };
            int distance = 1;

            while (distance <= maxDistance)
            {
                // Expand is an extension on the set of cells. The result is materialized so that
                // the difference below and the next iteration use a fixed set.
                var expanded = visited.Expand().ToHashSet();

                // Except removes every cell already yielded, so each cell is produced once. Order
                // within a ring follows set enumeration.
                foreach (Vector3Int cell in expanded.Except(visited))
                    yield return cell;

                visited = expanded;
                distance++;
            }
        }

        /// <summary>
        /// Evaluates at the end of every frame while the component is enabled. It runs only when
        /// checkEveryFrame was set at Start.
        /// </summary>
        IEnumerator AsyncObjectives()
        {
            while (enabled)
            {
                EvaluateObjectives();
                yield return new WaitForEndOfFrame();
            }
        }

        /// <summary>
        /// Only successful commands issued by the local player trigger a pass. The command is
        /// exposed through checkingCommand for the duration of that one pass and cleared
        /// afterwards, so the LastCommand… checks can inspect it.
        /// </summary>
        void EvaluateObjectivesOnCommandComplete(Command command, bool success, Faction activeFaction)
        {
            if (success && activeFaction == LocalPlayerFaction)
            {
                // If a pass is already running, the nested EvaluateObjectives returns at once and
                // this command is never inspected by any check.
                checkingCommand = command;
                checkingCommandSuccess = success;
                EvaluateObjectives();
                checkingCommand = null;
                checkingCommandSuccess = false;
            }
        }

        /// <summary>
        /// One evaluation pass. Derived state is rebuilt first so that checks see current
        /// availability. Each incomplete, unblocked objective that is available, or opted in
        /// through invokeCompletionCheckWhenLocked, runs its check with checkingObjective set.
        /// Derived state is rebuilt again so that completions made during the pass update
        /// availability, text and the skip button.
        /// </summary>
        [Button]
        public void EvaluateObjectives()
        {
            if (evaluating)
                return;

            evaluating = true;
            RebuildCompletedSet();
            RefreshAvailability(initialSetup: false);

            foreach (CampaignObjective objective in objectives)
            {
                if (objective == null)
                    continue;

                // Blocked objectives are skipped even when invokeCompletionCheckWhenLocked is set.
                if (objective.complete || objective.blockedByPreviousObjective)
                    continue;

                // Availability here is read live. An objective unlocked by an earlier completion
                // in this same loop is therefore checked within the same pass.
                if (!objective.available && !objective.invokeCompletionCheckWhenLocked)
                    continue;

                // The field is cleared after each invoke, so a handler that runs later (outside
                // the check) cannot complete this objective by accident.
                checkingObjective = objective;
                objective.completionCheck?.Invoke();
                checkingObjective = null;
            }

            // CompleteObjective keeps the set current as objectives finish, but rebuilding from
            // the complete flags also picks up flags that handlers changed directly.
            RebuildCompletedSet();
            RefreshAvailability(initialSetup: false);
            UpdateObjectiveText();
            UpdateSkipButton();
            evaluating = false;
        }

        /// <summary>
        /// Acts only while a completion check is running. Calls made from anywhere else do nothing.
        /// </summary>
        public void CompleteCurrentObjective()
        {
            if (checkingObjective != null)
                CompleteObjective(checkingObjective.id);
        }

        public void CompleteCurrentObjectiveIf(bool condition)
        {
            if (condition)
                CompleteCurrentObjective();
        }

        /// <summary>
        /// Clamps the sum to the 0–100 range, and reaching 100 completes the objective. For
        /// example, progress 90 plus 25 clamps to 100 and completes it, while progress 10 plus -30
        /// clamps to 0.
        /// </summary>
        public void AddProgressToCurrentObjective(int amount)
        {
            if (checkingObjective == null || checkingObjective.complete)
                return;

            checkingObjective.progress = Mathf.Clamp(checkingObjective.progress + amount, 0, 100);

            if (checkingObjective.progress >= 100)
                CompleteCurrentObjective();
        }

        public void AddProgressToCurrentObjectiveIf(bool condition, int amount)
        {
            if (condition)
                AddProgressToCurrentObjective(amount);
        }

        /// <summary>
        /// The LastCommand… variants only pass during an evaluation started by a successful
        /// local-player command. During passes from any other trigger they are false.
        /// </summary>
        public void AddProgressToCurrentObjectiveIfLastCommandUsedAbility(Ability ability, int amount)
        {
            AddProgressToCurrentObjectiveIf(LastCommandUsedAbility(ability), amount);
        }

        public void AddProgressToCurrentObjectiveIfLastCommandUsedAbilityByRecruitWithTrait(Ability ability, Trait trait, int amount)
        {
            AddProgressToCurrentObjectiveIf(LastCommandUsedAbilityByRecruitWithTrait(ability, trait), amount);
        }

        public void CompleteCurrentObjectiveIfLastCommandUsedAbilityAndRecruitCellHasResource(Ability ability, ResourceType resource)
        {
            CompleteCurrentObjectiveIf(LastCommandUsedAbilityAndRecruitCellHasResource(ability, resource));
        }

        /// <summary>
        /// Needs a command that exposes a recruit and an ability. The ability must match, and the
        /// resource on the recruit's cell must equal the requested one.
        /// </summary>
        public bool LastCommandUsedAbilityAndRecruitCellHasResource(Ability ability, ResourceType resource)
        {
            if (ability == null || resource == null || checkingCommand == null || !checkingCommandSuccess)
                return false;

            // Commands that do not expose a recruit and an ability never satisfy any ability or
            // recruit check.
            if (checkingCommand is not IExposesRecruitAbility commandWithAbility)
                return false;

            // Map.GetResourceAt is called here without a perception map, whereas HasResourceAt
            // passes the faction's perceived map.
            return commandWithAbility.Ability == ability
                && commandWithAbility.Recruit != null
                && Map.main != null
                && Map.main.GetResourceAt(commandWithAbility.Recruit.cell) == resource;
        }

        public void CompleteCurrentObjectiveIfLastCommandUsedAbilityByRecruitWithTrait(Ability ability, Trait trait)
        {
            CompleteCurrentObjectiveIf(LastCommandUsedAbilityByRecruitWithTrait(ability, trait));
        }

        /// <summary>
        /// Requires both a matching ability and a recruit whose full trait list includes the trait.
        /// </summary>
        public bool LastCommandUsedAbilityByRecruitWithTrait(Ability ability, Trait trait)
        {
            if (ability == null || trait == null || checkingCommand == null || !checkingCommandSuccess)
                return false;

            if (checkingCommand is not IExposesRecruitAbility commandWithAbility)
                return false;

            return commandWithAbility.Ability == ability
                && commandWithAbility.Recruit != null
                && commandWithAbility.Recruit.allTraits.Contains(trait);
        }

        public void CompleteCurrentObjectiveIfLastCommandUsedAbility(Ability ability)
        {
            CompleteCurrentObjectiveIf(LastCommandUsedAbility(ability));
        }

        public void CompleteCurrentObjectiveIfLastCommandRecruitHasTrait(Trait trait)
        {
            CompleteCurrentObjectiveIf(LastCommandRecruitHasTrait(trait));
        }

        /// <summary>
        /// Ignores which ability was used and only tests the recruit's traits.
        /// </summary>
        public bool LastCommandRecruitHasTrait(Trait trait)
        {
            if (trait == null || checkingCommand == null || !checkingCommandSuccess)
                return false;

            if (checkingCommand is not IExposesRecruitAbility commandWithAbility)
                return false;

            return commandWithAbility.Recruit != null
                && commandWithAbility.Recruit.allTraits.Contains(trait);
        }

        /// <summary>
        /// Compares only the ability and does not look at the recruit.
        /// </summary>
        public bool LastCommandUsedAbility(Ability ability)
        {
            if (ability == null || checkingCommand == null || !checkingCommandSuccess)
                return false;

            return checkingCommand is IExposesRecruitAbility commandWithAbility
                && commandWithAbility.Ability == ability;
        }

        /// <summary>
        /// Completes by id rather than the current objective, so it works outside a completion
        /// check too.
        /// </summary>
        public void CompleteObjectiveIf(string objectiveId, bool condition)
        {
            if (condition)
                CompleteObjective(objectiveId);
        }

        /// <summary>
        /// Picks the first objective in array order that is available, incomplete and blocking.
        /// Because blocking hides everything after it, at most one such objective can be available
        /// at a time.
        /// </summary>
        public void CompleteFirstBlockingObjective()
        {
            CampaignObjective next = objectives.FirstOrDefault(x =>
                x != null &&
                x.available &&
                !x.complete &&
                x.blockFollowingObjectivesUntilComplete);

            if (next != null)
                CompleteObjective(next.id);
        }

        /// <summary>
        /// Wired to the skip button in Start. It completes the first available, incomplete,
        /// skippable objective in array order, and does nothing when there is none.
        /// </summary>
        public void SkipFirstSkippableObjective()
        {
            CampaignObjective objective = objectives.FirstOrDefault(x =>
                x != null &&
                x.available &&
                !x.complete &&
                x.isSkippable);

            if (objective != null)
                CompleteObjective(objective.id);
        }

        /// <summary>
        /// Applies the same availability, completeness and skippable rules as the button, but
        /// targets a specific id.
        /// </summary>
        public void SkipObjective(string objectiveId)
        {
            CampaignObjective objective = GetObjective(objectiveId);
            if (objective == null || !objective.available || objective.complete || !objective.isSkippable)
                return;

            CompleteObjective(objective.id);
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasResearchedAllTechs()
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasResearchedAllTechs());
        }

        /// <summary>
        /// Only tree nodes that carry a tech count. With a tree that has no tech nodes, All returns
        /// true, so the check passes.
        /// </summary>
        public bool LocalPlayerHasResearchedAllTechs()
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || faction.techtree == null || faction.techtree.tree == null || faction.discoveredTechs == null)
                return false;

            return faction.techtree.tree
                .Where(node => node != null && node.tech != null)
                .All(node => faction.discoveredTechs.Contains(node.tech));
        }

        /// <summary>
        /// Reports the message to the local player's faction when there is one and otherwise logs
        /// it. The floating sprite needs both a sprite and a faction capital.
        /// </summary>
        public void UnlockAchievement(UnityEngine.Sprite sprite, string achievementName)
        {
            // A blank name falls back to a generic label, so the message is never left without a
            // name.
            string displayName = string.IsNullOrWhiteSpace(achievementName) ? "Achievement unlocked" : achievementName;
            string message = "Achievement unlocked: " + displayName;
            Faction faction = LocalPlayerFaction;

            if (faction != null)
                EventReporter.ReportMessage(Color.yellow, faction, message, false, true, "", "achievement");
            else
                Debug.Log(message);

            if (sprite != null && faction?.CapitalTown != null)
                EventReporter.FloatingSprite(sprite, faction.CapitalTown.locatedCell, Color.white, Vector3.up, speed: 5);
        }

        /// <summary>
        /// These wrappers each turn one of the completion checks below into a call on the current
        /// objective, so they only have an effect inside a running completionCheck.
        /// </summary>
        public void CompleteCurrentObjectiveIfHasAtleast(Faction faction, ResourceType resource, int count)
        {
            CompleteCurrentObjectiveIf(HasAtleast(faction, resource, count));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasAtleast(ResourceType resource, int count)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasAtleast(resource, count));
        }

        public void CompleteCurrentObjectiveIfHasWealthChange(Faction faction, Faction.WealthChangeReason reason, int minIncome)
        {
            CompleteCurrentObjectiveIf(HasWealthChange(faction, reason, minIncome));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasWealthChange(Faction.WealthChangeReason reason, int minIncome)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasWealthChange(reason, minIncome));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasWealth(int minWealth)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasWealth(minWealth));
        }

        public void CompleteCurrentObjectiveIfHasIncomingToCapital(Faction faction, ResourceType resource, int minCount)
        {
            CompleteCurrentObjectiveIf(HasIncomingToCapital(faction, resource, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasIncomingToCapital(ResourceType resource, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasIncomingToCapital(resource, minCount));
        }

        public void CompleteCurrentObjectiveIfHasProductionOf(Faction faction, ResourceType resource, int minCount)
        {
            CompleteCurrentObjectiveIf(HasProductionOf(faction, resource, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasProductionOf(ResourceType resource, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasProductionOf(resource, minCount));
        }

        public void CompleteCurrentObjectiveIfProducesAtLeastConsumed(Faction faction, ResourceType resource)
        {
            CompleteCurrentObjectiveIf(ProducesAtLeastConsumed(faction, resource));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerProducesAtLeastConsumed(ResourceType resource)
        {
            CompleteCurrentObjectiveIf(LocalPlayerProducesAtLeastConsumed(resource));
        }

        public void CompleteCurrentObjectiveIfHasProductionOf(Faction faction, RecruitType recruit, int minCount)
        {
            CompleteCurrentObjectiveIf(HasProductionOf(faction, recruit, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasProductionOf(RecruitType recruit, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasProductionOf(recruit, minCount));
        }

        public void CompleteCurrentObjectiveIfHasLogisticLevel(Town town, int level)
        {
            CompleteCurrentObjectiveIf(HasLogisticLevel(town, level));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerNTownsHaveMinLogisticLevel(int minTownCount, int minLevel)
        {
            CompleteCurrentObjectiveIf(LocalPlayerNTownsHaveMinLogisticLevel(minTownCount, minLevel));
        }

        public void CompleteCurrentObjectiveIfHasRecruitOnMap(Faction faction, RecruitType recruitType)
        {
            CompleteCurrentObjectiveIf(HasRecruitOnMap(faction, recruitType));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasRecruitOnMap(RecruitType recruitType)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasRecruitOnMap(recruitType));
        }

        public void CompleteCurrentObjectiveIfHasRegimentWithRecruitCount(Faction faction, RecruitType recruitType, int minCount)
        {
            CompleteCurrentObjectiveIf(HasRegimentWithRecruitCount(faction, recruitType, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasRegimentWithRecruitCount(RecruitType recruitType, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasRegimentWithRecruitCount(recruitType, minCount));
        }

        public void CompleteCurrentObjectiveIfHasRecruitInTowns(Faction faction, RecruitType recruitType)
        {
            CompleteCurrentObjectiveIf(HasRecruitInTowns(faction, recruitType));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasRecruitInTowns(RecruitType recruitType)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasRecruitInTowns(recruitType));
        }

        public void CompleteCurrentObjectiveIfHasRecruitWithTrait(Regiment regiment, Trait trait)
        {
            CompleteCurrentObjectiveIf(HasRecruitWithTrait(regiment, trait));
        }

        public void CompleteCurrentObjectiveIfHasRecruitWithTrait(Faction faction, Trait trait)
        {
            CompleteCurrentObjectiveIf(HasRecruitWithTrait(faction, trait));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasRecruitWithTrait(Trait trait)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasRecruitWithTrait(trait));
        }

        public void CompleteCurrentObjectiveIfHasDiscoveredTech(Faction faction, Tech tech)
        {
            CompleteCurrentObjectiveIf(HasDiscoveredTech(faction, tech));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasDiscoveredTech(Tech tech)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasDiscoveredTech(tech));
        }

        public void CompleteCurrentObjectiveIfIsInWesternHemisphere(Regiment regiment)
        {
            CompleteCurrentObjectiveIf(IsInWesternHemisphere(regiment));
        }

        public void CompleteCurrentObjectiveIfHasRegimentOnLandInWesternHemisphere(Faction faction)
        {
            CompleteCurrentObjectiveIf(HasRegimentOnLandInWesternHemisphere(faction));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasRegimentOnLandInWesternHemisphere()
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasRegimentOnLandInWesternHemisphere());
        }

        public void CompleteCurrentObjectiveIfHasTownInWesternHemisphere(Faction faction)
        {
            CompleteCurrentObjectiveIf(HasTownInWesternHemisphere(faction));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasTownInWesternHemisphere()
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasTownInWesternHemisphere());
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasTownCountInWesternHemisphere(int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasTownCountInWesternHemisphere(minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasWesternHemisphereTownWithResidentsWithTrait(Trait trait, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasWesternHemisphereTownWithResidentsWithTrait(trait, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasTownCountInOldWorld(int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasTownCountInOldWorld(minCount));
        }

        public void CompleteCurrentObjectiveIfHasImprovementInTownLands(Town town, improvementTileBase improvement)
        {
            CompleteCurrentObjectiveIf(HasImprovementInTownLands(town, improvement));
        }

        public void CompleteCurrentObjectiveIfHasImprovementInFactionLands(Faction faction, improvementTileBase improvement)
        {
            CompleteCurrentObjectiveIf(HasImprovementInFactionLands(faction, improvement));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasImprovementInFactionLands(improvementTileBase improvement)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasImprovementInFactionLands(improvement));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasImprovementInFactionLands(improvementTileBase improvement, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasImprovementInFactionLands(improvement, minCount));
        }

        public void CompleteCurrentObjectiveIfHasBuildingInFactionTowns(Faction faction, BuildingType building, int minCount)
        {
            CompleteCurrentObjectiveIf(HasBuildingInFactionTowns(faction, building, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasBuildingInTowns(BuildingType building, int minCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasBuildingInTowns(building, minCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasBuildingsInTowns(BuildingType buildingA, BuildingType buildingB, BuildingType buildingC)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasBuildingsInTowns(buildingA, buildingB, buildingC));
        }

        public void CompleteCurrentObjectiveIfHasTradeRouteCount(Faction faction, int minRouteCount, int minWaypointCount)
        {
            CompleteCurrentObjectiveIf(HasTradeRouteCount(faction, minRouteCount, minWaypointCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasTradeRouteCount(int minRouteCount, int minWaypointCount)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasTradeRouteCount(minRouteCount, minWaypointCount));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasTradeRouteIncome(int minGoldPerTurn)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasTradeRouteIncome(minGoldPerTurn));
        }

        public void CompleteCurrentObjectiveIfIsAt(Regiment regiment, Town town)
        {
            CompleteCurrentObjectiveIf(IsAt(regiment, town));
        }

        public void CompleteCurrentObjectiveIfHasResourceAt(int x, int y, ResourceType resource, Faction factionPerception)
        {
            CompleteCurrentObjectiveIf(HasResourceAt(x, y, resource, factionPerception));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasResourceAt(int x, int y, ResourceType resource)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasResourceAt(x, y, resource));
        }

        public void CompleteCurrentObjectiveIfHasSurveyed(Faction faction, int x, int y)
        {
            CompleteCurrentObjectiveIf(HasSurveyed(faction, x, y));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasSurveyed(int x, int y)
        {
            CompleteCurrentObjectiveIf(LocalPlayerHasSurveyed(x, y));
        }

        public void CompleteCurrentObjectiveIfFactionOwns(Faction faction, Town town)
        {
            CompleteCurrentObjectiveIf(FactionOwns(faction, town));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerOwns(Town town)
        {
            CompleteCurrentObjectiveIf(LocalPlayerOwns(town));
        }

        public void CompleteCurrentObjectiveIfObjectivesComplete(string objectiveA, string objectiveB, string objectiveC, string objectiveD)
        {
            CompleteCurrentObjectiveIf(AreObjectivesComplete(objectiveA, objectiveB, objectiveC, objectiveD));
        }

        public void CompleteCurrentObjectiveIfAnyObjectiveComplete(string objectiveA, string objectiveB, string objectiveC, string objectiveD)
        {
            CompleteCurrentObjectiveIf(AreAnyObjectivesComplete(objectiveA, objectiveB, objectiveC, objectiveD));
        }

        /// <summary>
        /// Takes up to four resource requirements. A null resource slot counts as satisfied, so
        /// unused slots can be left empty, and with all four null the objective completes.
        /// </summary>
        public void CompleteCurrentObjectiveIfHasProductions(
            Faction faction,
            ResourceType resourceA, int minCountA,
            ResourceType resourceB, int minCountB,
            ResourceType resourceC, int minCountC,
            ResourceType resourceD, int minCountD)
        {
            CompleteCurrentObjectiveIf(
                HasProductionOfOrIgnoreNull(faction, resourceA, minCountA) &&
                HasProductionOfOrIgnoreNull(faction, resourceB, minCountB) &&
                HasProductionOfOrIgnoreNull(faction, resourceC, minCountC) &&
                HasProductionOfOrIgnoreNull(faction, resourceD, minCountD));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasProductions(
            ResourceType resourceA, int minCountA,
            ResourceType resourceB, int minCountB,
            ResourceType resourceC, int minCountC,
            ResourceType resourceD, int minCountD)
        {
            CompleteCurrentObjectiveIf(
                LocalPlayerHasProductionOfOrIgnoreNull(resourceA, minCountA) &&
                LocalPlayerHasProductionOfOrIgnoreNull(resourceB, minCountB) &&
                LocalPlayerHasProductionOfOrIgnoreNull(resourceC, minCountC) &&
                LocalPlayerHasProductionOfOrIgnoreNull(resourceD, minCountD));
        }

        /// <summary>
        /// Same null-slot rule as the production variant, but tested against warehouse stock
        /// instead of the production queue.
        /// </summary>
        public void CompleteCurrentObjectiveIfHasResources(
            Faction faction,
            ResourceType resourceA, int minCountA,
            ResourceType resourceB, int minCountB,
            ResourceType resourceC, int minCountC,
            ResourceType resourceD, int minCountD)
        {
            CompleteCurrentObjectiveIf(
                HasAtleastOrIgnoreNull(faction, resourceA, minCountA) &&
                HasAtleastOrIgnoreNull(faction, resourceB, minCountB) &&
                HasAtleastOrIgnoreNull(faction, resourceC, minCountC) &&
                HasAtleastOrIgnoreNull(faction, resourceD, minCountD));
        }

        public void CompleteCurrentObjectiveIfLocalPlayerHasResources(
            ResourceType resourceA, int minCountA,
            ResourceType resourceB, int minCountB,
            ResourceType resourceC, int minCountC,
            ResourceType resourceD, int minCountD)
        {
            CompleteCurrentObjectiveIf(
                LocalPlayerHasAtleastOrIgnoreNull(resourceA, minCountA) &&
                LocalPlayerHasAtleastOrIgnoreNull(resourceB, minCountB) &&
                LocalPlayerHasAtleastOrIgnoreNull(resourceC, minCountC) &&
                LocalPlayerHasAtleastOrIgnoreNull(resourceD, minCountD));
        }

        /// <summary>
        /// Ignores empty ids, unknown ids and objectives that are already complete, so completing
        /// twice never fires onComplete twice. The refresh afterwards lets dependants become
        /// available and fire onAvailable straight away.
        /// </summary>
        public void CompleteObjective(string objectiveId)
        {
            if (string.IsNullOrEmpty(objectiveId))
                return;

            CampaignObjective objective = GetObjective(objectiveId);
            if (objective == null || objective.complete)
                return;

            // Progress is forced to 100 so that skipped or directly completed objectives look
            // finished too.
            objective.complete = true;
            objective.progress = 100;
            // Marked available directly. RefreshAvailability recomputes this afterwards, and a
            // complete objective only stays available when no earlier blocker is open.
            objective.available = true;
            completedObjectiveIds.Add(objective.id);
            // Runs before the refresh, so during onComplete the objectives that depend on this one
            // still have their old availability.
            objective.onComplete?.Invoke();

            RefreshAvailability(initialSetup: false);
            UpdateObjectiveText();
            UpdateSkipButton();
        }

        /// <summary>
        /// Clears completion and progress by id. The refresh that follows can lock dependants
        /// again, but it never fires any event for objectives that become unavailable.
        /// </summary>
        public void ResetObjective(string objectiveId)
        {
            CampaignObjective objective = GetObjective(objectiveId);
            if (objective == null)
                return;

            objective.complete = false;
            objective.progress = 0;
            completedObjectiveIds.Remove(objective.id);
            RefreshAvailability(initialSetup: false);
            UpdateObjectiveText();
            UpdateSkipButton();
        }

        /// <summary>
        /// Also forgets the previous availability. The refresh below runs as initial setup, so
        /// onAvailable only fires again when invokeOnAvailableDuringInitialSetup is set.
        /// </summary>
        public void ResetAllObjectives()
        {
            completedObjectiveIds.Clear();
            availableObjectives.Clear();

            foreach (CampaignObjective objective in objectives)
            {
                if (objective == null)
                    continue;

                objective.complete = false;
                objective.progress = 0;
                objective.available = false;
            }

            RefreshAvailability(initialSetup: true);
            UpdateObjectiveText();
            UpdateSkipButton();
        }

        /// <summary>
        /// Reads the cached set, which reflects the last rebuild or the last CompleteObjective or
        /// ResetObjective, rather than the objective's own flag.
        /// </summary>
        public bool IsObjectiveComplete(string objectiveId)
        {
            return completedObjectiveIds.Contains(objectiveId);
        }

        public bool IsObjectiveAvailable(string objectiveId)
        {
            CampaignObjective objective = GetObjective(objectiveId);
            return objective != null && objective.available;
        }

        /// <summary>
        /// A null or empty id counts as complete, so callers can leave any of the four slots blank.
        /// </summary>
        public bool AreObjectivesComplete(string objectiveA, string objectiveB, string objectiveC, string objectiveD)
        {
            return IsNullOrComplete(objectiveA) &&
                   IsNullOrComplete(objectiveB) &&
                   IsNullOrComplete(objectiveC) &&
                   IsNullOrComplete(objectiveD);
        }

        /// <summary>
        /// Blank slots never count, because empty ids are never added to the completed set. With
        /// all four blank the result is false.
        /// </summary>
        public bool AreAnyObjectivesComplete(string objectiveA, string objectiveB, string objectiveC, string objectiveD)
        {
            return IsObjectiveComplete(objectiveA) ||
                   IsObjectiveComplete(objectiveB) ||
                   IsObjectiveComplete(objectiveC) ||
                   IsObjectiveComplete(objectiveD);
        }

        /// <summary>
        /// Four-way combinators for checks that take fixed arguments. Unused slots must be true for
        /// All and false for Any to leave the result unaffected.
        /// </summary>
        public bool All(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            return conditionA && conditionB && conditionC && conditionD;
        }

        public bool Any(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            return conditionA || conditionB || conditionC || conditionD;
        }

        public bool Not(bool condition)
        {
            return !condition;
        }

        public void CompleteCurrentObjectiveIfAll(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            CompleteCurrentObjectiveIf(All(conditionA, conditionB, conditionC, conditionD));
        }

        public void CompleteCurrentObjectiveIfAny(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            CompleteCurrentObjectiveIf(Any(conditionA, conditionB, conditionC, conditionD));
        }

        #region Completion Checks

        /// <summary>
        /// Compares the faction warehouse stock for the resource against count.
        /// </summary>
        public bool HasAtleast(Faction faction, ResourceType resource, int count)
        {
            return faction != null && resource != null && faction.warehouse[resource] >= count;
        }

        public bool LocalPlayerHasAtleast(ResourceType resource, int count)
        {
            return HasAtleast(LocalPlayerFaction, resource, count);
        }

        /// <summary>
        /// A reason with no entry for last turn counts as 0. A minIncome of 0 or less therefore
        /// passes even when nothing changed for that reason.
        /// </summary>
        public bool HasWealthChange(Faction faction, Faction.WealthChangeReason reason, int minIncome)
        {
            return faction != null &&
                   faction.wealthChangesLastturn.GetValueOrDefault(reason, 0) >= minIncome;
        }

        public bool LocalPlayerHasWealthChange(Faction.WealthChangeReason reason, int minIncome)
        {
            return HasWealthChange(LocalPlayerFaction, reason, minIncome);
        }

        public bool HasWealth(Faction faction, int minWealth)
        {
            return faction != null && faction.wealth >= minWealth;
        }

        public bool LocalPlayerHasWealth(int minWealth)
        {
            return HasWealth(LocalPlayerFaction, minWealth);
        }

        /// <summary>
        /// Counts how many entries of GetHarvests equal the resource. For example, three matching
        /// harvest entries satisfy minCount 3.
        /// </summary>
        public bool HasIncomingToCapital(Faction faction, ResourceType resource, int minCount)
        {
            return faction != null &&
                   resource != null &&
                   faction.GetHarvests().Count(x => x == resource) >= minCount;
        }

        public bool LocalPlayerHasIncomingToCapital(ResourceType resource, int minCount)
        {
            return HasIncomingToCapital(LocalPlayerFaction, resource, minCount);
        }

        public bool HasProductionOf(Faction faction, ResourceType resource, int minCount)
        {
            return faction != null && resource != null && faction.CountOutputsInProductionQueue(resource) >= minCount;
        }

        public bool LocalPlayerHasProductionOf(ResourceType resource, int minCount)
        {
            return HasProductionOf(LocalPlayerFaction, resource, minCount);
        }

        /// <summary>
        /// Compares queued production outputs against the number of consumption entries for the
        /// resource. When both are zero, 0 &gt;= 0 holds and the check passes.
        /// </summary>
        public bool ProducesAtLeastConsumed(Faction faction, ResourceType resource)
        {
            if (faction == null || resource == null)
                return false;

            // Both sides count individual entries, not quantities stored inside them.
            return faction.CountOutputsInProductionQueue(resource) >= faction.GetConsumptions().Count(x => x == resource);
        }

        public bool LocalPlayerProducesAtLeastConsumed(ResourceType resource)
        {
            return ProducesAtLeastConsumed(LocalPlayerFaction, resource);
        }

        public bool HasProductionOf(Faction faction, RecruitType recruit, int minCount)
        {
            return faction != null && recruit != null && faction.CountOutputsInRecruitmentQueue(recruit) >= minCount;
        }

        public bool LocalPlayerHasProductionOf(RecruitType recruit, int minCount)
        {
            return HasProductionOf(LocalPlayerFaction, recruit, minCount);
        }

        /// <summary>
        /// Requires the exact level, so a town above the level fails. HasMinLogisticLevel is the
        /// at-least variant.
        /// </summary>
        public bool HasLogisticLevel(Town town, int level)
        {
            return town != null && town.logistics.level == level;
        }

        /// <summary>
        /// At-least variant. It also requires an owner and a logistics object that has a town set.
        /// </summary>
        public bool HasMinLogisticLevel(Town town, int level)
        {
            return town != null &&
                   town.ownerFaction != null &&
                   town.logistics != null &&
                   town.logistics.town != null &&
                   town.logistics.level >= level;
        }

        /// <summary>
        /// Counts non-capital towns still owned by the local player that meet minLevel. A
        /// minTownCount of 0 or less returns false rather than passing trivially.
        /// </summary>
        public bool LocalPlayerNTownsHaveMinLogisticLevel(int minTownCount, int minLevel)
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || faction.towns == null || minTownCount <= 0)
                return false;

            // The capital is excluded, so with a capital plus two qualifying towns, a minTownCount
            // of 2 passes and 3 fails.
            return faction.towns.Count(town =>
                town != null &&
                town != faction.CapitalTown &&
                town.ownerFaction == faction &&
                town.logistics != null &&
                town.logistics.town != null &&
                town.logistics.level >= minLevel) >= minTownCount;
        }

        /// <summary>
        /// Looks only at recruits inside the faction's parties, not at recruits housed in towns.
        /// </summary>
        public bool HasRecruitOnMap(Faction faction, RecruitType recruitType)
        {
            return faction != null && recruitType != null &&
                   faction.parties.Any(p => p.IterateAllRecruits().Any(r => r.type == recruitType));
        }

        public bool LocalPlayerHasRecruitOnMap(RecruitType recruitType)
        {
            return HasRecruitOnMap(LocalPlayerFaction, recruitType);
        }

        /// <summary>
        /// The count applies to a single regiment and is not summed across regiments. Destroyed
        /// regiments are ignored.
        /// </summary>
        public bool HasRegimentWithRecruitCount(Faction faction, RecruitType recruitType, int minCount)
        {
            return faction != null && recruitType != null &&
                   faction.parties.Any(p => p.regiments.Any(r =>
                       r != null &&
                       !r.IsDestroyed() &&
                       r.recruits.Count(recruit => recruit.type == recruitType) >= minCount));
        }

        public bool LocalPlayerHasRegimentWithRecruitCount(RecruitType recruitType, int minCount)
        {
            return HasRegimentWithRecruitCount(LocalPlayerFaction, recruitType, minCount);
        }

        /// <summary>
        /// Scans every town known to TownsManager and filters by owner, rather than using the
        /// faction's own town list.
        /// </summary>
        public bool HasRecruitInTowns(Faction faction, RecruitType recruitType)
        {
            return faction != null && recruitType != null &&
                   TownsManager.main != null &&
                   TownsManager.main.allTowns.Values.Any(town =>
                       town != null &&
                       town.ownerFaction == faction &&
                       town.allRecruits.Any(recruit => recruit.type == recruitType));
        }

        public bool LocalPlayerHasRecruitInTowns(RecruitType recruitType)
        {
            return HasRecruitInTowns(LocalPlayerFaction, recruitType);
        }
        /// <summary>
        /// Ignores a destroyed regiment even when it still holds recruits.
        /// </summary>
        public bool HasRecruitWithTrait(Regiment regiment, Trait trait)
        {
            return regiment != null &&
                   !regiment.IsDestroyed() &&
                   trait != null &&
                   regiment.recruits.Any(x => x.allTraits.Contains(trait));
        }

        public bool HasRecruitWithTrait(Faction faction, Trait trait)
        {
            return faction != null &&
                   trait != null &&
                   faction.parties.Any(p => p.IterateAllRecruits().Any(r => r.allTraits.Contains(trait)));
        }

        public bool LocalPlayerHasRecruitWithTrait(Trait trait)
        {
            return HasRecruitWithTrait(LocalPlayerFaction, trait);
        }

        public bool HasDiscoveredTech(Faction faction, Tech tech)
        {
            return faction != null && tech != null && faction.discoveredTechs.Contains(tech);
        }

        public bool LocalPlayerHasDiscoveredTech(Tech tech)
        {
            return HasDiscoveredTech(LocalPlayerFaction, tech);
        }

        /// <summary>
        /// West means a cell x strictly below the separating longitude.
        /// </summary>
        public bool IsInWesternHemisphere(Regiment regiment)
        {
            return regiment != null && Map.main != null &&
                   regiment.locatedCell.x < Map.main.hemisphereSeparatingLongitude;
        }

        /// <summary>
        /// Requires a live regiment that is both west of the longitude and standing on land, so
        /// ships at sea do not count.
        /// </summary>
        public bool HasRegimentOnLandInWesternHemisphere(Faction faction)
        {
            return faction != null && Map.main != null &&
                   faction.parties.Any(p =>
                       p.regiments.Any(r =>
                           r != null &&
                           !r.IsDestroyed() &&
                           r.locatedCell.x < Map.main.hemisphereSeparatingLongitude &&
                           Map.main.IsLand(r.locatedCell)));
        }

        public bool LocalPlayerHasRegimentOnLandInWesternHemisphere()
        {
            return HasRegimentOnLandInWesternHemisphere(LocalPlayerFaction);
        }

        public bool HasTownInWesternHemisphere(Faction faction)
        {
            return faction != null && Map.main != null &&
                   faction.towns.Any(town => town != null && town.locatedCell.x < Map.main.hemisphereSeparatingLongitude);
        }

        public bool LocalPlayerHasTownInWesternHemisphere()
        {
            return HasTownInWesternHemisphere(LocalPlayerFaction);
        }

        /// <summary>
        /// Only counts towns whose owner is still the local player, because the faction's list is
        /// filtered by owner.
        /// </summary>
        public bool LocalPlayerHasTownCountInWesternHemisphere(int minCount)
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || faction.towns == null || Map.main == null)
                return false;

            return faction.towns.Count(town =>
                town != null &&
                town.ownerFaction == faction &&
                town.locatedCell.x < Map.main.hemisphereSeparatingLongitude) >= minCount;
        }

        /// <summary>
        /// A single western town must hold minCount residents with the trait on its own; the counts
        /// are not added up across towns.
        /// </summary>
        public bool LocalPlayerHasWesternHemisphereTownWithResidentsWithTrait(Trait trait, int minCount)
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || faction.towns == null || trait == null || Map.main == null)
                return false;

            return faction.towns.Any(town =>
                town != null &&
                town.ownerFaction == faction &&
                town.locatedCell.x < Map.main.hemisphereSeparatingLongitude &&
                town.allRecruits.Count(recruit => recruit != null && recruit.allTraits.Contains(trait)) >= minCount);
        }

        /// <summary>
        /// Uses strictly greater than the longitude, so a town exactly on the separating longitude
        /// counts neither as west nor as old world.
        /// </summary>
        public bool LocalPlayerHasTownCountInOldWorld(int minCount)
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || faction.towns == null || Map.main == null)
                return false;

            return faction.towns.Count(town =>
                town != null &&
                town.ownerFaction == faction &&
                town.locatedCell.x > Map.main.hemisphereSeparatingLongitude) >= minCount;
        }

        /// <summary>
        /// Only counts improvement cells in the town's vicinity that the map assigns to this same
        /// town.
        /// </summary>
        public bool HasImprovementInTownLands(Town town, improvementTileBase improvement)
        {
            if (town == null || improvement == null || Map.main == null)
                return false;

            foreach (var cellInVicinity in town.cellsInVicinity)
            {
                if (Map.main.GetImprovementTile(cellInVicinity.Key) == improvement &&
                    Map.main.GetCellOwnerTown(cellInVicinity.Key) == town)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks each town's vicinity for the improvement on a cell owned by the faction, and
        /// returns on the first hit.
        /// </summary>
        public bool HasImprovementInFactionLands(Faction faction, improvementTileBase improvement)
        {
            if (faction == null || improvement == null || Map.main == null)
                return false;

            foreach (var town in faction.towns)
            {
                foreach (var cellInVicinity in town.cellsInVicinity.Keys)
                {
                    if (Map.main.GetImprovementTile(cellInVicinity) == improvement &&
                        Map.main.GetCellOwnerFaction(cellInVicinity) == faction)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool LocalPlayerHasImprovementInFactionLands(improvementTileBase improvement)
        {
            return HasImprovementInFactionLands(LocalPlayerFaction, improvement);
        }

        /// <summary>
        /// Counts matching cells across all owned towns' vicinities and stops once minCount is
        /// reached. A cell listed in two towns' vicinities is counted once for each town. With
        /// minCount 0 or less, the check still needs one matching cell to return true.
        /// </summary>
        public bool LocalPlayerHasImprovementInFactionLands(improvementTileBase improvement, int minCount)
        {
            Faction faction = LocalPlayerFaction;
            if (faction == null || improvement == null || Map.main == null)
                return false;

            int count = 0;
            foreach (Town town in faction.towns)
            {
                if (town == null || town.ownerFaction != faction)
                    continue;

                foreach (var cellInVicinity in town.cellsInVicinity.Keys)
                {
                    if (Map.main.GetImprovementTile(cellInVicinity) != improvement)
                        continue;

                    if (Map.main.GetCellOwnerFaction(cellInVicinity) != faction)
                        continue;

                    count++;
                    if (count >= minCount)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums matching building entries across owned towns, so two towns with one each satisfy
        /// minCount 2. A minCount of 0 or less returns false.
        /// </summary>
        public bool HasBuildingInFactionTowns(Faction faction, BuildingType building, int minCount)
        {
            if (faction == null || building == null || faction.towns == null || minCount <= 0)
                return false;

            int count = 0;
            foreach (Town town in faction.towns)
            {
                if (town == null || town.ownerFaction != faction || town.buildings == null)
                    continue;

                // Every matching entry in a town's building list counts, so duplicates in one town
                // add up.
                count += town.buildings.Count(item => item == building);
                if (count >= minCount)
                    return true;
            }

            return false;
        }

        public bool LocalPlayerHasBuildingInTowns(BuildingType building, int minCount)
        {
            return HasBuildingInFactionTowns(LocalPlayerFaction, building, minCount);
        }

        /// <summary>
        /// Buildings A and B are required; a null A or B fails the check. C is optional when null.
        /// </summary>
        public bool LocalPlayerHasBuildingsInTowns(BuildingType buildingA, BuildingType buildingB, BuildingType buildingC)
        {
            return HasBuildingInFactionTowns(LocalPlayerFaction, buildingA, 1) &&
                   HasBuildingInFactionTowns(LocalPlayerFaction, buildingB, 1) &&
                   (buildingC == null || HasBuildingInFactionTowns(LocalPlayerFaction, buildingC, 1));
        }

        /// <summary>
        /// Counts merchants of the faction whose route has at least minWaypointCount waypoints.
        /// Smuggling routes are not excluded here.
        /// </summary>
        public bool HasTradeRouteCount(Faction faction, int minRouteCount, int minWaypointCount)
        {
            if (faction == null ||
                GameManager.main == null ||
                GameManager.main.tradeManager == null ||
                GameManager.main.tradeManager.MerchantToChainedRoute == null ||
                minRouteCount <= 0)
            {
                return false;
            }

            int count = 0;
            foreach (var kvp in GameManager.main.tradeManager.MerchantToChainedRoute)
            {
                Recruit merchant = kvp.Key;
                ChainedTradeRoute route = kvp.Value;
                // Each merchant maps to one route, so the count is effectively the number of
                // qualifying merchants.
                if (merchant == null ||
                    merchant.faction != faction ||
                    route == null ||
                    route.waypoints == null ||
                    route.waypoints.Count < minWaypointCount)
                {
                    continue;
                }

                count++;
                if (count >= minRouteCount)
                    return true;
            }

            return false;
        }

        public bool LocalPlayerHasTradeRouteCount(int minRouteCount, int minWaypointCount)
        {
            return HasTradeRouteCount(LocalPlayerFaction, minRouteCount, minWaypointCount);
        }

        /// <summary>
        /// Passes when any single non-smuggling route of the faction earned at least minGoldPerTurn
        /// at its last update; earnings are not summed.
        /// </summary>
        public bool HasTradeRouteIncome(Faction faction, int minGoldPerTurn)
        {
            if (faction == null ||
                GameManager.main == null ||
                GameManager.main.tradeManager == null ||
                GameManager.main.tradeManager.MerchantToChainedRoute == null)
            {
                return false;
            }

            foreach (var kvp in GameManager.main.tradeManager.MerchantToChainedRoute)
            {
                Recruit merchant = kvp.Key;
                ChainedTradeRoute route = kvp.Value;
                // Smuggling routes are excluded here, unlike in HasTradeRouteCount.
                if (merchant == null || merchant.faction != faction || route == null || route.isSmuggling)
                    continue;

                if (route.netEarningsLastUpdate >= minGoldPerTurn)
                    return true;
            }

            return false;
        }

        public bool LocalPlayerHasTradeRouteIncome(int minGoldPerTurn)
        {
            return HasTradeRouteIncome(LocalPlayerFaction, minGoldPerTurn);
        }

        /// <summary>
        /// Same counting as HasTradeRouteCount, restricted to smuggling routes.
        /// </summary>
        public bool HasSmugglingRouteCount(Faction faction, int minRouteCount, int minWaypointCount)
        {
            if (faction == null ||
                GameManager.main == null ||
                GameManager.main.tradeManager == null ||
                GameManager.main.tradeManager.MerchantToChainedRoute == null ||
                minRouteCount <= 0)
            {
                return false;
            }

            int count = 0;
            foreach (var kvp in GameManager.main.tradeManager.MerchantToChainedRoute)
            {
                Recruit merchant = kvp.Key;
                ChainedTradeRoute route = kvp.Value;
                if (merchant == null ||
                    merchant.faction != faction ||
                    route == null ||
                    !route.isSmuggling ||
                    route.waypoints == null ||
                    route.waypoints.Count < minWaypointCount)
                {
                    continue;
                }

                count++;
                if (count >= minRouteCount)
                    return true;
            }

            return false;
        }

        public bool LocalPlayerHasSmugglingRouteCount(int minRouteCount, int minWaypointCount)
        {
            return HasSmugglingRouteCount(LocalPlayerFaction, minRouteCount, minWaypointCount);
        }

        /// <summary>
        /// Compares exact cells, so a regiment on the town's cell counts as being at the town.
        /// </summary>
        public bool IsAt(Regiment regiment, Town town)
        {
            return regiment != null && town != null && regiment.locatedCell == town.locatedCell;
        }

        /// <summary>
        /// Reads the current selection from TestMoveArmy.main, and is false while that object is
        /// missing.
        /// </summary>
        public bool IsSelected(Town town)
        {
            return TestMoveArmy.main != null && TestMoveArmy.main.selectedTown == town;
        }

        public bool IsSelected(Regiment regiment)
        {
            return TestMoveArmy.main != null && TestMoveArmy.main.selectedRegiment == regiment;
        }

        /// <summary>
        /// Uses the faction's perceived map, so the resource must be as that faction sees it at
        /// cell (x, y) on layer 0.
        /// </summary>
        public bool HasResourceAt(int x, int y, ResourceType resource, Faction factionPerception)
        {
            return Map.main != null &&
                   factionPerception != null &&
                   Map.main.GetResourceAt(new Vector3Int(x, y, 0), factionPerception.perceptedMap) == resource;
        }

        public bool LocalPlayerHasResourceAt(int x, int y, ResourceType resource)
        {
            return HasResourceAt(x, y, resource, LocalPlayerFaction);
        }

        /// <summary>
        /// Only ever raises stock. For example, with 3 in stock and minCount 10 the stock becomes
        /// 10, while 15 stays 15.
        /// </summary>
        public void SetResourceMin(Faction faction, ResourceType resource, int minCount)
        {
            if (faction == null || resource == null)
                return;

            faction.warehouse[resource] = Mathf.Max(minCount, faction.warehouse[resource]);
        }

        public void SetLocalPlayerResourceMin(ResourceType resource, int minCount)
        {
            SetResourceMin(LocalPlayerFaction, resource, minCount);
        }

        /// <summary>
        /// A cell counts as surveyed once it has any entry in the faction's visible resource map.
        /// </summary>
        public bool HasSurveyed(Faction faction, int x, int y)
        {
            return faction != null && faction.perceptedMap.visibleResourceMap.ContainsKey(new Vector3Int(x, y));
        }

        public bool LocalPlayerHasSurveyed(int x, int y)
        {
            return HasSurveyed(LocalPlayerFaction, x, y);
        }

        public bool FactionOwns(Faction faction, Town town)
        {
            return faction != null && town != null && town.ownerFaction == faction;
        }

        public bool LocalPlayerOwns(Town town)
        {
            return FactionOwns(LocalPlayerFaction, town);
        }
        #endregion

        /// <summary>
        /// Linear search that returns the first objective with the id, or null.
        /// </summary>
        CampaignObjective GetObjective(string objectiveId)
        {
            return objectives.FirstOrDefault(x => x != null && x.id == objectiveId);
        }

        /// <summary>
        /// Shared by dependency checks and AreObjectivesComplete, so blank ids always count as
        /// satisfied there.
        /// </summary>
        bool IsNullOrComplete(string objectiveId)
        {
            return string.IsNullOrEmpty(objectiveId) || IsObjectiveComplete(objectiveId);
        }

        bool HasProductionOfOrIgnoreNull(Faction faction, ResourceType resource, int minCount)
        {
            return resource == null || HasProductionOf(faction, resource, minCount);
        }

        bool LocalPlayerHasProductionOfOrIgnoreNull(ResourceType resource, int minCount)
        {
            return resource == null || LocalPlayerHasProductionOf(resource, minCount);
        }

        bool HasAtleastOrIgnoreNull(Faction faction, ResourceType resource, int minCount)
        {
            return resource == null || HasAtleast(faction, resource, minCount);
        }

        bool LocalPlayerHasAtleastOrIgnoreNull(ResourceType resource, int minCount)
        {
            return resource == null || LocalPlayerHasAtleast(resource, minCount);
        }

        void RefreshMapAfterResourceChange()
        {
            if (Map.main == null || GameManager.main == null || GameManager.main.localPlayer == null)
                return;

            Map.main.UpdateMap(false);
        }

        /// <summary>
        /// Derives the set purely from the complete flags, so direct edits to those flags are
        /// picked up. Empty ids are never added.
        /// </summary>
        void RebuildCompletedSet()
        {
            completedObjectiveIds.Clear();
            foreach (CampaignObjective objective in objectives)
            {
                if (objective != null && objective.complete && !string.IsNullOrEmpty(objective.id))
                    completedObjectiveIds.Add(objective.id);
            }
        }

        /// <summary>
        /// Single pass in array order. Once an available, incomplete, blocking objective is seen,
        /// every later objective becomes blocked and unavailable, including ones that are already
        /// complete. For example, with [A blocking and open, B complete], B is marked unavailable
        /// until A completes.
        /// </summary>
        void RefreshAvailability(bool initialSetup)
        {
            bool hasBlockingObjective = false;

            foreach (CampaignObjective objective in objectives)
            {
                if (objective == null)
                    continue;

                // Previous availability comes from the set, not the field, because
                // CompleteObjective writes the field directly and that write must not hide a
                // transition.
                bool wasAvailable = availableObjectives.Contains(objective);
                // The blocked flag is set from the state before this objective is considered, so a
                // blocker never blocks itself.
                objective.blockedByPreviousObjective = hasBlockingObjective;
                // A complete objective stays available without re-checking its requirements, so
                // resetting a requirement does not lock objectives that have already finished.
                objective.available = !hasBlockingObjective && (objective.complete || DependenciesComplete(objective));

                if (objective.available)
                    availableObjectives.Add(objective);
                else
                    availableObjectives.Remove(objective);

                // Suppressed during initial setup so that objectives available at load do not
                // replay their onAvailable actions, unless configured otherwise.
                if (!initialSetup || invokeOnAvailableDuringInitialSetup)
                {
                    if (!wasAvailable && objective.available)
                        objective.onAvailable?.Invoke();
                }

                // Only an open blocker blocks. Completing it lets the later objectives become
                // available in this same pass on the next refresh.
                if (objective.available && !objective.complete && objective.blockFollowingObjectivesUntilComplete)
                    hasBlockingObjective = true;
            }
        }

        /// <summary>
        /// All requirements must be complete. Blank entries are treated as met through
        /// IsNullOrComplete.
        /// </summary>
        bool DependenciesComplete(CampaignObjective objective)
        {
            if (objective.requiredObjectiveIds == null || objective.requiredObjectiveIds.Length == 0)
                return true;

            return objective.requiredObjectiveIds.All(IsNullOrComplete);
        }

        /// <summary>
        /// Builds up to three groups: active, locked and completed. Locked entries exclude blocked
        /// objectives and those hidden until available, and the completed group can be turned off
        /// with hideCompletedObjectives. Empty groups are omitted entirely.
        /// </summary>
        void UpdateObjectiveText()
        {
            if (objectivesText == null)
                return;

            var activeObjectives = objectives.Where(x => x != null && x.available && !x.complete).ToList();
            // An open blocker hides later objectives even from the locked list, because they are
            // marked blocked.
            var lockedObjectives = hideLockedObjectives
                ? new List<CampaignObjective>()
                : objectives.Where(x => x != null && !x.blockedByPreviousObjective && !x.available && !x.complete && !x.hiddenUntilAvailable).ToList();
            var completedObjectives = objectives.Where(x => x != null && x.complete && !hideCompletedObjectives).ToList();

            var lines = new List<string>();
            // Active items get no prefix, and the other groups get a translated state marker.
            AppendObjectiveGroup(lines, activeHeader, activeObjectives, prefix: "");
            AppendObjectiveGroup(lines, lockedHeader, lockedObjectives, prefix: "Locked:".SKTranslateFromString());
            AppendObjectiveGroup(lines, completedHeader, completedObjectives, prefix: "Done:".SKTranslateFromString());

            // Lines are joined with newlines into TextMeshPro rich text; headers are bold and
            // descriptions use a size tag.
            objectivesText.text = string.Join("\n", lines);
        }

        /// <summary>
        /// Shows and enables the button only while some available, incomplete objective is
        /// skippable, which is what SkipFirstSkippableObjective can act on.
        /// </summary>
        void UpdateSkipButton()
        {
            if (skipButton == null)
                return;

            bool hasSkippableObjective = objectives.Any(x => x != null && x.available && !x.complete && x.isSkippable);
            skipButton.gameObject.SetActive(hasSkippableObjective);
            skipButton.interactable = hasSkippableObjective;
        }

        /// <summary>
        /// Adds a blank separator line before each group except the first, then an optional bold
        /// header, then one bullet per objective.
        /// </summary>
        void AppendObjectiveGroup(List<string> lines, string header, List<CampaignObjective> group, string prefix)
        {
            if (group.Count == 0)
                return;

            if (lines.Count > 0)
                lines.Add("");

            if (!string.IsNullOrEmpty(header))
                lines.Add("<b>" + LocalizeObjectiveText(header) + "</b>");

            foreach (CampaignObjective objective in group)
            {
                // Falls back to the id when no title is set.
                string objectiveTitle = string.IsNullOrEmpty(objective.title) ? objective.id : objective.title;
                string stateMarker = string.IsNullOrEmpty(prefix) ? "" : prefix + " ";
                lines.Add("- " + stateMarker + LocalizeObjectiveText(objectiveTitle));

                // Descriptions are shown only for active objectives, so locked and completed
                // entries show just their titles.
                if (!string.IsNullOrWhiteSpace(objective.description) && objective.available && !objective.complete)
                {
                    lines.Add($"  <size={descriptionSizePercent}%>{LocalizeObjectiveText(objective.description)}</size>");
                }
            }
        }

        /// <summary>
        /// Attempts localization twice. First the trimmed text is passed through SmartString, and
        /// any changed result is taken as localized. If nothing changed, whitespace-normalized text
        /// is tried. When neither attempt changes the text, the trimmed original is returned.
        /// </summary>
        static string LocalizeObjectiveText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            string normalized = text.Trim();
            // The text itself acts as the lookup input, and a result identical to the input is
            // read as "no translation found".
            string localized = new SmartString(normalized, throwExceptionOnFail: false).ToString(processRules: false);
            if (localized != normalized)
                return localized;

            // When normalization changes nothing, a second attempt would give the same result, so
            // the first result is returned.
            string extracted = NormalizeExtractedText(normalized);
            if (extracted == normalized)
                return localized;

            string extractedLocalized = new SmartString(extracted, throwExceptionOnFail: false).ToString(processRules: false);
            // Falls back to the original trimmed text, not the normalized form, so authored
            // formatting is kept when neither form translates.
            return extractedLocalized == extracted ? normalized : extractedLocalized;
        }

        /// <summary>
        /// Converts CRLF to LF, strips spaces and tabs after each newline, collapses runs of
        /// newlines into one, and trims. For example, "Line1\r\n    Line2\n\n\nLine3" becomes
        /// "Line1\nLine2\nLine3".
        /// </summary>
        static string NormalizeExtractedText(string text)
        {
            string normalized = System.Text.RegularExpressions.Regex.Replace(
                text.Replace("\r\n", "\n"),
                @"\n[ \t]+",
                "\n");

            // Collapses blank lines: two or more consecutive newlines become a single newline.
            return System.Text.RegularExpressions.Regex.Replace(normalized, @"(\n){2,}", "\n").Trim();
        }
    }
}
