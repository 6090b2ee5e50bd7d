// Scene 1: the canvas with UIManager (the HUD it updates, the marker materials, the windows it opens), the event log
// (EventReporter and EventReporterText) and the minimap; the world-space texts that float over the map (PrivaDex texts, translated as they are set).
using Aoiti.Animations;
using Aoiti.UI;
using PrivaDex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// GameUI sets this field, and other parts read it; Window&lt;T&gt;, for example, parents
        /// every window under it. It is null until GameUI has run.
        /// </summary>
        static GameObject canvas;
        /// <summary>
        /// Kept so that later parts can reach the HUD's controls, such as the End turn button the
        /// tutorial points at.
        /// </summary>
        static UIManager uiManager;

        [Part(50)]
        static void GameUI()
        {
            canvas = Root("Canvas", true);
            Make.Component<Canvas>(canvas);
            // The floating prefabs go under their own root rather than under the canvas.
            GameObject texts = Root("Floating texts");
            uiManager = Make.Component<UIManager>(canvas, ui =>
            {
                // Type.GetFields() returns the public fields, so every public Material field gets
                // a material named after the field, and a new one is covered without editing this
                // loop. DirectionalSpriteMaterial fields are read, not replaced: the object
                // already in the field gets its spriteMaterial, and a null one would throw.
                foreach (var field in typeof(UIManager).GetFields())
                {
                    if (field.FieldType == typeof(Material))
                    {
                        field.SetValue(ui, Make.Material(field.Name));
                    }
                    else if (field.FieldType == typeof(UIManager.DirectionalSpriteMaterial))
                    {
                        ((UIManager.DirectionalSpriteMaterial)field.GetValue(ui)).spriteMaterial = Make.Material(field.Name);
                    }
                }
                ui.VesselResourceType = Content.vessel;
                ui.VagonResourceType = Content.wagon;
                // The floating text and sprite templates are created inactive, and each text
                // starts with an empty SmartString in its loc_text field.
                ui.FloatingPrefabText = Make.Component<PrivaDexTMPro_Text>(Make.Child(texts, "Floating text", active: false), t => Serialized.Set(t, "loc_text", new SmartString("")));
                ui.FloatingPrefabSprite = Make.Component<SpriteRenderer>(Make.Child(texts, "Floating sprite", active: false), s => s.sprite = Content.blank);
                ui.PersistentFloatingPrefabText = Make.Component<PrivaDexTMPro_Text>(Make.Child(texts, "Persistent floating text", active: false), t => Serialized.Set(t, "loc_text", new SmartString("")));
            });

            GameObject hud = Make.Ui(canvas, "HUD");
            uiManager.DateText = Make.Text(hud, "Date");
            uiManager.WealthText = Make.Text(hud, "Wealth");
            // The tooltip sits on the wealth text's own object.
            uiManager.WealthTooltip = Make.Component<ToolTipUI>(uiManager.WealthText.gameObject);
            uiManager.PartyCountText = Make.Text(hud, "Parties");
            uiManager.VesselCountText = Make.Text(hud, "Vessels");
            uiManager.VagonCountText = Make.Text(hud, "Wagons");
            uiManager.LocalPlayerFlagImage = Make.Image(hud, "Local player flag");
            uiManager.ActivePlayerFlagImage = Make.Image(Make.Ui(hud, "Active player"), "Flag");
            uiManager.EndTurnButton = Make.Button(hud, "End turn", "End turn", () => testMoveArmy.SendEndTurnCommandThroughButton());
            // The button's animator gets the idle and ready sets and starts on idle.
            uiManager.EndTurnAnimator = Make.Component<SpriteAnimator>(uiManager.EndTurnButton.gameObject, a => { a.spriteCollection = Content.Animations("End turn button", "idle", "ready"); a.activeAnimation = "idle"; });

            // true marks this minimap as the main one.
            Minimap(hud, "Minimap", true);

            GameObject log = Make.Ui(canvas, "Event log");
            // The reporter gets the proposal image, the report sounds, and an AudioSource added on
            // the log object itself.
            Make.Component<EventReporter>(log, r =>
            {
                r.DiplomaticProposalImage = Content.texture;
                Serialized.Set(r, "reportSounds", Content.reportSounds);
                Serialized.Set(r, "audioSource", Make.Component<AudioSource>(log));
            });
            // Report rows stack vertically under the log's Reports object.
            Make.Component<VerticalLayoutGroup>(Make.Ui(log, "Reports"));
            Make.Component<EventReporterText>(Make.Ui(log, "Log"), t => t.initialTextMargins = Vector4.zero);

            // Each window is built by Window<T>, which sets its Base, text, image and OK button
            // before the extra settings passed here run.
            uiManager.modalWindow = Window<ModalWindow>("Modal window");
            uiManager.EndGameSceneWindow = Window<EndGameModalWindow>("End game window", w => w.titleText = Make.Text(w.modalBase, "Title"));
            uiManager.upgradeWindow = Window<UpgradeWindow>("Upgrade window", w =>
            {
                // The option template starts inactive inside the window's Base, and
                // referenceButton holds its UpgradeOptionButton.
                GameObject option = Make.Ui(w.modalBase, "Option", active: false);
                Serialized.Set(w, "referenceButton", Make.Component<UpgradeOptionButton>(option, o => { o.rectTransform = (RectTransform)option.transform; o.button = Make.Component<Button>(option); }));
                Serialized.Set(w, "Cancel", Make.Button(w.modalBase, "Cancel", "Cancel", w.CancelUpgrade));
                Serialized.Set(w, "canvas", canvas.GetComponent<Canvas>());
            });
            // The loading window's object starts inactive; its bar and percent text are set by
            // field name.
            uiManager.loadingScene = Make.Component<LoadSceneWindow>(Make.Ui(canvas, "Loading", active: false), l =>
            {
                Serialized.Set(l, "loadBar", Make.Image(l.gameObject, "Bar"));
                Serialized.Set(l, "percentText", Make.Text(l.gameObject, "Percent"));
            });
            // The message and modal window prefabs come from Content, apart from the scene windows
            // built above.
            uiManager.MessageWindowPrefab = Content.messageWindowPrefab;
            uiManager.ModalWindowPrefab = Content.modalWindowPrefab;
        }

        static Minimap Minimap(GameObject parent, string name, bool main)
        {
            GameObject go = Make.Ui(parent, name);
            // The RawImage is added before the Minimap on the same object.
            Make.Component<RawImage>(go);
            return Make.Component<Minimap>(go, m =>
            {
                // mainMinimap and the tooltip are set by field name; GameUI passes true for the
                // HUD's minimap.
                Serialized.Set(m, "mainMinimap", main);
                Serialized.Set(m, "toolTipUI", Make.Component<ToolTipUI>(go));
            });
        }

        /// <summary>A modal window: the window object holds the script; its "Base" (text, image, one button) shows while it is open.</summary>
        static T Window<T>(string name, System.Action<T> settings = null) where T : ModalWindow
        {
            GameObject go = Make.Ui(canvas, name);
            // Base starts inactive, while the window's script sits on the active parent object.
            GameObject windowBase = Make.Ui(go, "Base", active: false);
            return Make.Component<T>(go, w =>
            {
                w.modalBase = windowBase;
                w.textContent = Make.Text(windowBase, "Text");
                w.modalImage = Make.Image(windowBase, "Image");
                // Every window starts with exactly one button, labelled OK, under a Buttons
                // object.
                w.buttons = new System.Collections.Generic.List<Button> { Make.Button(Make.Ui(windowBase, "Buttons"), "Button", "OK") };
                // settings runs inside the setup lambda after modalBase is set, so callers can
                // build their extra parts under w.modalBase.
                settings?.Invoke(w);
            });
        }
    }
}
