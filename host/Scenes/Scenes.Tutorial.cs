// Scene 1: the tutorial and the campaign, one object "Tutorial" holding both managers (a tutorial that is
// not launched leaves the object to the campaign beside it). The main menu's Tutorial button runs the TutorialManager
// of that name (its panel: the step's text and a Next button, the tutorial lady; the HUD's tutorial arrow points at
// what the step asks for); a new game runs the CampaignObjectivesManager instead (the objectives panel with its Skip
// button). The HUD's Tutorial toggle shows and hides whichever runs. Their steps and objectives are scene data:
// UltEvent persistent calls to the managers' own predicates and actions.
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Tutorials;
using UltEvents;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using Objective = Aoiti.Tutorials.CampaignObjectivesManager.CampaignObjective;
using Step = Aoiti.Tutorials.TutorialManager.TutorialStep;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(69)]
        static void GameTutorial()
        {
            // The capital is read once here and reused later by the garrison objective's ownership
            // check.
            Town toledo = demoFaction.CapitalTown;
            // The soldier is the first Regiment, inactive ones included, under the root named by
            // the nation's adjective plus " party". If no root has that name, List.Find returns
            // null and this line throws.
            Regiment soldier = s_Roots.Find(r => r.name == demoFaction.naming.adjective + " party").GetComponentInChildren<Regiment>(true);
            Toggle toggle = Make.Toggle(hud, "Tutorial toggle", "Tutorial");
            // SetIsOnWithoutNotify turns the toggle on without firing its onValueChanged
            // listeners.
            toggle.SetIsOnWithoutNotify(true);

            // This one object holds both managers: the TutorialManager here and the
            // CampaignObjectivesManager below.
            GameObject go = Make.Ui(canvas, "Tutorial");
            GameObject panel = Make.Ui(go, "Panel");
            Button next = Make.Button(panel, "Next", "Next");
            Image lady = Make.Image(Make.Ui(go, "Lady"), "Portrait", Content.Sprite("tutorial lady"));
            TutorialManager tutorial = Make.Component<TutorialManager>(go, t =>
            {
                t.tutorialText = Make.Text(panel, "Text");
                t.nextButton = next;
                // windows holds the panel and the Lady object, which is the portrait's parent
                // rather than the portrait image itself.
                t.windows = new[] { panel, lady.transform.parent.gameObject };
                // Find searches the HUD's children by path. A missing arrow gives null, and an
                // object without a RectTransform makes the cast throw.
                t.indicatorArrow = (RectTransform)hud.transform.Find("Tutorial arrow");
                t.mainCanvas = canvas.GetComponent<Canvas>();
                t.bookManager = book;
                t.selectionFollower = s_Roots.Find(r => r.name == "Main Camera").GetComponent<FollowSelectedRegiment>();
                t.tutorialLadyPortrait = lady;
                t.tutorialToggle = toggle;
            });
            // The Next button is wired persistently to NextTutorialStep, so the link is saved with
            // the scene.
            UnityEventTools.AddVoidPersistentListener(next.onClick, tutorial.NextTutorialStep);
            // endTurn is read from uiManager, so the HUD's End turn button must already exist when
            // this runs; otherwise endTurn.transform below throws.
            Button endTurn = uiManager.EndTurnButton;
            // In each step the check call is added before EndStep. C# evaluates the outer call's
            // arguments first, so Call adds the check at the lower index and EndStep receives the
            // check's return value.
            tutorial.tutorialSteps = new[]
            {
                TutorialStep("Welcome, governor! Your soldier waits beside Toledo, your capital. Click on him to select him.",
                    s => s.passFunction.AddPersistentCall(tutorial, "EndStep", Call(s.passFunction, tutorial, "CHAINED_TASK_Selection", soldier, false, true))),
                TutorialStep("Take the hills to the east: right-click the marked cell to march there.",
                    s => s.passFunction.AddPersistentCall(tutorial, "EndStep", Call(s.passFunction, tutorial, "CHAINED_TASK_Move", soldier, 34, 8, false, true))),
                TutorialStep("The report book keeps the scores of the nations. Open it with the Book button and turn to the Scoreboard.", s =>
                {
                    // isSkippable is set on this step only, among the steps built here.
                    s.isSkippable = true;
                    // FollowObject goes in at index 0, so CHAINED_TASK_OpenBook lands at index 1.
                    // Call then hands EndStep ReturnValue(1), and EndStep itself sits at index 2.
                    s.passFunction.AddPersistentCall(tutorial, "FollowObject", (RectTransform)hud.transform.Find("Book"));
                    s.passFunction.AddPersistentCall(tutorial, "EndStep", Call(s.passFunction, tutorial, "CHAINED_TASK_OpenBook", scoreboardPage, false));
                }),
                TutorialStep("When your orders are given, end the turn: the other nations play theirs.", s =>
                {
                    // closeBookOnStart is set because the step before this one ends with the book
                    // open on the scoreboard.
                    s.closeBookOnStart = true;
                    s.passFunction.AddPersistentCall(tutorial, "FollowObject", (RectTransform)endTurn.transform);
                    // HasTurnEnded is added with no arguments, and its return value is what
                    // EndStep receives.
                    s.passFunction.AddPersistentCall(tutorial, "EndStep", Call(s.passFunction, tutorial, "HasTurnEnded"));
                }),
                TutorialStep("Well done! The New World awaits you. The Tutorial toggle hides this panel.",
                    s => s.startAction.AddPersistentCall(tutorial, "MarkTutorialComplete")),
            };

            GameObject objectives = Make.Ui(canvas, "Objectives");
            // The reinforcements start as a free-state party of explorers at the origin cell.
            Party reinforcements = Party(freeState, Vector3Int.zero, Content.explorer);
            HoldCulture(demoFaction, reinforcements.GetComponentsInChildren<Recruit>(true)); // Castile's explorers, sent from home
            s_Roots.Remove(reinforcements.gameObject); // a free party asleep in the scene until the campaign enables it
            // The campaign manager shares the Tutorial object with the TutorialManager built
            // above.
            Make.Component<CampaignObjectivesManager>(go, c =>
            {
                c.objectivesText = Make.Text(objectives, "Text");
                c.skipButton = Make.Button(objectives, "Skip", "Skip");
                c.objectivesRoot = objectives;
                c.tutorialToggle = toggle;
                c.objectives = new[]
                {
                    CampaignObjective("garrison", "Hold Toledo", "Keep your capital while the explorers arrive.", CampaignObjectivesManager.ObjectiveLayer.Military, o =>
                    {
                        // Garrison is listed first but requires the treasury objective. Setting
                        // hiddenUntilAvailable to false keeps it shown while it waits.
                        o.requiredObjectiveIds = new[] { "treasury" };
                        o.hiddenUntilAvailable = false;
                        // LocalPlayerOwns(toledo) is added first, and its return value feeds
                        // AddProgressToCurrentObjectiveIf, with 25 as the second argument.
                        o.completionCheck.AddPersistentCall(c, "AddProgressToCurrentObjectiveIf", Call(o.completionCheck, c, "LocalPlayerOwns", toledo), 25);
                    }),
                    CampaignObjective("treasury", "Fill the treasury", "Gather 100 gold: taxes come in as the turns end.", CampaignObjectivesManager.ObjectiveLayer.Economy, o =>
                    {
                        // Objectives after this one stay blocked until the treasury objective is
                        // complete.
                        o.blockFollowingObjectivesUntilComplete = true;
                        o.completionCheck.AddPersistentCall(c, "CompleteCurrentObjectiveIfLocalPlayerHasWealth", 100);
                        // The completion calls are listed in this order: owner set, party enabled,
                        // first regiment moved, then SetLocalPlayerResourceMin with timber and 20.
                        // reinforcements.regiments[0] needs the party to hold at least one
                        // regiment.
                        o.onComplete.AddPersistentCall(c, "SetOwnerToLocalPlayer", reinforcements);
                        o.onComplete.AddPersistentCall(c, "EnableParty", reinforcements);
                        o.onComplete.AddPersistentCall(c, "MoveRegimentToLocalPlayerCapital", reinforcements.regiments[0]);
                        o.onComplete.AddPersistentCall(c, "SetLocalPlayerResourceMin", Content.timber, 20);
                    }),
                    CampaignObjective("new world", "Reach the New World", "Land a regiment in the western hemisphere.", CampaignObjectivesManager.ObjectiveLayer.Exploration, o =>
                    {
                        o.isSkippable = true;
                        // This check is added with no arguments.
                        o.completionCheck.AddPersistentCall(c, "CompleteCurrentObjectiveIfLocalPlayerHasRegimentOnLandInWesternHemisphere");
                    }),
                };
            });
        }

        /// <summary>Adds a persistent call to the event and returns its value as the argument of a later call.</summary>
        static PersistentArgument Call(UltEvent e, Object target, string method, params object[] arguments)
        {
            // Adding the call first makes it the event's last persistent call, so Count - 1 is its
            // index.
            e.AddPersistentCall(target, method, arguments);
            // For example, on an empty passFunction the check is added at index 0 and this returns
            // ReturnValue(0). The outer AddPersistentCall then puts EndStep at index 1 with that
            // argument.
            return PersistentArgument.ReturnValue(e.PersistentCalls.Count - 1);
        }

        static Step TutorialStep(string text, System.Action<Step> settings)
        {
            // Every step's initializer sets followSelected to true and the step's text.
            Step step = Serialized.Defaults(new Step { text = text, followSelected = true });
            // settings runs last, so whatever a step's lambda sets takes precedence over what
            // Serialized.Defaults and the initializer gave it.
            settings(step);
            return step;
        }

        static Objective CampaignObjective(string id, string title, string description, CampaignObjectivesManager.ObjectiveLayer layer, System.Action<Objective> settings)
        {
            // Id, title, description and layer are set before settings runs; the settings lambda
            // then adds the checks and completion actions.
            Objective objective = Serialized.Defaults(new Objective { id = id, title = title, description = description, layer = layer });
            settings(objective);
            return objective;
        }
    }
}
