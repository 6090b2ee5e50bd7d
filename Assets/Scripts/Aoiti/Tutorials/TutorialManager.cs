using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using PrivaDex;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using UltEvents;
using Aoiti.Debugging;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using Aoiti.Tutorials;
using CoreExtentions;
using EasyButtons;

namespace Aoiti.Tutorials
{
    /// <summary>
    /// One component per tutorial, identified by its GameObject name. That name is used both for
    /// launch selection against ACTIVETUTORIALNAME and for the PlayerPrefs counter key.
    /// </summary>
    public class TutorialManager : MonoBehaviour
    {
        public TextMeshProUGUI tutorialText;
        public Button nextButton;
        /// <summary>
        /// Hidden as a group by DisableAllWindows, and also when the tutorial is switched off while
        /// another component keeps the GameObject alive.
        /// </summary>
        public GameObject[] windows;

        /// <summary>
        /// The single pointer shared by all Follow* methods. Each call overwrites its position,
        /// size and active state, so only the last call in a frame counts.
        /// </summary>
        public RectTransform indicatorArrow;
        /// <summary>
        /// Size given to the arrow when it points at a map cell or world object, which have no rect
        /// of their own; UI targets take their rect size instead.
        /// </summary>
        public Vector2 indicatorSize = new Vector2(20.0f, 20.0f);
        /// <summary>
        /// Compared against gameObject.name in ShouldStartForCurrentLaunch, so only the instance
        /// whose name matches is allowed to run.
        /// </summary>
        public static string ACTIVETUTORIALNAME;
        public bool startActive;
        /// <summary>
        /// Per-frame latch: Follow* methods set it when they place the arrow. After each frame the
        /// coroutine hides the arrow if nothing set it, then clears the latch.
        /// </summary>
        public bool markIndicatorForEnabling;
        public Canvas mainCanvas;
        public Book_Manager bookManager;
        public FollowSelectedRegiment selectionFollower;
        public Image tutorialLadyPortrait;
        public Toggle tutorialToggle;

        public AudioSource audioSource;

        /// <summary>
        /// Handle of the running AsyncTutorial coroutine. Start and StartTutorial both check it, so
        /// a second coroutine is not launched on top of the first.
        /// </summary>
        private Coroutine tutorialRoutine;

        public enum TutorialLaunchMode
        {
            NewGame,
            Tutorial,
            LoadGame
        }

        /// <summary>
        /// Read in Awake to decide whether this tutorial stays active; LoadGame always switches it
        /// off there.
        /// </summary>
        public static TutorialLaunchMode LAUNCHMODE = TutorialLaunchMode.NewGame;

        //Steps

        public TutorialStep[] tutorialSteps = new TutorialStep[0];

        /// <summary>
        /// Inspector-authored data for one step, read by tutorialStepIdx. At runtime only the
        /// complete flag changes, apart from PrintTutorialTexts trimming the text.
        /// </summary>
        [Serializable]
        public class TutorialStep
        {
            /// <summary>
            /// Chooses which component GetComponent looks for on the step's selectOnStart or
            /// cameraFocusOnStart object; None skips that setup.
            /// </summary>
            public enum focus
            {
                None,
                Town,
                Regiment
            }

            [MultilineAttribute(8)]
            public string text;

            /// <summary>
            /// Set by NextTutorialStep and cleared by Awake and PrevTutorialStep. It is saved and
            /// restored through GetCompletedSteps and RestoreCompletedSteps.
            /// </summary>
            public bool complete;
            
            /// <summary>
            /// Shows the next button while this step is current; otherwise the button is hidden on
            /// every frame of the step.
            /// </summary>
            public bool isSkippable;
            
            /// <summary>
            /// Enables selectionFollower when the step starts and disables it for steps without the
            /// flag.
            /// </summary>
            public bool followSelected;

            public bool closeBookOnStart;

            public focus selection = focus.None;
            /// <summary>
            /// Must be assigned whenever selection is not None, because GetComponent is called on
            /// it and the result is assigned to the selection directly.
            /// </summary>
            public GameObject selectOnStart;
            
            public focus cameraTarget = focus.None;
            /// <summary>
            /// Passed through GetComponent to SetCameraPos when cameraTarget is not None; a
            /// Regiment without a flag pole leaves the camera where it is.
            /// </summary>
            public GameObject cameraFocusOnStart;

            /// <summary>
            /// Invoked on every frame while the step is current. Its listeners do the checks and
            /// pointer updates and end the step by calling an EndStep method.
            /// </summary>
            public UltEvent passFunction;
            /// <summary>
            /// Invoked once when the step first becomes current, before the selection, follower,
            /// book and camera setup.
            /// </summary>
            public UltEvent startAction;

            /// <summary>
            /// Played by playSound when this step becomes current.
            /// </summary>
            [RecordButton("Assets/Tutorials/Audio", "step_", 300, 44100, true, true, "text")]
            public AudioClip audio;
        }

        //Debugging
        [ContextMenu("Print Texts")]
        void PrintTutorialTexts()
        {
            // Builds one log message from all step texts, with a dashed separator after each.
            string texts = "";
            for (int i = 0; i < tutorialSteps.Length; i++)
            {
                // Trims the stored text itself, so running this helper also rewrites each step's
                // text.
                tutorialSteps[i].text = tutorialSteps[i].text.TrimEnd();
                texts += (SmartString) tutorialSteps[i].text;
                texts += "\n------------------------------\n";
            }
            
            Debug.Log(texts);
        }

        void Awake()
        {
            // A tutorial not chosen for this launch is switched off here, before Start could
            // launch its coroutine.
            if (!ShouldStartForCurrentLaunch())
            {
                DisableTutorialOnly();
            }

            // Completion flags are serialized step data, so they are reset on every load; a saved
            // game puts them back later through RestoreCompletedSteps.
            foreach (var step in tutorialSteps)
                step.complete = false;
            
            tutorialStepIdx = 0;
        }

        bool ShouldStartForCurrentLaunch()
        {
            // Loaded games never start a tutorial here; StartRestoredTutorial enables one again
            // through StartTutorial.
            if (LAUNCHMODE == TutorialLaunchMode.LoadGame)
                return false;

            // For a new game, both conditions must hold. For example, with the name matching but
            // NewGameSetup.START_NEW_GAME true, this returns false.
            if (LAUNCHMODE == TutorialLaunchMode.NewGame)
                return !NewGameSetup.START_NEW_GAME && ACTIVETUTORIALNAME == gameObject.name;

            // Tutorial mode needs only the name match.
            return ACTIVETUTORIALNAME == gameObject.name;
        }

        /// <summary>
        /// Controls whether OnEnable and OnDisable bind tutorialToggle to ShowHideTutorial; when
        /// false, tutorialToggle is never touched.
        /// </summary>
        public bool isLadyToggleable = true;
        /// <summary>
        /// Tracks whether the tutorial's children are showing. NextTutorialStep reads it to bring
        /// the panel back when a step advances while hidden.
        /// </summary>
        bool tutorialVisible = true;

        public void ShowHideTutorial(bool show, bool includeTutorialLady = false)
        {
            if (!gameObject.activeSelf)
                return;

            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.SetActive(show);
            }

            tutorialVisible = show;
            
            // The portrait is touched only when includeTutorialLady is true, which is how
            // NextTutorialStep restores both panel and portrait together.
            if (includeTutorialLady)
                tutorialLadyPortrait.enabled = show;
        }
        
