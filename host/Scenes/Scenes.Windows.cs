// Scene 1: the HUD's windows and panels. Under "Windows" (WindowsManager: Esc closes the topmost open window, or opens
// the game menu) the draggable windows that the HUD's buttons and KeyBinders' keys open: population (PopulationWindow),
// logistics (LogisticsWindow), industry (IndustryWindow), statistics (FactionStatsWindow), the encyclopedia, and the
// game menu (GameMenuWindow's settings kept in PlayerPrefs, MenuOptionController's options, FeedbackManager's links).
// Beside them the panels that follow the selection: the town (TownAnalysisUI with its citizen cards, influences and
// logistics row), the regiment (RegimentAnalysisUI with its recruit cards and speech bubble) and the armies list
// (ArmiesAnalysisUI with a sprite-swap toggle); the dialogs (DialogWindowManager), the event log's report rows and
// a bouncing tutorial arrow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aoiti.Tutorials;
using Aoiti.UI;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// Both fields are set at the start of GameWindows, and Window, HudButton and GameMenu read
        /// them, so those helpers work only after that method has assigned them.
        /// </summary>
        static GameObject windows, hud;

        [Part(66)]
        static void GameWindows()
        {
            // Find returns null when the canvas has no child named "HUD", and reading .gameObject
            // then throws, so the HUD must already exist under the canvas.
            hud = canvas.transform.Find("HUD").gameObject;
            // Every window made by Window and GameMenu is parented here, which is why this line
            // must come before the first call to Window.
            windows = Make.Ui(canvas, "Windows");
            // Each pair becomes one KeyBinders entry, in list order. B reuses the existing "Book"
            // button on the HUD; each later pair is added as its window's HUD button is made.
            var keys = new List<(KeyCode, Button)> { (KeyCode.B, hud.transform.Find("Book").GetComponent<Button>()) };

            GameObject population = Window("Population");
            GameObject classes = Make.Ui(population, "Classes");
            GameObject recruitType = Make.Ui(classes, "Class");
            // The one row built here becomes the PopulationWindow's reference item.
            var recruitTypeUI = Make.Component<RecruitTypeInCapitalInfoUI>(recruitType, r =>
            {
                r.recruitImage = Make.Image(recruitType, "Image");
                r.recruitText = Make.Text(recruitType, "Count");
                // The labor count is a child of a labor icon, not of the row itself.
                r.recruitLaborText = Make.Text(Make.Image(recruitType, "Labor", Content.Sprite("labor")).gameObject, "Value");
                r.recruitLaborBonusText = Make.Text(recruitType, "Labor boost");
            });
            PopulationWindow populationWindow = Make.Component<PopulationWindow>(population, w =>
            {
                Serialized.Set(w, "referenceRecruitTypeInCapitalInfoUIitem", recruitTypeUI);
                Serialized.Set(w, "unemployedLaborText", Make.Text(population, "Unemployed"));
                Serialized.Set(w, "employedLaborText", Make.Text(population, "Employed"));
                Serialized.Set(w, "trainedLaborText", Make.Text(population, "In training"));
            });
            // HudButton returns the button it made, so the same button gets the click listener and
            // is paired with P.
            keys.Add((KeyCode.P, HudButton("Population", "Population", populationWindow.ShowHideWindow)));

            GameObject logistics = Window("Logistics");
            // With active false this row stays hidden and serves only as the window's reference
            // row; the town panel builds its own row visible.
            LogisticsInfoUI logisticsRow = LogisticsRow(Make.Ui(logistics, "Rows"), false);
            LogisticsWindow logisticsWindow = Make.Component<LogisticsWindow>(logistics, w => Serialized.Set(w, "referenceUI", logisticsRow));
            keys.Add((KeyCode.L, HudButton("Logistics", "Logistics", logisticsWindow.ShowHideWindow)));

            GameObject industry = Window("Industry");
            ProductionInfoUI productionRow = ProductionRow(Make.Ui(industry, "Rows"));
            // referenceProductionUI is assigned directly rather than through Serialized.Set.
            IndustryWindow industryWindow = Make.Component<IndustryWindow>(industry, w => w.referenceProductionUI = productionRow);
            keys.Add((KeyCode.I, HudButton("Industry", "Industry", industryWindow.ShowHideWindow)));

            GameObject statistics = Window("Statistics");
            GameObject graph = Make.Ui(statistics, "Graph");
            ((RectTransform)graph.transform).sizeDelta = new Vector2(300, 150);
            GameObject mode = Make.Ui(statistics, "Stat");
            TMP_Dropdown dropdown = Make.Dropdown(mode, d => d.captionText = Make.Text(mode, "Label"));
            Make.Component<FactionStatsWindow>(statistics, w =>
            {
                Serialized.Set(w, "graphRenderer", Make.Component<StatGraphRenderer>(graph));
                Serialized.Set(w, "titleText", Make.Text(statistics, "Heading"));
                Serialized.Set(w, "maxValText", Make.Text(statistics, "Max"));
                Serialized.Set(w, "turnNoText", Make.Text(statistics, "Turn"));
                Serialized.Set(w, "legendContainer", Make.Ui(statistics, "Legend").transform);
                Serialized.Set(w, "legendItemPrefab", Content.legendItemPrefab);
                Serialized.Set(w, "dropdown", dropdown);
                // First throws InvalidOperationException unless a root named "Nations" was
                // registered by a part that ran earlier.
                Serialized.Set(w, "NationsContainer", s_Roots.First(r => r.name == "Nations").transform);
            });
            // FactionStatsWindow gets no show/hide method here, so the key and the button toggle
            // the DragAndDropUI that Window put on the object.
            keys.Add((KeyCode.G, HudButton("Statistics", "Statistics", statistics.GetComponent<DragAndDropUI>().ShowHideUI)));

            EncyclopediaWindow encyclopedia = Encyclopedia(Window("Encyclopedia"));
            keys.Add((KeyCode.E, HudButton("Encyclopedia", "Encyclopedia", encyclopedia.ShowHideWindow)));

            // GameMenu does not go through Window: it is made without active: false, and
            // GameMenuWindow gets startDisabled instead.
            GameObject menu = GameMenu();
            // The menu button is never added to keys, so no key is bound to it here; the
            // WindowsManager below gets the menu instead.
            HudButton("Menu", "Game menu", menu.GetComponent<DragAndDropUI>().ShowHideUI);
            Make.Component<WindowsManager>(windows, w => w.menuWindow = menu);
            uiManager.inGameMenu = menu.GetComponent<GameMenuWindow>();

            // Keybindings is a non-public nested type of KeyBinders, so the array is built by
            // reflection with one slot per pair. If GetNestedType finds no such type, it returns
            // null and CreateInstance throws.
            var bindings = Array.CreateInstance(typeof(KeyBinders).GetNestedType("Keybindings", BindingFlags.NonPublic), keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                // This needs a Keybindings constructor that takes a KeyCode and a Button in that
                // order. With six pairs, slots 0 to 5 hold B, P, L, I, G and E.
                object binding = Activator.CreateInstance(bindings.GetType().GetElementType(), keys[i].Item1, keys[i].Item2);
                // Set changes the boxed object that SetValue then stores, so whether Keybindings
                // is a struct or a class, the stored element carries its own empty UnityEvent.
                Serialized.Set(binding, "action", new UnityEvent());
                bindings.SetValue(binding, i);
            }
            // The bindings live on a new root, which stays asleep like the others until the scene
            // has been built.
            Make.Component<KeyBinders>(Root("Key bindings"), k => Serialized.Set(k, "keybindings", bindings));

            GameObject arrow = Make.Ui(hud, "Tutorial arrow");
            // The arrow controller gets a one-element array holding the arrow image's transform.
            Make.Component<TutorialArrowController>(arrow, t => t.arrowTransforms = new[] { Make.Image(arrow, "Arrow", Content.Sprite("arrow")).transform });

        }

        /// <summary>The event log's report rows and the dialogs they open.</summary>
        [Part(90)]
        static void GameDialogs()
        {
            // The event log must already be a child of the canvas with an EventReporter on it;
            // otherwise Find or GetComponent gives null and the call fails.
            Serialized.Set(canvas.transform.Find("Event log").GetComponent<EventReporter>(), "EventReportPrefab", Content.eventReportPrefab);
            // Each dialog window is parented under this object, as the WindowsParentObject set
            // below shows.
            GameObject dialogs = Make.Ui(canvas, "Dialogs");
            Make.Component<DialogWindowManager>(dialogs, d =>
            {
                d.TitledWindowPrefab = Content.dialogWindowPrefab;
                Serialized.Set(d, "WindowsParentObject", dialogs.transform);
            });
        }

        /// <summary>A draggable window under Windows, closed until opened.</summary>
        static GameObject Window(string name)
        {
            // The window is made inactive, so it stays closed until its show/hide call opens it.
            GameObject go = Make.Ui(windows, name, active: false);
            Make.Component<DragAndDropUI>(go);
            // The window's title text is its object name.
            Make.Text(go, "Title", name);
            return go;
        }

        /// <summary>A HUD button with its tooltip (KeyBinders adds the key to it).</summary>
        static Button HudButton(string name, string tooltip, UnityAction call)
        {
            // The button is made under the HUD, so hud must already be set.
            Button button = Make.Button(hud, name, name);
            Make.Component<ToolTipUI>(button.gameObject, t => t.overrideText = tooltip);
            // A persistent listener is stored on the event as a scene file would store it, and it
            // must point at a method of a UnityEngine.Object. Every call passed in from this file
            // is a method of a component.
            UnityEventTools.AddVoidPersistentListener(button.onClick, call);
            return button;
        }

        /// <summary>A town's logistics row (LogisticsInfoUI): population and growth, logistics level with its pending
        /// change toggles, supply and labor, harvests and the sought resource.</summary>
        static LogisticsInfoUI LogisticsRow(GameObject parent, bool active)
        {
            // The active flag decides whether the row is a hidden template (false, in the
            // logistics window) or a visible row (true, in the town panel).
            GameObject row = Make.Ui(parent, "Town", active);
            GameObject growth = Make.Ui(row, "Growth");
            // The harvest icon sits two levels down, under Harvests/Harvest, and its yield text is
            // a child of the icon.
            Image harvest = Make.Image(Make.Ui(Make.Ui(row, "Harvests"), "Harvest"), "Resource");
            LogisticsInfoUI ui = Make.Component<LogisticsInfoUI>(row, l =>
            {
                l.townNameLabel = Make.Text(row, "Name");
                l.townCapitalImage = Make.Image(row, "Capital", Content.Sprite("capital"));
                l.popLabel = Make.Text(row, "Population");
                l.popGrowthLabel = Make.Text(growth, "Change");
                l.popGrowthFillerImage = Make.Image(growth, "Fill");
                l.popGrowthTooltip = Make.Component<ToolTipUI>(growth);
                l.logisticLabel = Make.Text(row, "Logistics");
                // The up and down controls are toggles, not buttons, and each gets its own
                // tooltip.
                l.upgradeLogisticLevelButton = Make.Toggle(row, "Up", "+");
                l.upgradeToolTip = Make.Component<ToolTipUI>(l.upgradeLogisticLevelButton.gameObject);
                l.downgradeLogisticLevelButton = Make.Toggle(row, "Down", "-");
                l.downgradeToolTip = Make.Component<ToolTipUI>(l.downgradeLogisticLevelButton.gameObject);
                l.pendingChangeLabel = Make.Text(row, "Pending");
                l.vesselLabel = Make.Text(row, "Vessels");
                l.wagonLabel = Make.Text(row, "Wagons");
                l.suppliedLabel = Make.Text(row, "Supplied");
                l.supplyCapLabel = Make.Text(row, "Supply cap");
                l.selfSufficiencyLabel = Make.Text(row, "Self-sufficiency");
                l.laborContributionLabel = Make.Text(row, "Labor");
                l.laborContributionCapLabel = Make.Text(row, "Labor cap");
                // The list gets a single icon and text pair, built above.
                l.harvestImages = new List<LogisticsInfoUI.ImageTextPair> { new LogisticsInfoUI.ImageTextPair(harvest, Make.Text(harvest.gameObject, "Yield")) };
                l.offeredResourceImage = Make.Image(row, "Offered");
                l.soughtResourceImage = Make.Image(row, "Sought");
                // All three sections of the row start shown.
                l.showHarvests = l.showLogistics = l.showPopulation = true;
            });
            // Adding a Button to the town-name label makes the name clickable, and the click moves
            // the camera to the town.
            UnityEventTools.AddVoidPersistentListener(Make.Component<Button>(ui.townNameLabel.gameObject).onClick, ui.MoveCameraToTown);
            // The bool each toggle sends on change is passed to the pending-logistics methods.
            UnityEventTools.AddPersistentListener<bool>(ui.upgradeLogisticLevelButton.onValueChanged, ui.UpPendingLogistics);
            UnityEventTools.AddPersistentListener<bool>(ui.downgradeLogisticLevelButton.onValueChanged, ui.DownPendingLogistics);
            return ui;
        }

        /// <summary>The encyclopedia: an entry per trait under "Traits" (the trait's info is the entry's text), a search field.</summary>
        static EncyclopediaWindow Encyclopedia(GameObject go)
        {
            // The entry is a hidden template: a TMP text with a Toggle whose checkmark is a child
            // image.
            GameObject entry = Make.Ui(go, "Entry", active: false);
            Make.Component<TextMeshProUGUI>(entry);
            Make.Component<Toggle>(entry, t => t.graphic = Make.Image(entry, "Checkmark"));
            // One level-1 "Traits" heading with empty text comes first, then one level-2 entry per
            // trait in Content.traits order. With two traits the list has three entries.
            var entries = new List<EncyclopediaWindow.EncyclopediaEntry> { new EncyclopediaWindow.EncyclopediaEntry { title = "Traits", text = "", level = 1 } };
            entries.AddRange(Content.traits.Select(t => new EncyclopediaWindow.EncyclopediaEntry { title = t.name, text = t.info, level = 2 }));
            EncyclopediaWindow window = Make.Component<EncyclopediaWindow>(go, e =>
            {
                Serialized.Set(e, "mainText", Make.Text(go, "Text"));
                Serialized.Set(e, "contentTextPrefab", entry.GetComponent<TextMeshProUGUI>());
                Serialized.Set(e, "baseEntry", Make.Text(go, "Contents"));
                Serialized.Set(e, "encyclopedia", new EncyclopediaWindow.Encyclopedia { content = entries });
            });
            TMP_InputField search = Make.Component<TMP_InputField>(Make.Ui(go, "Search"));
            // The search method runs on every change of the field's text, not only when editing
            // ends.
            UnityEventTools.AddPersistentListener<string>(search.onValueChanged, window.SearchInEncyclopedia);
            return window;
        }

        /// <summary>The game menu (GameMenuWindow): settings kept in PlayerPrefs, options, quit, feedback links.</summary>
        static GameObject GameMenu()
        {
            GameObject menu = Make.Ui(windows, "Game menu");
            Make.Component<DragAndDropUI>(menu);
            GameObject settings = Make.Ui(menu, "Settings");
            // startDisabled is set on GameMenuWindow because the menu object is not created
            // inactive the way Window's objects are.
            GameMenuWindow window = Make.Component<GameMenuWindow>(menu, w => Serialized.Set(w, "startDisabled", true));
            Toggle labels = Make.Toggle(settings, "Floating town labels", "Floating town labels");
            // Writing m_IsOn directly skips Toggle's isOn setter, and no listener is attached yet
            // anyway, so no change event fires while the toggle is built.
            Serialized.Set(labels, "m_IsOn", true);
            UnityEventTools.AddPersistentListener<bool>(labels.onValueChanged, window.setFloatingTownLabels);
            UnityEventTools.AddPersistentListener<bool>(Make.Toggle(settings, "Edge scrolling", "Edge scrolling").onValueChanged, window.ToggleEdgeScrolling);
            // The label offset slider runs from -1 to 1 and starts at 0.
            UnityEventTools.AddPersistentListener<float>(SliderOf(settings, "Town label offset", -1, 1, 0).onValueChanged, window.setTownLabelOffset);
            GameObject autosave = Make.Ui(settings, "Autosave");
            TMP_Dropdown autosaveDropdown = Make.Dropdown(autosave, d =>
            {
                d.captionText = Make.Text(autosave, "Label");
                // setTownLabelOffset and SetAutosave get the new value each time it changes.
                // Options sit at indices 0 ("Off") to 5 ("Every 16 turns"), and SetAutosave
                // receives that index.
                d.AddOptions(new List<string> { "Off", "Every turn", "Every 2 turns", "Every 4 turns", "Every 8 turns", "Every 16 turns" });
            });
            Serialized.Set(window, "autosaveDropDown", autosaveDropdown);
            UnityEventTools.AddPersistentListener<int>(autosaveDropdown.onValueChanged, window.SetAutosave);

            GameObject options = Make.Ui(menu, "Options");
            // This local helper makes a named child under Options that carries a
            // MenuOptionController, configured by the given callback.
            MenuOptionController Option(string name, Action<MenuOptionController> set) => Make.Component<MenuOptionController>(Make.Ui(options, name), set);
            // The text "2" is set before the listener is attached at the next lines, so
            // setCanvasUIScale is not called while the menu is built.
            TMP_InputField scaleField = Make.Component<TMP_InputField>(Make.Ui(options, "UI scale"), f => { f.textComponent = Make.Text(f.gameObject, "Text"); f.text = "2"; });
            MenuOptionController scale = Option("Scale", o => Serialized.Set(o, "inputField", scaleField));
            UnityEventTools.AddPersistentListener<string>(scaleField.onValueChanged, scale.setCanvasUIScale);
            MenuOptionController volume = Option("Sound", o =>
            {
                Serialized.Set(o, "exposedParameter", "MasterVolume");
                // The controller gets a new AudioMixer named "Main mixer" and "MasterVolume" as
                // the parameter it drives.
                Serialized.Set(o, "MainMixer", new UnityEngine.Audio.AudioMixer { name = "Main mixer" });
            });
            // The volume slider runs from 0.0001 to 1 and starts at 1.
            UnityEventTools.AddPersistentListener<float>(SliderOf(volume.gameObject, "Volume", 0.0001f, 1, 1).onValueChanged, volume.SetVolume);
            MenuOptionController graphics = Option("Graphics", o => Serialized.Set(o, "urpAsset", Content.Asset<UniversalRenderPipelineAsset>("Render pipeline")));
            // The render scale slider runs from 0.5 to 2 and starts at 1.
            UnityEventTools.AddPersistentListener<float>(SliderOf(graphics.gameObject, "Render scale", 0.5f, 2, 1).onValueChanged, graphics.SetRenderScale);
            // The frame cap slider runs from 30 to 240 and starts at 60. Its value text is a child
            // of the slider.
            Slider frameCap = SliderOf(graphics.gameObject, "Frame cap", 30, 240, 60);
            Serialized.Set(graphics, "outputText", Make.Text(frameCap.gameObject, "Value"));
            // Two listeners go on the same event, added in this order: first the cap is applied,
            // then the text is updated.
            UnityEventTools.AddPersistentListener<float>(frameCap.onValueChanged, graphics.SetFrameCap);
            UnityEventTools.AddPersistentListener<float>(frameCap.onValueChanged, graphics.SetOutputText);
            // Main menu and quit are wired to the graphics option's controller; the method is the
            // same whichever MenuOptionController the call goes to.
            UnityEventTools.AddVoidPersistentListener(Make.Button(options, "Main menu", "Main menu").onClick, graphics.ReturnToMainMenu);
            UnityEventTools.AddVoidPersistentListener(Make.Button(options, "Quit", "Quit").onClick, graphics.QuitGame);

            GameObject links = Make.Ui(menu, "Links");
            FeedbackManager feedback = Make.Component<FeedbackManager>(links);
            // Each link button calls its own FeedbackManager method; the addresses themselves are
            // not set here.
            UnityEventTools.AddVoidPersistentListener(Make.Button(links, "Feedback", "Feedback").onClick, feedback.GoToFeedbackPage);
            UnityEventTools.AddVoidPersistentListener(Make.Button(links, "Subscribe", "Subscribe").onClick, feedback.GoToSubscribePage);
            UnityEventTools.AddVoidPersistentListener(Make.Button(links, "Wiki", "Wiki").onClick, feedback.GoToWikiPage);
            UnityEventTools.AddVoidPersistentListener(Make.Button(links, "Steam", "Steam").onClick, feedback.GoToSteam);
            return menu;
        }

        /// <summary>
        /// Any slider built here starts with the range and value given by its caller.
        /// </summary>
        static Slider SliderOf(GameObject parent, string name, float min, float max, float value)
        {
            // min and max must be set before value, because a Slider clamps its value to the
            // current range, which is 0 to 1 by default. Setting the frame cap to 60 first would
            // clamp it to 1, and later raising the maximum would not bring it back.
            return Make.Component<Slider>(Make.Ui(parent, name), s => { s.minValue = min; s.maxValue = max; s.value = value; });
        }

        /// <summary>
        /// The town and regiment panels read objects made by other parts through SceneComponent, so
        /// those parts must have run first.
        /// </summary>
        [Part(67)]
        static void GamePanels()
        {
            TownPanel(Make.Ui(canvas, "Town panel"));
            RegimentPanel(Make.Ui(canvas, "Regiment panel"));

            GameObject armies = Make.Ui(canvas, "Armies");
            GameObject list = Make.Ui(armies, "Regiments");
            GameObject row = Make.Ui(list, "Regiment");
            var reference = Make.Component<RegimentBriefInfoUI>(row, r =>
            {
                // Range(1, 3) yields three images, "Recruit 1" to "Recruit 3", in that order.
                r.recImages = Enumerable.Range(1, 3).Select(i => Make.Image(row, "Recruit " + i)).ToArray();
                r.toolTip = Make.Component<ToolTipUI>(row);
            });
            // The list's RectTransform is the scroll view that ToggleScrollView shows or hides,
            // and the row built above is the reference item.
            ArmiesAnalysisUI armiesUI = Make.Component<ArmiesAnalysisUI>(armies, a => { a.referenceInfoUI = reference; a.scrollView = (RectTransform)list.transform; });
            GameObject show = Make.Ui(armies, "Show");
            // An Image goes on the object before the SpriteSwapToggle, so the toggle's object has
            // an image.
            Make.Component<Image>(show);
            SpriteSwapToggle toggle = Make.Component<SpriteSwapToggle>(show, t =>
            {
                Serialized.Set(t, "onSprite", Content.Sprite("armies shown"));
                Serialized.Set(t, "offSprite", Content.Sprite("armies hidden"));
                // The toggle starts on, showing the armies sprite. The field is written directly,
                // before the listener below is attached.
                Serialized.Set(t, "m_IsOn", true);
            });
            UnityEventTools.AddPersistentListener<bool>(toggle.onValueChanged, armiesUI.ToggleScrollView);
        }

        /// <summary>The right bar's town panel: name (rename), flag, influences, logistics, citizen cards, assemble.</summary>
        static void TownPanel(GameObject panel)
        {
            GameObject city = Make.Ui(panel, "City");
            GameObject nameField = Make.Ui(city, "Name");
            // The field's text component is a child named "Text" under the Name object.
            TMP_InputField name = Make.Component<TMP_InputField>(nameField, f => f.textComponent = Make.Text(nameField, "Text"));
            Image flag = Make.Image(city, "Flag");
            GameObject influences = Make.Ui(city, "Influences");
            InfluencesUI influencesUI = Make.Component<InfluencesUI>(influences, i =>
            {
                Serialized.Set(i, "separator", Make.Ui(influences, "Separator").transform);
                // Three fixed influence lines are built, "Influence 1" to "Influence 3", each with
                // a flag, a nation name and a value.
                Serialized.Set(i, "influenceObjects", Enumerable.Range(1, 3).Select(n =>
                {
                    GameObject line = Make.Ui(influences, "Influence " + n);
                    return new InfluencesUI.InfluenceUIObjects { flagImage = Make.Image(line, "Flag"), factionNameText = Make.Text(line, "Nation"), influenceText = Make.Text(line, "Value") };
                }).ToList());
            });
            // Unlike the logistics window's template, this row is created active.
            LogisticsInfoUI logistics = LogisticsRow(city, true);
            GameObject citizens = Make.Ui(panel, "Citizens");
            // The citizen card is a hidden template that TownAnalysisUI gets as its reference.
            CitizenAnalysisUI card = CitizenCard(citizens);
            Button assemble = Make.Button(panel, "Assemble", "Assemble");
            // If no root holds a TownSoundsHandler yet, this gives null, and the Set call further
            // down then fails on the null target.
            TownSoundsHandler sounds = SceneComponent<TownSoundsHandler>(); // the town ambience of the scene's sound
            TownAnalysisUI townUI = Make.Component<TownAnalysisUI>(panel, t =>
            {
                Serialized.Set(t, "referenceCitizenAnalysisUI", card);
                Serialized.Set(t, "AssemblyButton", assemble);
                Serialized.Set(t, "AssemblyCountText", Make.Text(assemble.gameObject, "Count"));
                Serialized.Set(t, "CityUIPanel", city);
                Serialized.Set(t, "CityNameText", name);
                Serialized.Set(t, "logisticsInfoUI", logistics);
                Serialized.Set(t, "CityOwnerFlagImage", flag);
                Serialized.Set(t, "FactionNameToolTipUI", Make.Component<ToolTipUI>(flag.gameObject));
                Serialized.Set(t, "influencesUI", influencesUI);
                Serialized.Set(t, "soundsHandler", sounds);
            });
            // The link goes both ways, and this half can be set only after TownAnalysisUI exists,
            // which is why it comes after the component is made.
            Serialized.Set(sounds, "townAnalysisUI", townUI);
            // onEndEdit fires when editing ends, so the town is renamed once rather than on every
            // keystroke.
            UnityEventTools.AddPersistentListener<string>(name.onEndEdit, townUI.RenameTown);
            UnityEventTools.AddVoidPersistentListener(assemble.onClick, townUI.AssembleSelected);
        }

        /// <summary>A citizen card (closed until the town panel takes it): portrait, name, level, labor, needs, traits, history.</summary>
        static CitizenAnalysisUI CitizenCard(GameObject parent)
        {
            GameObject card = Make.Ui(parent, "Citizen", active: false);
            GameObject traits = Make.Ui(card, "Traits");
            GameObject extra = Make.Ui(card, "Details");
            return Make.Component<CitizenAnalysisUI>(card, c =>
            {
                // The trait template is stored first, then read back through Serialized.Get and
                // hidden, so it never shows as a trait of its own.
                Serialized.Set(c, "referenceSmallTraitImage", Make.Image(traits, "Trait"));
                ((Image)Serialized.Get(c, "referenceSmallTraitImage")).gameObject.SetActive(false);
                Serialized.Set(c, "PortraitImage", Make.Component<PortraitImage>(Make.Ui(card, "Portrait")));
                // The field name is used exactly as the component declares it; Set throws
                // MissingFieldException if no such field is found on the type or its bases.
                Serialized.Set(c, "levelImageLoopkupTable", Content.levelBadges);
                Image level = Make.Image(card, "Level");
                Serialized.Set(c, "levelImage", level);
                Serialized.Set(c, "levelTooltip", Make.Component<ToolTipUI>(level.gameObject));
                Serialized.Set(c, "luxuryRequirement", Make.Image(extra, "Luxury"));
                Serialized.Set(c, "foodRequirement", Make.Image(extra, "Food", Content.meal.sprite));
                Serialized.Set(c, "arrowImage", Make.Ui(card, "Arrow"));
                Serialized.Set(c, "ExtraInfoPanel", extra);
                // The extra-info panel's shown height is set to 40 as a float.
                Serialized.Set(c, "extraInfoPanelShownHeight", 40f);
                Serialized.Set(c, "laborImage", Make.Image(extra, "Labor", Content.Sprite("labor")));
                Serialized.Set(c, "laborText", Make.Text(extra, "Labor value"));
                Serialized.Set(c, "laborBoostImage", Make.Image(extra, "Labor boost", Content.Sprite("labor boost")));
                Serialized.Set(c, "laborBoostText", Make.Text(extra, "Labor boost value"));
                Serialized.Set(c, "NameText", Make.Text(card, "Name"));
                Serialized.Set(c, "PersonalHistoryText", Make.Text(extra, "History"));
                // AssembleToggle is assigned directly rather than through Serialized.Set.
                c.AssembleToggle = Make.Toggle(card, "Assemble", "Assemble");
            });
        }

        /// <summary>The right bar's regiment panel: a card per recruit of the selected regiment, the speech bubble.</summary>
        static void RegimentPanel(GameObject panel)
        {
            GameObject cards = Make.Ui(panel, "Recruits");
            // The speech bubble starts hidden. RegimentAnalysisUI gets its RectTransform, its text
            // and a CanvasGroup on it.
            GameObject bubble = Make.Ui(panel, "Speech bubble", active: false);
            RecruitAnalysisUI card = RecruitCard(cards);
            RegimentAnalysisUI regimentUI = Make.Component<RegimentAnalysisUI>(panel, r =>
            {
                Serialized.Set(r, "referenceRecruitAnalysisUI", card);
                Serialized.Set(r, "speechBubble", (RectTransform)bubble.transform);
                Serialized.Set(r, "speechBubbleText", Make.Text(bubble, "Text"));
                Serialized.Set(r, "speechBubbleCanvasGroup", Make.Component<CanvasGroup>(bubble));
            });
            // Like the town sounds, the SpeechHandler comes from another part. Without one, the
            // Set call two lines down fails on a null target.
            SpeechHandler speech = SceneComponent<SpeechHandler>(); // the voice lines of the scene's sound
            // The handler and the regiment UI each get a field pointing at the other.
            Serialized.Set(speech, "regimentAnalysisUI", regimentUI);
            Serialized.Set(regimentUI, "speechHandler", speech);
        }

        /// <summary>A recruit card (closed until the regiment panel takes it): portrait, name, points, level, combat
        /// values, wage, needs, trait icons, history.</summary>
        static RecruitAnalysisUI RecruitCard(GameObject parent)
        {
            GameObject card = Make.Ui(parent, "Recruit", active: false);
            GameObject traits = Make.Ui(card, "Traits");
            GameObject extra = Make.Ui(card, "Details");
            return Make.Component<RecruitAnalysisUI>(card, c =>
            {
                // This local helper makes an image under Traits and deactivates it, so each
                // template stays hidden.
                Image Template(string name)
                {
                    Image image = Make.Image(traits, name);
                    image.gameObject.SetActive(false);
                    return image;
                }
                // Two hidden templates are made, a large trait image and a small one.
                Serialized.Set(c, "referenceLargeTraitImage", Template("Large trait"));
                Serialized.Set(c, "referenceSmallTraitImage", Template("Trait"));
                Serialized.Set(c, "PortraitImage", Make.Component<PortraitImage>(Make.Ui(card, "Portrait")));
                Serialized.Set(c, "NameText", Make.Text(card, "Name"));
                Serialized.Set(c, "hitPointsText", Make.Text(card, "HP"));
                Serialized.Set(c, "actionPointsText", Make.Text(card, "AP"));
                // The field name is used exactly as declared on the component.
                Serialized.Set(c, "diciplineText", Make.Text(card, "DP"));
                Serialized.Set(c, "XPText", Make.Text(card, "XP"));
                Image level = Make.Image(card, "Level");
                Serialized.Set(c, "levelImage", level);
                Serialized.Set(c, "levelTooltip", Make.Component<ToolTipUI>(level.gameObject));
                Serialized.Set(c, "levelImageLookupTable", Content.levelBadges);
                Serialized.Set(c, "rangedAttackImage", Make.Image(extra, "Ranged"));
                // These three sprites are the choices the card has for its ranged-attack image.
                Serialized.Set(c, "balisticRangedSprite", Content.Sprite("ballistic"));
                Serialized.Set(c, "nonbalisticRangedSprite", Content.Sprite("ranged"));
                Serialized.Set(c, "noRangedSprite", Content.Sprite("melee only"));
                Serialized.Set(c, "rangedAttackText", Make.Text(extra, "Ranged attack"));
                Serialized.Set(c, "meleeAttackText", Make.Text(extra, "Melee attack"));
                Serialized.Set(c, "rangeText", Make.Text(extra, "Range"));
                Serialized.Set(c, "armorText", Make.Text(extra, "Armor"));
                Serialized.Set(c, "wageText", Make.Text(extra, "Wage"));
                Serialized.Set(c, "foodRequirement", Make.Image(extra, "Food", Content.meal.sprite));
                Serialized.Set(c, "luxuryRequirement", Make.Image(extra, "Luxury"));
                Serialized.Set(c, "ExtraInfoPanel", extra);
                // As on the citizen card, the extra-info panel's shown height is 40.
                Serialized.Set(c, "extraInfoPanelShownHeight", 40f);
                Serialized.Set(c, "PersonalHistoryText", Make.Text(extra, "History"));
            });
        }

        /// <summary>The component that another part of the scene being built made.</summary>
        static T SceneComponent<T>() where T : Component => s_Roots.Select(r => r.GetComponentInChildren<T>(true)).FirstOrDefault(c => c != null);
    }
}