        public void ShowHideTutorial(bool show)
        {
            if (!gameObject.activeSelf)
                return;

            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                child.gameObject.SetActive(!child.gameObject.activeSelf);
                tutorialVisible = child.gameObject.activeSelf;
            }
        }

        public bool CHAINED_TASK_OpenBook(Book book, bool IndicatorFollow)
        {
            // CHAINED_TASK_ methods share one pattern: called every frame, they return false while
            // a prerequisite is missing and point the arrow at what the player must do next. This
            // one returns false while the manager is closed or this book's object is inactive, and
            // true once the book shows.
            if (!bookManager.opened || !book.gameObject.activeSelf)
            {
                if (IndicatorFollow)
                {
                    // Finds this book's button by comparing GameObjects in buttonToBook. First
                    // throws when the book has no entry, so every book used here needs one.
                    var bookButton =
                        bookManager.buttonToBook.First(x => x.Value.gameObject == book.gameObject).Key;

                    // The arrow targets the button's parent RectTransform, so it is sized to the
                    // whole parent rather than the button alone.
                    FollowObject((RectTransform) bookButton.transform.parent);
                }
                    

                return false;
            }

            return true;
        }

        public bool CHAINED_TASK_Selection(Regiment regiment, bool CameraFocus, bool IndicatorFollow)
        {
            // A destroyed regiment makes the step impossible to finish, so this logs a console
            // line on every frame it is checked and keeps returning false.
            if (regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            // The book must be closed before the map target is pointed at. CHAINED_TASK_CloseBook
            // moves the arrow to the close button, and the selection is not checked this frame.
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }

            if (IndicatorFollow)
            {
                FollowObject(regiment);
            }

            return regiment == TestMoveArmy.main.selectedRegiment;
        }
        
        public bool CHAINED_TASK_Selection(Town town, bool CameraFocus, bool IndicatorFollow)
        {
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }

            if (IndicatorFollow)
            {
                FollowObject(town);
            }

            // Same as the regiment overload, but it compares against the selected town and has no
            // destroyed check.
            return town == TestMoveArmy.main.selectedTown;
        }

        public bool CHAINED_TASK_Move(Regiment regiment, int x, int y, bool CameraFocus, bool IndicatorFollow)
        {
            if (regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }

            // Map cells are addressed with z = 0 throughout this class; for example, x = 4 and y =
            // 7 become (4, 7, 0).
            var vec3Int = new Vector3Int(x, y, 0);
            // Until the regiment is selected, the arrow points at the regiment itself and its
            // position is not checked.
            if (regiment != TestMoveArmy.main.selectedRegiment)
            {
                CHAINED_TASK_Selection(regiment, CameraFocus, IndicatorFollow);

                return false;
            }
            else
            {
                if (IndicatorFollow)
                {
                    FollowTile(vec3Int);
                }

                // Completes only when the regiment stands on the target cell while selected; a
                // deselected regiment already at the cell still returns false.
                return regiment.locatedCell == vec3Int;
            }
        }

        public bool CHAINED_TASK_CloseBook()
        {
            // Returns true as soon as the manager reports closed; otherwise the arrow goes to the
            // close button and false is returned.
            if (bookManager.opened)
            {
                FollowObject(bookManager.closeButtonTransform);
                return false;
            }

            return true;
        }

        public bool CHAINED_TASK_BuildAt(Regiment regiment, int x, int y, ActionAbility buildAbility, improvementTileBase improvement, bool CameraFocus, bool IndicatorFollow)
        {
            if (regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }

            var vec3Int = new Vector3Int(x, y, 0);
            // The build is guided in three stages: select the regiment, move it to the cell, then
            // press the action button carrying buildAbility.
            if (regiment && regiment != TestMoveArmy.main.selectedRegiment)
            {
                CHAINED_TASK_Selection(regiment, CameraFocus, IndicatorFollow);
                return false;
            }
            else
            {
                // Before the regiment reaches the cell, the arrow marks the cell. Once the
                // regiment is there, the arrow marks the matching ActionButton if one exists.
                if (regiment.locatedCell != vec3Int)
                {
                    if (IndicatorFollow)
                    {
                        FollowTile(vec3Int);
                    }
                }
                else
                {
                    // FindObjectsOfType returns only active objects, so the button is found only
                    // while it is active in the scene.
                    if (FindObjectsOfType<ActionButton>().FirstOrNot(
                        a => a.ability == buildAbility,
                        out ActionButton BuildButton))
                    {
                        FollowObject((RectTransform) BuildButton.transform);
                    }
                }

                // Completes when the improvement tile at the cell equals the requested one. This
                // is checked on every frame the regiment is selected, whichever stage the arrow is
                // at.
                return Map.main.GetImprovementTile(vec3Int) == improvement;
            }
        }
        
        public bool CHAINED_TASK_BuildRoadAt(Regiment regiment, int x, int y, ActionAbility buildAbility, roadTile roadTile, bool CameraFocus, bool IndicatorFollow)
        {
            if (regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }

            var vec3Int = new Vector3Int(x, y, 0);
            // Same staged guidance as CHAINED_TASK_BuildAt, but completion compares the road tile
            // at the cell instead of the improvement.
            if (regiment && regiment != TestMoveArmy.main.selectedRegiment)
            {
                CHAINED_TASK_Selection(regiment, CameraFocus, IndicatorFollow);
                return false;
            }
            else
            {
                if (regiment.locatedCell != vec3Int)
                {
                    if (IndicatorFollow)
                    {
                        FollowTile(vec3Int);
                    }
                }
                else
                {
                    if (FindObjectsOfType<ActionButton>().FirstOrNot(
                        a => a.ability == buildAbility,
                        out ActionButton BuildButton))
                    {
                        FollowObject((RectTransform) BuildButton.transform);
                    }
                }

                return Map.main.GetRoadTile(vec3Int) == roadTile;
            }
        }

        public bool CHAINED_TASK_ActionAt(Regiment regiment, int x, int y, ActionAbility ability, GraphicRaycaster raycaster, bool IndicatorFollow)
        {
            if (regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            var vec3Int = new Vector3Int(x, y, 0);
            if (bookManager.opened)
            {
                CHAINED_TASK_CloseBook();
                return false;
            }
            else
            {
                // Selection guidance here is called with CameraFocus false, and this frame still
                // ends by returning false.
                if (regiment && regiment != TestMoveArmy.main.selectedRegiment)
                {
                    CHAINED_TASK_Selection(regiment, false, IndicatorFollow);
                }
                else if (regiment.locatedCell != vec3Int)
                {
                    if (IndicatorFollow)
                    {
                        FollowTile(vec3Int);
                    }
                }
                else
                {
                    if (FindObjectsOfType<ActionButton>().FirstOrNot(
                        a => a.ability == ability,
                        out ActionButton BuildButton))
                    {
                        if (IndicatorFollow)
                        {
                            FollowObject((RectTransform) BuildButton.transform);
                        }

                        // This task has no map goal: it completes only while the ability's button
                        // is interactable, reports being pressed, and the left mouse button is
                        // held.
                        return BuildButton.button.interactable && BuildButton.isPressed && Input.GetMouseButton(0);
                    }
                }
            }

            // Every path other than the held button ends here with false, including when no button
            // carries the ability.
            return false;
        }

        /// <summary>
        /// Compares the exact tile asset at (x, y, 0) of the given tilemap; an empty cell matches
        /// only a null tileBase.
        /// </summary>
        public bool IsTileSet(UnityEngine.Tilemaps.Tilemap tilemap, int x, int y, UnityEngine.Tilemaps.TileBase tileBase)
        {
            return tilemap.GetTile(new Vector3Int(x, y, 0)) == tileBase;
        }
        
        /// <summary>
        /// Reads the resource through the faction's perceptedMap, whereas the overload below asks
        /// the map without one.
        /// </summary>
        public bool HasResourceAt(int x, int y, ResourceType res, Faction factionPerception)
        {
            return Map.main.GetResourceAt(new Vector3Int(x, y, 0), factionPerception.perceptedMap) == res;
        }
        
        public bool HasResourceAt(int x, int y, ResourceType res)
        {
            return Map.main.GetResourceAt(new Vector3Int(x, y, 0)) == res;
        }

        /// <summary>
        /// x is clamped to the container position plus or minus one rect width times the canvas
        /// scale factor. For example, position 500, width 200 and scale 1.5 give the range 200 to
        /// 800. y runs from one scaled height below the position up to the position plus
        /// rect.bottom.
        /// </summary>
        public Vector2 ScrollContainer(Vector2 t, RectTransform scrollParent)
        {
            return new Vector2(Mathf.Clamp(t.x, scrollParent.position.x - (scrollParent.rect.width * mainCanvas.scaleFactor), scrollParent.position.x + (scrollParent.rect.width * mainCanvas.scaleFactor)),
                Mathf.Clamp(t.y, scrollParent.position.y - (scrollParent.rect.height * mainCanvas.scaleFactor),
                    scrollParent.rect.bottom + scrollParent.position.y));
        }
        
        /// <summary>
        /// Clamps to the main camera's pixel rectangle, so an off-screen target leaves the arrow at
        /// the edge. For example, (-15, 500) on a 1920 by 1080 camera becomes (0, 500).
        /// </summary>
        public Vector2 ScreenContainer(Vector2 t)
        {
            var cam = Camera.main;
            return new Vector2(Mathf.Clamp(t.x, 0.0f, cam.pixelWidth),
                Mathf.Clamp(t.y, 0.0f, cam.pixelHeight));
        }

        public void FollowResourceInfoUI(Book_WarehouseUI warehouseUI, ResourceType resType)
        {
            if(warehouseUI.GetComponentsInChildren<ResourceInfoUI>().FirstOrNot(
                x => x.resourceType == resType,
                out ResourceInfoUI infoUI))
            {
                var transform = (RectTransform) infoUI.transform;
                // The arrow is shown only when the row itself is active, and the latch mirrors
                // that, so a hidden row lets the arrow be hidden after the frame.
                indicatorArrow.gameObject.SetActive(transform.gameObject.activeSelf);
                markIndicatorForEnabling = transform.gameObject.activeSelf;
                // The row's grandparent RectTransform is the box the position is clamped to.
                indicatorArrow.position = ScrollContainer(transform.position, transform.parent.parent.transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }
        
        /// <summary>
        /// Searches the whole scene, so when several harvest rows show the same resource, the first
        /// one returned is used; the overload below narrows the search to one town's UI.
        /// </summary>
        public void FollowHarvestInfoUI(ResourceType resType)
        {
            if(FindObjectsOfType<Book_HarvestUI>().FirstOrNot(
                x => x.resourceType == resType,
                out Book_HarvestUI harvestUI))
            {
                var transform = (RectTransform) harvestUI.transform;
                indicatorArrow.gameObject.SetActive(transform.gameObject.activeSelf);
                markIndicatorForEnabling = transform.gameObject.activeSelf;
                indicatorArrow.position = ScrollContainer(transform.position, transform.parent.parent.transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }
        
        public void FollowHarvestInfoUI(ResourceType resType, Town town)
        {
            if(FindObjectsOfType<Book_TownUI>().FirstOrNot(
                x => x.town == town,
                out Book_TownUI book_townUI))
            {
                if(book_townUI.GetComponentsInChildren<Book_HarvestUI>().FirstOrNot(
                    x => x.resourceType == resType,
                    out Book_HarvestUI harvestUI))
                {
                    var transform = (RectTransform) harvestUI.transform;
                    indicatorArrow.gameObject.SetActive(transform.gameObject.activeSelf);
                    markIndicatorForEnabling = transform.gameObject.activeSelf;
                    indicatorArrow.position = ScrollContainer(transform.position, transform.parent.parent.transform as RectTransform);
                    indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
                }
            }
        }
        
        public void CHAINED_TASK_FollowTownView(Book book, bool IndicatorFollow)
        {
            // These view followers return nothing. While the book is not active, they only guide
            // the player to open it and stop for this frame.
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var townView = book.gameObject.GetComponentInChildren<Book_TownView>();
            if (townView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) townView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowTownUI(Book book, Town town, bool upButton, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            if(book.gameObject.GetComponentsInChildren<Book_TownUI>().FirstOrNot(
                tui => tui.town == town,
                out var book_townUI))
            {
                if (IndicatorFollow)
                {
                    // upButton chooses the row's logistic upgrade button instead of the whole town
                    // row.
                    if (upButton)
                        FollowObject((RectTransform) book_townUI.upgradeLogisticLevelButton.transform);
                    else
                        FollowObject((RectTransform) book_townUI.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowWarehouseView(Book book, bool IndicatorFollow)
        {
            // Checks activeInHierarchy rather than isActiveAndEnabled, so a book whose object is
            // active but whose Book component is disabled counts as open here.
            if (!book.gameObject.activeInHierarchy)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var warehouseView = book.gameObject.GetComponentInChildren<Book_WarehouseUI>();
            if (warehouseView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) warehouseView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowRecruitmentsView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var recruitmentsView = book.gameObject.GetComponentInChildren<Book_RecruitmentsView>();
            if (recruitmentsView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) recruitmentsView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowTownRecruitsView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var townRecruitsView = book.gameObject.GetComponentInChildren<Book_TownRecruitsView>();
            if (townRecruitsView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) townRecruitsView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowTownRecruitsUI(Book book, Town town, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            if(book.gameObject.GetComponentsInChildren<Book_TownRecruitsUI>().FirstOrNot(
                x => x.town == town,
                out var recruitsUI))
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) recruitsUI.transform);
                }
            }
        }
        
        public void CHAINED_TASK_RoutesView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var routesView = book.gameObject.GetComponentInChildren<Book_RoutesView>();
            if (routesView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) routesView.transform);
                }
            }
        }
        
        /// <summary>
        /// Points at any given RectTransform once the book is open; a missing target leaves the
        /// arrow as it was.
        /// </summary>
        public void CHAINED_TASK_RectTransform(Book book, RectTransform target, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            if (target)
            {
                if (IndicatorFollow)
                {
                    FollowObject(target);
                }
            }
        }
        
        public void CHAINED_TASK_RouteDetailView(Book book, bool IndicatorFollow, Recruit merchant)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            // Needs the detail view to exist, and points only when the routes list has a row for
            // merchant.
            var routeDetailView = book.gameObject.GetComponentInChildren<Book_RouteDetailView>();
            var routesView = book.gameObject.GetComponentInChildren<Book_RoutesView>();
            if (!routeDetailView)
                return;

            if (routesView != null && routesView.routeUIs.FirstOrNot(
                x => x.merchant == merchant,
                out var routesUI))
            {
                // Until merchant is the selected route, the arrow marks its row; after that, it
                // marks the detail view.
                if (routesView.selectedMerchant != merchant)
                {
                    if (IndicatorFollow)
                    {
                        FollowObject((RectTransform) routesUI.transform);
                    }
                }
                else
                {
                    if (IndicatorFollow)
                    {
                    FollowObject((RectTransform) routeDetailView.transform);
                    }
                }
            }
        }
        
        public void CHAINED_TASK_FollowRecruitsView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var recruitsView = book.gameObject.GetComponentInChildren<Book_RecruitView>();
            if (recruitsView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) recruitsView.transform);
                }
            }
        }

        public bool IsBookShowingHalf(Book_Manager book_manager)
        {
            return book_manager.showHalf;
        }

        public void ChangeImprovement(int x, int y, improvementTileBase tile)
        {
            Map.main.AddImprovement(new Vector3Int(x, y, 0), tile);
        }

        public void CHAINED_TAST_FollowSeediaryCluesView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var seediaryCluesView = book.gameObject.GetComponentInChildren<Book_SeediaryCluesView>();
            if (seediaryCluesView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) seediaryCluesView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowAssemblyView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var assemblyView = book.gameObject.GetComponentInChildren<AssemblePartyWindow>();
            if (assemblyView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) assemblyView.transform);
                }
            }
        }
        
        public void CHAINED_TASK_FollowCitizenUI(RecruitType recruitType, Town town, bool followSelectToggle)
        {
            // Checks Book_Manager.main rather than bookManager. An active book is hidden and
            // nothing else happens this frame, so the town is pointed at on a later frame.
            if (Book_Manager.main.isActiveAndEnabled)
            {
                Book_Manager.main.HideBook();
                return;
            }
            else if (TestMoveArmy.main.selectedTown != town)
            {
                FollowObject(town);
            }
            else
            {
                // With the town selected, the arrow goes to the citizen row for recruitType, or to
                // that row's assemble toggle when followSelectToggle is true.
                FollowCitizenRecruitUI(recruitType, followSelectToggle);
            }
        }
        
        public void CHAINED_TASK_ResourceTraderFactionView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var resTraderView = book.gameObject.GetComponentInChildren<Book_ResourceTraderFactionsView>();
            if (resTraderView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) resTraderView.transform);
                }
            }
        }
        
        /// <summary>
        /// Narrows to the trader row for resType; without that row, the arrow keeps its previous
        /// placement.
        /// </summary>
        public void CHAINED_TASK_ResourceTraderFactionView(ResourceType resType, Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var resTraderView = book.gameObject.GetComponentInChildren<Book_ResourceTraderFactionsView>();
            if (resTraderView && resTraderView.gameObject.GetComponentsInChildren<Book_ResourceTraderFactionsUI>().
                FirstOrNot(x => x.resourceType == resType, out Book_ResourceTraderFactionsUI UI))
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) UI.transform);
                }
            }
        }

        public void CHAINED_TASK_FollowProductionsView(Book book, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            var productionView = book.gameObject.GetComponentInChildren<Book_ProductionsView>();
            if (productionView)
            {
                if (IndicatorFollow)
                {
                    FollowObject((RectTransform) productionView.transform);
                }
            }
        }

        public void CHAINED_TASK_InBookFollowResourceInfoUI(Book book, ResourceType resource, bool IndicatorFollow)
        {
            if (!book.isActiveAndEnabled)
            {
                CHAINED_TASK_OpenBook(book, IndicatorFollow);
                return;
            }

            // Includes inactive children in the search, then keeps only rows active in the
            // hierarchy, taking the first one for the resource.
            var resView = book.gameObject.GetComponentsInChildren<ResourceInfoUI>(true).
                FirstOrDefault(x => x.resourceType == resource && x.gameObject.activeInHierarchy);
            if (resView && IndicatorFollow)
            {
                FollowObject((RectTransform) resView.transform);
            }
        }
        
        public bool IsShowingSprite(Sprite sprite, Image image)
        {
            return image.sprite == sprite;
        }
        
        /// <summary>
        /// Typed overloads accept a view component, ignore it when missing or destroyed through
        /// Unity's bool conversion, and forward its RectTransform.
        /// </summary>
        public void FollowObject(Book_RecruitView recruitView)
        {
            if (recruitView)
                FollowObject((RectTransform) recruitView.transform);
        }
        
        public void FollowObject(Book_RecruitmentsView recruitmentView)
        {
            if (recruitmentView)
                FollowObject((RectTransform) recruitmentView.transform);
        }
        
        public void FollowObject(Book_TownRecruitsView recruitmentView)
        {
            if (recruitmentView)
                FollowObject((RectTransform) recruitmentView.transform);
        }
        
        public void FollowObject(Book_WarehouseUI warehouseView)
        {
            if (warehouseView)
                FollowObject((RectTransform) warehouseView.transform);
        }

        /// <summary>
        /// Selects the last Town found under TownsManager in hierarchy order; Last throws when
        /// there are no towns.
        /// </summary>
        public void SelectLastTown()
        {
            TestMoveArmy.main.selectedTown = TownsManager.main.GetComponentsInChildren<Town>().Last();
        }

        public void FollowTextMeshProUGUIIsText(string name)
        {
            // The argument is converted through SmartString before matching, so the search uses
            // the converted string rather than the raw name.
            SmartString smartString = (SmartString) name;
            name = smartString.ToString(false);
            // Picks the first active TextMeshProUGUI whose text equals that string exactly.
            var text = FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(x => 
                x.text == name && x.gameObject.activeInHierarchy);
            if (text)
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                // The text's position is used as a screen position without camera conversion, and
                // the arrow takes the size of the text's parent.
                indicatorArrow.position = ScreenContainer(text.transform.position);
                indicatorArrow.sizeDelta = (text.transform.parent as RectTransform).sizeDelta;
            }
        }

        /// <summary>
        /// Same as the exact-text search, but any active text containing the string matches, so a
        /// short string can hit an unrelated label first.
        /// </summary>
        public void FollowTextMeshProUGUIContainingText(string name)
        {
            SmartString smartString = (SmartString) name;
            name = smartString.ToString(false);
            var text = FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(x => 
                x.text.Contains(name) && x.gameObject.activeInHierarchy);
            if (text)
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                indicatorArrow.position = ScreenContainer(text.transform.position);
                indicatorArrow.sizeDelta = (text.transform.parent as RectTransform).sizeDelta;
            }
        }
        
        public void FollowImageContainingSprite(Sprite sprite)
        {
            var image = FindObjectsOfType<Image>().Where(t => 
                t.gameObject.activeInHierarchy)
                .FirstOrDefault(x => 
                    x.sprite == sprite &&
                    x.gameObject.activeInHierarchy);
            if (image)
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                // The image's world position goes through WorldToScreenPoint, unlike the InUI
                // variants, and the arrow gets the fixed indicatorSize.
                indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(image.transform.position));
                indicatorArrow.sizeDelta = indicatorSize;
            }
        }
        
        public void FollowImageContainingSprite(Sprite sprite, Transform parent)
        {
            // A null parent yields a null image through ?., which leaves the arrow untouched.
            var image = parent?.GetComponentsInChildren<Image>().Where(t => 
                    t.gameObject.activeInHierarchy)
                .FirstOrDefault(x => 
                    x.sprite == sprite &&
                    x.gameObject.activeInHierarchy);
            if (image)
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(image.transform.position));
                indicatorArrow.sizeDelta = indicatorSize;
            }
        }
        
        public void FollowImageInUIContainingSprite(Sprite sprite)
        {
            // Reverse makes the last matching Image in the returned array win instead of the
            // first.
            var image = FindObjectsOfType<Image>().Reverse()
                .FirstOrDefault(x => 
                    x.sprite == sprite &&
                    x.gameObject.activeInHierarchy);
            if (image)
            {
                // Treats the image's position as a screen position directly and sizes the arrow to
                // the image's sizeDelta.
                indicatorArrow.position = ScreenContainer(image.transform.position);
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                indicatorArrow.sizeDelta = (image.transform as RectTransform).sizeDelta;
            }
        }
        
        public void FollowImageInUIContainingSprite(Sprite sprite, RectTransform parent)
        {
            var image = parent?.GetComponentsInChildren<Image>()
                .FirstOrDefault(x => 
                    x.sprite == sprite &&
                    x.gameObject.activeInHierarchy);
            if (image)
            {
                indicatorArrow.position = ScreenContainer(image.transform.position);
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                indicatorArrow.sizeDelta = (image.transform as RectTransform).sizeDelta;
            }
        }

        /// <summary>
        /// Converts the cell to world space with CellToWorld, then to screen space, and clamps it
        /// to the screen. The arrow is always shown, at the screen edge when the cell is off
        /// camera.
        /// </summary>
        public void FollowTile(int x, int y)
        {
            indicatorArrow.gameObject.SetActive(true);
            markIndicatorForEnabling = true;
            indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(new Vector3Int(x, y, 0))));
            indicatorArrow.sizeDelta = indicatorSize;
        }

        /// <summary>
        /// Drops the cell's z and uses 0, matching the int overload.
        /// </summary>
        public void FollowTile(Vector3Int cell)
        {
            indicatorArrow.gameObject.SetActive(true);
            markIndicatorForEnabling = true;
            indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(new Vector3Int(cell.x, cell.y, 0))));
            indicatorArrow.sizeDelta = indicatorSize;
        }
        
        public void FollowObject(Transform transform)
        {
            if (transform == null)
                return;
            
            // For world objects, the arrow's visibility follows the target's activeSelf, so an
            // inactive target also leaves the latch unset and the arrow hidden after the frame.
            indicatorArrow.gameObject.SetActive(transform.gameObject.activeSelf);
            markIndicatorForEnabling = transform.gameObject.activeSelf;
            indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(transform.position));
            indicatorArrow.sizeDelta = indicatorSize;
        }
        
        public void FollowObject(RectTransform transform)
        {
            if (transform == null)
                return;
            
            indicatorArrow.gameObject.SetActive(transform.gameObject.activeSelf);
            markIndicatorForEnabling = transform.gameObject.activeSelf;
            // For UI elements, the position is used without camera conversion and the arrow takes
            // the element's rect size; for example, a 120 by 40 button gives a 120 by 40 arrow.
            indicatorArrow.position = ScreenContainer(transform.position);
            indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
        }
        
        public void FollowObject(Town town)
        {
            // Towns flagged markedForDestruction are skipped, leaving the arrow as it was.
            // Otherwise the arrow is placed on the town's cell rather than its transform.
            if (town == null || town.markedForDestruction)
                return;
            
            indicatorArrow.gameObject.SetActive(true);
            markIndicatorForEnabling = true;
            indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(town.locatedCell)));
            indicatorArrow.sizeDelta = indicatorSize;
        }
        
        /// <summary>
        /// Uses the regiment's cell rather than its transform, so the arrow sits on the cell the
        /// regiment occupies.
        /// </summary>
        public void FollowObject(Regiment regiment)
        {
            if (regiment == null || regiment.IsDestroyed())
                return;
            
            indicatorArrow.gameObject.SetActive(true);
            markIndicatorForEnabling = true;
            indicatorArrow.position = ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(regiment.locatedCell)));
            indicatorArrow.sizeDelta = indicatorSize;
        }

        /// <summary>
        /// Points at the first active ActionButton carrying this ability; nothing happens when none
        /// is found.
        /// </summary>
        public void FollowActionAbility(ActionAbility ability)
        {
            if (FindObjectsOfType<ActionButton>().FirstOrNot(
                x => x.ability == ability,
                out ActionButton foundButton))
            {
                FollowObject((RectTransform) foundButton.transform);
            }
        }

        public bool CHAINED_TASK_Upgrade(Regiment regiment, ActionAbility actionAbility, ModalWindow modalWindow, Trait upgradeTrait, bool CameraFocus, bool IndicatorFollow)
        {
            if (regiment == null || regiment.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return false;
            }
            
            // Guidance proceeds only once the regiment is selected. With the modal closed, the
            // arrow marks the ability button; with it open, it marks the text showing the trait's
            // name.
            if(CHAINED_TASK_Selection(regiment, CameraFocus, IndicatorFollow))
            {
                if (!modalWindow.gameObject.activeInHierarchy)
                    FollowActionAbility(actionAbility);
                else
                {
                    FollowTextMeshProUGUIIsText(upgradeTrait.name);
                }
            }

            // Completion depends only on whether any recruit in the regiment now has the trait,
            // not on the selection or the modal.
            return HasRecruitWithTrait(regiment, upgradeTrait);
        }

        public bool hasSurveyed(Faction faction, int x, int y)
        {
            if (faction == null)
                return false;
            
            var key = new Vector3Int(x, y, 0);
            // A cell counts as surveyed when its key is present in the faction's
            // visibleResourceMap, whatever value is stored.
            return faction.perceptedMap.visibleResourceMap.ContainsKey(key);
        }
        
        public bool FactionOwns(Faction faction, Town town)
            => faction != null && town != null &&  town.ownerFaction == faction;
        
        /// <summary>
        /// A null faction gives false even when the cell has no owner.
        /// </summary>
        public bool FactionOwns(Faction faction, int cell_x, int cell_y)
            => faction != null && faction == Map.main.GetCellOwnerFaction(new Vector3Int(cell_x,cell_y,0));

        public void FollowProduction(Production production, bool FollowUpButtonOnly)
        {
            // FindObjectsByType with inactive objects excluded and InstanceID sorting returns
            // matches in a fixed order, so the same row wins on each frame when several match.
            if (FindObjectsByType<ProductionInfoUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.production == production,
                out ProductionInfoUI info))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) info.transform;
                
                // FollowUpButtonOnly swaps the target to the row's up button, but the clamping box
                // is still the row's grandparent.
                if (FollowUpButtonOnly)
                {
                    transform = (RectTransform) info.upButton.transform;
                }
                
                indicatorArrow.position = ScrollContainer(transform.transform.position, (info.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }
        
        public bool IsSelectedInTownRecruitsView(Town town)
            => Book_TownRecruitsView.selectedTown == town;
        
        public void FollowRecruitment(Recruitment recruitment, bool FollowUpButtonOnly)
        {
            if (FindObjectsByType<Book_RecruitmentUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.recruitment == recruitment,
                out Book_RecruitmentUI UI))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) UI.transform;
                
                if (FollowUpButtonOnly)
                {
                    transform = (RectTransform) UI.upButton.transform;
                }
                
                indicatorArrow.position = ScrollContainer(transform.transform.position, (UI.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }
        
        /// <summary>
        /// Matches on the recruit's type, so the first row of that type is used when several
        /// recruits share it.
        /// </summary>
        public void FollowRecruitUI(RecruitType recType)
        {
            if (FindObjectsByType<Book_RecruitUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.recruit.type == recType,
                out Book_RecruitUI UI))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) UI.transform;
                
                indicatorArrow.position = ScrollContainer(transform.transform.position, (UI.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }
        
        public bool IsCitizenRecruitUIToggleOn(RecruitType recruitType, bool followToggle)
        {
            // Works both as a check and as a pointer. It returns the assemble toggle's state and,
            // when followToggle is set, also points at the toggle; a missing row returns false.
            if (FindObjectsByType<CitizenAnalysisUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.recruit.type == recruitType,
                out CitizenAnalysisUI citizenAnalysisUI))
            {
                RectTransform toggleTransform = (RectTransform) citizenAnalysisUI.AssembleToggle.transform;

                if (followToggle)
                {
                    indicatorArrow.gameObject.SetActive(true);
                    markIndicatorForEnabling = true;
                    indicatorArrow.position = ScrollContainer(toggleTransform.transform.position, (citizenAnalysisUI.transform.parent.parent).transform as RectTransform);
                    indicatorArrow.sizeDelta = new Vector2(toggleTransform.rect.width, toggleTransform.rect.height);
                }
                
                return citizenAnalysisUI.AssembleToggle.isOn;
            }
            return false;
        }

        public void FollowCitizenRecruitUI(RecruitType recruitType, bool followSelectButton)
        {
            if (FindObjectsByType<CitizenAnalysisUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.recruit.type == recruitType,
                out CitizenAnalysisUI citizenAnalysisUI))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) citizenAnalysisUI.transform;
                if (followSelectButton)
                {
                    transform = (RectTransform) citizenAnalysisUI.AssembleToggle.transform;
                }
                
                indicatorArrow.position = ScrollContainer(transform.transform.position, (citizenAnalysisUI.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }

        public void FollowTownUI(Town town, bool FollowUpButtonOnly)
        {
            if (FindObjectsByType<Book_TownUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                    x => x.town == town,
                    out Book_TownUI UI))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) UI.transform;

                if (FollowUpButtonOnly)
                {
                    transform = (RectTransform) UI.upgradeLogisticLevelButton.transform;
                }

                indicatorArrow.position = ScrollContainer(transform.transform.position,
                    (UI.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width,
                    transform.rect.height);
            }
        }

        public void FollowCapitalRecruitUI(RecruitType rectype)
        {
            if (FindObjectsByType<RecruitTypeInCapitalInfoUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrNot(
                x => x.recruitType == rectype,
                out RecruitTypeInCapitalInfoUI citizenAnalysisUI))
            {
                indicatorArrow.gameObject.SetActive(true);
                markIndicatorForEnabling = true;
                RectTransform transform = (RectTransform) citizenAnalysisUI.transform;
                
                indicatorArrow.position = ScrollContainer(transform.transform.position, (citizenAnalysisUI.transform.parent.parent).transform as RectTransform);
                indicatorArrow.sizeDelta = new Vector2(transform.rect.width, transform.rect.height);
            }
        }

        public bool IsSelected(Town town)
            => TestMoveArmy.main.selectedTown == town;
        
        public bool IsSelected(Regiment regiment)
            => TestMoveArmy.main.selectedRegiment == regiment;
        
        /// <summary>
        /// True when the selected regiment holds at least one recruit of the type; no selection
        /// gives false.
        /// </summary>
        public bool IsSelected(RecruitType recruitType)
        {
            if (!TestMoveArmy.main.selectedRegiment)
                return false;
            
            return TestMoveArmy.main.selectedRegiment.recruits.Any(x => x.type == recruitType);
        }
        
        /// <summary>
        /// Type and trait must be on the same recruit; one recruit of the type plus another with
        /// the trait does not count.
        /// </summary>
        public bool IsSelectedWithTrait(RecruitType recruitType, Trait trait)
        {
            if (!TestMoveArmy.main.selectedRegiment)
                return false;
            
            return TestMoveArmy.main.selectedRegiment.recruits.Any(x => x.type == recruitType && x.allTraits.Contains(trait));
        }

        /// <summary>
        /// Lets a negated check be passed into EndStep or its variants.
        /// </summary>
        public bool Not(bool condition)
            => !condition;
        
        public bool IsLanded(Regiment regiment)
            => Map.main.IsLand(regiment.locatedCell);
                
        public bool AreLinked(Regiment regimentA, Regiment regimentB)
            => regimentA.IsConnectedTo(regimentB);

        /// <summary>
        /// Compares only x and y, so the cell's z is ignored.
        /// </summary>
        public bool IsAt(Regiment regiment, int x, int y)
            => regiment.locatedCell.x == x && regiment.locatedCell.y == y;
        
        public bool IsAt(Regiment regiment, Town town)
            => regiment.locatedCell == town.locatedCell;
        
        /// <summary>
        /// True when the regiment's cell is in the set NeighboursAsSet returns for the town's cell.
        /// </summary>
        public bool IsNextTo(Regiment regiment, Town town)
            => town.locatedCell.NeighboursAsSet().Contains(regiment.locatedCell);
        
        public bool IsNextTo(Regiment regiment, Regiment originRegiment)
            => originRegiment.locatedCell.NeighboursAsSet().Contains(regiment.locatedCell);
        
        /// <summary>
        /// Uses strictly less than, so a regiment exactly on the separating longitude does not
        /// count as western.
        /// </summary>
        public bool IsInWesternHemisphere(Regiment regiment)
            => regiment.locatedCell.x < Map.main.hemisphereSeparatingLongitude;
        
        public bool IsOver(Regiment regiment, improvementTileBase improvement)
            => Map.main.GetImprovementTile(regiment.locatedCell) == improvement;
        
        public bool IsOver(Regiment regiment, Town town)
            => regiment.locatedCell == town.locatedCell;
        
        /// <summary>
        /// Searches every regiment of every party. It is true when a single regiment both holds a
        /// recruit of the type and stands on the improvement.
        /// </summary>
        public bool IsOver(Faction faction, RecruitType recruitType, improvementTileBase improvement)
            => faction.parties.Any(p => p.regiments.Any(r => r.recruits.Any(x => x.type == recruitType) && Map.main.GetImprovementTile(r.locatedCell) == improvement));
        
        /// <summary>
        /// The resource variant reads the resource through the faction's perceptedMap.
        /// </summary>
        public bool IsOver(Faction faction, RecruitType recruitType, ResourceType resource)
            => faction.parties.Any(p => p.regiments.Any(r => r.recruits.Any(x => x.type == recruitType) && Map.main.GetResourceAt(r.locatedCell, faction.perceptedMap) == resource));
        
        /// <summary>
        /// Inclusive comparison: exactly count units are enough.
        /// </summary>
        public bool HasAtleast(Faction faction, ResourceType resource, int count)
            => faction.warehouse[resource] >= count;
        
        public bool HasRecruitInCapital(Faction faction, RecruitType recruitType)
            => faction.CapitalTown.allRecruits.Any(x => x.type == recruitType);
        
        /// <summary>
        /// Iterates all recruits of each party, so a recruit in any of its regiments counts.
        /// </summary>
        public bool HasRecruitOnMap(Faction faction, RecruitType recruitType)
            => faction.parties.Any(p => p.IterateAllRecruits().Any(r => r.type == recruitType));
        
        public bool HasRecruitOnMap(int cell_x, int cell_y ,Faction faction, RecruitType recruitType)
        {
            var reg = Regiment.GetRegimentAt(new Vector3Int(cell_x, cell_y, 0));
            // All three must hold for the regiment at the cell: it exists, it holds a recruit of
            // the type, and its party belongs to faction.
            return reg && reg.recruits.Any(x => x.type == recruitType) && reg.party.faction == faction;
        }

        public bool HasTownInWesternHemisphere(Faction faction)
        {
            if(faction != null && Map.main != null)
                return faction.towns.Any(town => town != null && town.locatedCell.x < Map.main.hemisphereSeparatingLongitude);
            else
                return false;
        }

        public bool DoesExist(Regiment regiment)
            => regiment != null;

        public bool IsAtTurn(int turnNo)
            => GameManager.main.date.turnNo == turnNo;

        /// <summary>
        /// Toggles the regiment's parent object, so everything under that parent is shown or hidden
        /// with it.
        /// </summary>
        public void SetParentActive(Regiment reg, bool active)
        {
            if(reg != null)
                reg.transform.parent.gameObject.SetActive(active);
        }

        public async void ClearLastEndTurnCommand()
        {
            // Clears the active command only when it is a finished EndTurnCommand; the exact
            // GetType comparison leaves subclasses alone.
            if (TestMoveArmy.activeCommand?.GetType() == typeof(EndTurnCommand) &&
                TestMoveArmy.activeCommand.isComplete)
            {
                TestMoveArmy.activeCommand = null;
            }
        }
        
        public void CreateRecruit(Town town, RecruitType recType)
        {
            Recruit.NewRecruit(recType, town);
        }
        
        /// <summary>
        /// True while the active command is exactly an EndTurnCommand, finished or not.
        /// </summary>
        public bool HasTurnEnded()
            => TestMoveArmy.activeCommand?.GetType() == typeof(EndTurnCommand);
        
        /// <summary>
        /// No active command counts as nothing awaiting, through the default of true.
        /// </summary>
        public bool NoCommandAwaiting()
            => TestMoveArmy.activeCommand?.isComplete ?? true;

        public bool TurnAt(Faction faction)
            => GameManager.main.activePlayer == faction;

        public bool IsEnabled(GameObject gameobject)
        {
            return gameobject.activeInHierarchy;
        }

        /// <summary>
        /// Exact comparison: change 1 matches only a pending change of exactly 1, not 2.
        /// </summary>
        public bool HasPendingLogisticChange(Town town, int change)
        {
            return town.logistics.pendingLogisticLevelChange == change;
        }

        public bool HasLogisticLevel(Town town, int level)
        {
            return town.logistics.level == level;
        }

        /// <summary>
        /// A null faction or resource gives false before any count is taken.
        /// </summary>
        public bool HasProductionOf(Faction faction, ResourceType resource, int minCount)
            => faction != null && resource != null && faction.CountOutputsInProductionQueue(resource) >= minCount;
        
        public bool HasProductionOf(Faction faction, RecruitType recruit, int minCount)
            => faction != null && recruit != null && faction.CountOutputsInRecruitmentQueue(recruit) >= minCount;
        
        public bool IsBalancedOrBetter(Faction faction, ResourceType resource0, ResourceType resource1, ResourceType resource2, ResourceType resource3)
        {
            // For each resource, supply is queued production outputs plus matching harvest
            // entries. Demand is production inputs, recruitment inputs, matching consumption
            // entries and the logistic assignment. Any resource with supply below demand fails.
            // For example, outputs 2 and harvests 1 give 3, while inputs 1, recruitment 1,
            // consumption 1 and assignment 1 give 4, so it returns false.
            var harvests = faction.GetHarvests();
            var consumptions = faction.GetConsumptions();
            // A resource without a logistic assignment adds 0 through GetValueOrDefault.
            var demandAssignments = faction.GetLogisticAssignments();
            var demanded = new[] { resource0, resource1, resource2, resource3 };
            foreach (var resource in demanded)
            {
                // Unused slots may be left null, so anywhere from one to four resources can be
                // checked.
                if (resource == null)
                    continue;

                if (faction.CountOutputsInProductionQueue(resource) + harvests.Count(x => x == resource) <
                    faction.CountInputsInProductionQueue(resource) +faction.CountInputsInRecruitmentQueue(resource) + consumptions.Count(x => x == resource) +
                    demandAssignments.GetValueOrDefault((resource), 0))
                    return false;
            }

            return true;
        }
        
        public bool HasProduction(Faction faction, Production production, int minCount)
        {
            return faction.CountInProductionQueue(production) >= minCount;
        }
        
        public bool HasRecruitment(Faction faction, Recruitment recruitment, int minCount)
        {
            return faction.CountInRecruitmentQueue(recruitment) >= minCount;
        }
        
        /// <summary>
        /// True when the regiment's minimum available action points are at most maxAP. A null
        /// regiment gives false, because a lifted comparison against null is false.
        /// </summary>
        public bool HasMinAPLessThan(Regiment regiment, int maxAP)
            => regiment?.availableMinActionPoints <= maxAP;
        
        /// <summary>
        /// Counts harvest entries equal to the resource, so each matching entry adds one.
        /// </summary>
        public bool HasHarvestCountOf(Faction faction, ResourceType resource, int minCount)
            => faction.GetHarvests().Count(x => x == resource) >= minCount;
        
        public bool HasAvailableLabor(Faction faction, int minCount)
            => faction.availableLabor >= minCount;
        
        public bool IsPartOfTradeRoute(Recruit recruit, Town town) => town.chainedTradeRouteMerchants.Contains(recruit);

        public void SetResourceAmount(Faction faction, ResourceType resource, int count)
        {
            faction.warehouse[resource] = count;
        } 
        
        public void SetAllResources(Faction faction, int count)
        {
            // The keys are copied with ToList first, so the values are written without enumerating
            // the collection being changed.
            foreach (var key in faction.warehouse.Keys.ToList())
                faction.warehouse[key] = count;
        } 

        public void SetCameraPos(Vector3 cameraPos)
        {
            Camera.main.transform.position = cameraPos;
        }
        public void SetCameraPos(Town town)
        {
            // Moves the camera over the town, handing the camera's current z to flatten.
            Camera.main.transform.position = town.transform.position.flatten(Camera.main.transform.position.z);
        }
        public void SetCameraPos(Regiment regiment)
        {
            // Does nothing when the regiment or its flag pole is missing. Otherwise the camera
            // goes to the flag pole rather than the regiment's own transform.
            if (regiment == null || regiment.flagPole == null)
                return;
            Camera.main.transform.position = regiment.flagPole.transform.position.flatten(Camera.main.transform.position.z);
        }
        
        //End Function Actions
        
        public void EndStep(bool condition)
        {
            // EndStep and its two variants are the only callers of NextTutorialStep in this class,
            // and each call advances one step, even twice in one frame.
            if (condition)
                NextTutorialStep();
        }
        public void EndStepIfAll(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            // All four must be true, so unused slots need true.
            if (conditionA && conditionB && conditionC && conditionD)
                NextTutorialStep();
        }
        public void EndStepIfAny(bool conditionA, bool conditionB, bool conditionC, bool conditionD)
        {
            // Any single true is enough, so unused slots need false.
            if (conditionA || conditionB || conditionC || conditionD)
                NextTutorialStep();
        }

        public void SetSelected(Regiment regiment)
        {
            if (TestMoveArmy.main)
                TestMoveArmy.main.selectedRegiment = regiment;
        }
        
        public void SetSelected(Faction faction, RecruitType recruitType)
        {
            if (TestMoveArmy.main)
            {
                // Picks the first regiment across all of the faction's parties that holds a
                // recruit of the type; with none, the selection becomes null.
                TestMoveArmy.main.selectedRegiment =  
                    faction.parties.
                        SelectMany(p => p.regiments).
                        FirstOrDefault(
                            reg => reg.recruits.
                                Any(
                                rec => 
                                    rec.type == recruitType));
            }
                        
        }        
        
        public void SetSelected(Town town)
        {
            if (TestMoveArmy.main)
                TestMoveArmy.main.selectedTown = town;
        }
        
        public void SetSelectedXP(Recruit recruit, int xp)
        {
            recruit.experience = xp;
        }
        
        public void SetSelectedAP(Regiment reg, int ap)
        {
            if (reg.IsDestroyed())
            {
                DebugController.AddLine(
                    "Ups! Seems you lost your unit required for the tutorial! Restart maybe?");
                return;
            }
            
            // Gives every recruit in the regiment the same remaining action points.
            foreach (var recruit in reg.recruits)
            {
                recruit.remainingActionPoints = ap;
            }
        }
        
        public bool HasRecruitWithTrait(Town town, Trait trait)
        {
            return false;
        }
        
        public bool HasRecruitWithTrait(Regiment regiment, Trait trait)
        {
            if (regiment == null || regiment.IsDestroyed())
                return false;
            
            // True when any recruit's allTraits contains the trait; a missing or destroyed
            // regiment gives false.
            return regiment.recruits.Any(x => x.allTraits.Contains(trait));
        }

        /// <summary>
        /// Offers each non-null production to AddToQueueIfPossible in order, p1 first.
        /// </summary>
        public void AddProduction(Faction faction, Production p1, Production p2, Production p3, Production p4, Production p5)
        {
            if (p1)
                faction.AddToQueueIfPossible(p1);
            if (p2)
                faction.AddToQueueIfPossible(p2);
            if (p3)
                faction.AddToQueueIfPossible(p3);
            if (p4)
                faction.AddToQueueIfPossible(p4);
            if (p5)
                faction.AddToQueueIfPossible(p5);
        }

        public bool HasOfferOrDemand(Faction faction, ResourceType resourceType, bool offer)
        {
            // The stored sign decides the kind: negative means a demand and positive an offer, so
            // zero or a missing entry is neither.
            if(faction.tradeOffersDemands.TryGetValue(resourceType, out int offerDemand))
            {
                if (!offer) // is Demand
                {
                    return offerDemand < 0;
                }
                
                // is Offer
                return offerDemand > 0;
            }
            
            return false;
        }

        /// <summary>
        /// A null array and null entries are both skipped.
        /// </summary>
        public void DisableAll(GameObject[] objects)
        {
            if(objects == null)
                return;
            
            foreach (GameObject obj in objects)
                if (obj)
                    obj.SetActive(false);
        }

        /// <summary>
        /// Collects five slots into one list; unassigned slots are skipped by the null check.
        /// </summary>
        public void EnableAll(GameObject objectA, GameObject objectB, GameObject objectC, GameObject objectD, GameObject objectE)
        {
            var objects = new List<GameObject>();
            objects.Add(objectA);
            objects.Add(objectB);
            objects.Add(objectC);
            objects.Add(objectD);
            objects.Add(objectE);
           
            foreach (GameObject obj in objects)
                if (obj)
                    obj.SetActive(true);
        }
        
        public void DisableAll(GameObject objectA, GameObject objectB, GameObject objectC, GameObject objectD, GameObject objectE)
        {
            var objects = new List<GameObject>();
            objects.Add(objectA);
            objects.Add(objectB);
            objects.Add(objectC);
            objects.Add(objectD);
            objects.Add(objectE);
           
            foreach (GameObject obj in objects)
                if (obj)
                    obj.SetActive(false);
        }

        public void DisableAllWindows()
        {
            // Hides every object in windows, then the book through bookManager.
            DisableAll(windows);
            bookManager.HideBook();
        }

        public void EndTutorial()
        {
            DisableTutorialOnly();
        }
        
        public void DisableTutorialOnly()
        {
            // Stopping the coroutine first means no further step logic runs, even when the object
            // stays active.
            StopTutorialRoutine();
            // Without a CampaignObjectivesManager on this GameObject, the whole object is
            // deactivated. Otherwise the object stays active and only the tutorial's windows,
            // arrow, next button and this component are switched off.
            if(gameObject.GetComponent<CampaignObjectivesManager>() == null )
            {
                gameObject.SetActive(false);
                return;
            }
            DisableAll(windows);
            if (indicatorArrow != null)
                indicatorArrow.gameObject.SetActive(false);
            if (nextButton != null)
                nextButton.gameObject.SetActive(false);
            enabled = false;
        }

        void StopTutorialRoutine()
        {
            // With a stored handle, only that coroutine stops; without one, every coroutine on
            // this behaviour is stopped.
            if (tutorialRoutine != null)
            {
                StopCoroutine(tutorialRoutine);
                tutorialRoutine = null;
            }
            else
            {
                StopAllCoroutines();
            }
        }
        
        /// <summary>
        /// Index of the current step. It equals tutorialSteps.Length once the tutorial has
        /// finished, which ends the coroutine loop.
        /// </summary>
        public int tutorialStepIdx = 0;

        /// <summary>
        /// Returns the GameObject name, the same name launch selection compares against
        /// ACTIVETUTORIALNAME.
        /// </summary>
        public string GetProgressName()
        {
            return gameObject.name;
        }
        
        public bool[] GetCompletedSteps()
        {
            // A null step array gives an empty array, and a null step is reported as not complete.
            if (tutorialSteps == null)
                return Array.Empty<bool>();

            return tutorialSteps
                .Select(x => x != null && x.complete)
                .ToArray();
        }

        public void RestoreCompletedSteps(bool[] completedSteps)
        {
            if (tutorialSteps == null)
                return;

            for (int i = 0; i < tutorialSteps.Length; i++)
            {
                // Steps beyond the saved array are marked incomplete, and extra saved entries are
                // ignored.
                tutorialSteps[i].complete = completedSteps != null && i < completedSteps.Length && completedSteps[i];
            }

            // The current step becomes the first incomplete one. For example, saved [true, true,
            // false, true] gives index 2; the step at index 3 keeps its flag, but the coroutine
            // still runs it when it gets there.
            tutorialStepIdx = tutorialSteps
                .TakeWhile(x => x != null && x.complete)
                .Count();
            tutorialStepIdx = Mathf.Clamp(tutorialStepIdx, 0, tutorialSteps.Length);
        }

        public void StartRestoredTutorial(bool[] completedSteps)
        {
            // Flags are restored before StartTutorial, so the coroutine begins at the restored
            // index.
            RestoreCompletedSteps(completedSteps);
            StartTutorial();
        }

        [EasyButtons.Button]
        public void MarkTutorialComplete()
        {
            Debug.Log("Tutorial " + name + " completed!");
            // The counter key is tutorial_ plus the object name with spaces replaced by
            // underscores; for example, Trade Basics becomes tutorial_Trade_Basics. Each call adds
            // one and saves immediately.
            string prefKey = "tutorial_" + name.Replace(' ', '_');
            int completeCount = PlayerPrefs.GetInt(prefKey, 0);
            PlayerPrefs.SetInt(prefKey, completeCount + 1);
            PlayerPrefs.Save();
        }

        [EasyButtons.Button]
        public void StartTutorial()
        {
            string prefKey = "tutorial_" + name.Replace(' ', '_');
            Debug.Log($"Tutorial {name} was completed {PlayerPrefs.GetInt(prefKey)} times");
            gameObject.SetActive(true);
            enabled = true;
            // Activating the object and component first lets isActiveAndEnabled pass, and a
            // coroutine is started only when none is stored.
            if (tutorialRoutine == null && isActiveAndEnabled)
                tutorialRoutine = StartCoroutine(AsyncTutorial());
        }

        /// <summary>
        /// Starts as an empty delegate, so AsyncTutorial invokes it without a null check;
        /// subscribers receive the GameObject name.
        /// </summary>
        public static UnityAction<string> onTutorialStart = (string tutorialName) => { };

        public void playSound(int tutorialStepIdx)
        {
            // Out-of-range indices, a missing source or a step without a clip play nothing. This
            // covers the index reaching Length after the last step.
            if (audioSource != null && 
                tutorialStepIdx >= 0 && 
                tutorialStepIdx < tutorialSteps.Length &&
                tutorialSteps[tutorialStepIdx] != null &&
                tutorialSteps[tutorialStepIdx].audio != null)
            {
                // Stopping the source first, then playing the new step's clip once.
                audioSource.Stop();
                audioSource.PlayOneShot(tutorialSteps[tutorialStepIdx].audio);
            }
        }

        [EasyButtons.Button]
        public void NextTutorialStep()
        {
            // Guarded so calls after the last step do nothing.
            if (tutorialStepIdx >= 0 && tutorialStepIdx < tutorialSteps.Length)
            {
                tutorialSteps[tutorialStepIdx].complete = true;
                // After the last step, this makes the index equal Length, which ends the coroutine
                // loop at its next check.
                tutorialStepIdx++;

                // A tutorial hidden by the player comes back, portrait included, whenever a step
                // advances.
                if (!tutorialVisible)
                    ShowHideTutorial(true, true);
                
                playSound(tutorialStepIdx);
            }
        }
        
        [EasyButtons.Button]
        public void PrevTutorialStep()
        {
            // Clears the current step's flag, moves back one and clears that flag too. Because the
            // index now differs from the last one handled, the coroutine reruns the earlier step's
            // start setup.
            tutorialSteps[tutorialStepIdx].complete = false;
            tutorialStepIdx--;
            tutorialSteps[tutorialStepIdx].complete = false;
        }

        public IEnumerator AsyncTutorial()
        {
            onTutorialStart(name);
            // Runs once per coroutine start, including a restored start, so a resumed tutorial
            // also turns automation off and empties the local player's production queue.
            GameManager.main.localPlayer.automateEssentialProduction = false;
            GameManager.main.localPlayer.automateNonEssentialProduction = false;
            GameManager.main.localPlayer.automatedLaborFraction = 0.0f;
            GameManager.main.localPlayer.EmptyProductionQueue();
            // -1 matches no index, so the first pass always runs the current step's start setup.
            int _lastStepNo = -1;
            playSound(tutorialStepIdx);
            while (tutorialStepIdx < tutorialSteps.Length)
            {
                // The setup block runs once per step: only when the index differs from the last
                // one handled.
                if (_lastStepNo != tutorialStepIdx)
                {
                    _lastStepNo = tutorialStepIdx;
                    //Start Action
                    tutorialSteps[tutorialStepIdx].startAction?.Invoke();
                    
                    //Focus on Selected at the Start
                    switch (tutorialSteps[tutorialStepIdx].selection)
                    {
                        case TutorialStep.focus.Town:
                            TestMoveArmy.main.selectedTown =
                                tutorialSteps[tutorialStepIdx].selectOnStart.GetComponent<Town>();
                            break;
                        case TutorialStep.focus.Regiment:
                            TestMoveArmy.main.selectedRegiment =
                                tutorialSteps[tutorialStepIdx].selectOnStart.GetComponent<Regiment>();
                            break;
                    }

                    if (tutorialSteps[tutorialStepIdx].followSelected)
                    {
                        selectionFollower.enabled = true;
                    }
                    else
                    {
                        selectionFollower.enabled = false;
                    }
                    
                    if (tutorialSteps[tutorialStepIdx].closeBookOnStart)
                    {
                        bookManager.HideBook();
                    }
                    
                    switch (tutorialSteps[tutorialStepIdx].cameraTarget)
                    {
                        case TutorialStep.focus.Town:
                            SetCameraPos(tutorialSteps[tutorialStepIdx].cameraFocusOnStart.GetComponent<Town>());
                            break;
                        case TutorialStep.focus.Regiment:
                            SetCameraPos(tutorialSteps[tutorialStepIdx].cameraFocusOnStart.GetComponent<Regiment>());
                            break;
                    }
                }
                
                // These run on every frame: skip button visibility, text, and the step's
                // passFunction, whose listeners may advance tutorialStepIdx during this call.
                nextButton.gameObject.SetActive(tutorialSteps[tutorialStepIdx].isSkippable);
                UpdateTutorialText();
                tutorialSteps[tutorialStepIdx].passFunction.Invoke();
                // Waiting until the end of the frame lets any Follow* call made elsewhere this
                // frame set the latch before it is read.
                yield return new WaitForEndOfFrame();
                // An arrow that no Follow* call claimed this frame is hidden, and the latch is
                // then cleared for the next frame.
                if (!markIndicatorForEnabling)
                    indicatorArrow.gameObject.SetActive(false);
                markIndicatorForEnabling = false;
            }
        }

        private static string LocalizeUnityMultilineText(string text)
        {
            // Null becomes an empty string and whitespace-only text is returned unchanged; other
            // text is converted through SmartString.
            if (string.IsNullOrWhiteSpace(text))
                return text ?? "";

            return new SmartString((RawString) text, null, false).ToString(false);
        }

        void UpdateTutorialText()
        {
            // Also bound to locale changes, so it returns quietly when there is no current step,
            // such as after the last one.
            if (tutorialText == null || tutorialSteps == null || tutorialStepIdx < 0 || tutorialStepIdx >= tutorialSteps.Length)
                return;

            string localizedText = LocalizeUnityMultilineText(tutorialSteps[tutorialStepIdx].text);
            // Appends the zero-based step index, centered and bold, under the text; for example,
            // index 3 adds -3-.
            tutorialText.text = $"{localizedText}\n<align=\"center\">\t<b>-{tutorialStepIdx}-</b>";
        }

        void Start()
        {
            // Launches the coroutine only if StartTutorial has not already done so.
            if (enabled && tutorialRoutine == null)
                tutorialRoutine = StartCoroutine(AsyncTutorial());
            // A game load ends the tutorial; OnDestroy removes this subscription from the static
            // event.
            SaveNLoadTest.onLoadGameBegin += EndTutorial;
        }

        void OnDestroy()
        {
            SaveNLoadTest.onLoadGameBegin -= EndTutorial;
        }
        
        private void OnEnable()
        {
            // The toggle is bound to the one-argument ShowHideTutorial overload only when
            // isLadyToggleable is set, and OnDisable removes the same listener under the same
            // check.
            if(isLadyToggleable)
                tutorialToggle.onValueChanged.AddListener(ShowHideTutorial);

            // A locale change refreshes the text directly, so it updates even while the coroutine
            // is not running.
            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.AddListener(UpdateTutorialText);
        }

        private void OnDisable()
        {
            if(isLadyToggleable)
                tutorialToggle.onValueChanged.RemoveListener(ShowHideTutorial);

            if (LocalizationSettings.instance != null)
                LocalizationSettings.instance.OnLocaleChanged.RemoveListener(UpdateTutorialText);
        }
    }
}
