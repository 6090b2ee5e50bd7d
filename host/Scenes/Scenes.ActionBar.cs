// Scene 1: the units' UI. The action bar (ActionAbilityManager with its template ActionButton: label, image, tooltip,
// repeat toggle), the assemble-party window (AssemblePartyWindow, opened by the HUD's Assemble button), the battle
// indicator and the battle arrow that an attack hint shows, the move path's arrow art, and the upgrade window's option, depth columns and
// intellectual-good button (the level-up choice).
using Aoiti.Traits;
using Aoiti.UI;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// Order 51 places the action bar first among this file's parts. Parts.Run sorts by the
        /// order number and not by position in the file, so they run 51, 52, 53, then
        /// GameUpgradeChoice at 54, and GameMoveHints at 55 last.
        /// </summary>
        [Part(51)]
        static void GameActionBar()
        {
            GameObject bar = Make.Ui(canvas, "Action bar");
            // The one button built here is a template. Its Image and Button are added to the same
            // object before the ActionButton, so the GetComponent calls inside the lambda find the
            // two components just added.
            GameObject template = Make.Ui(bar, "Action button");
            Make.Component<Image>(template, i => i.sprite = Content.blank);
            Make.Component<Button>(template);
            ActionButton button = Make.Component<ActionButton>(template, b =>
            {
                b.button = template.GetComponent<Button>();
                b.image = template.GetComponent<Image>();
                b.text = Make.Text(template, "Label");
                b.toolTipUI = Make.Component<ToolTipUI>(template);
                b.repeatToggle = Make.Toggle(template, "Repeat", "repeat");
            });
            Image spacer = Make.Image(bar, "Spacer");
            // The manager's fields are set by name as strings. A renamed field on
            // ActionAbilityManager is therefore not caught by the compiler. The template is handed
            // over as TemplateButton, and the spacer image, a sibling of the template under the
            // bar, as spacer.
            Make.Component<ActionAbilityManager>(bar, m =>
            {
                Serialized.Set(m, "TemplateButton", button);
                Serialized.Set(m, "spacer", spacer);
                // Labels use white when an action is usable and gray when it is unavailable.
                Serialized.Set(m, "normalFontColor", Color.white);
                Serialized.Set(m, "unavailableFontColor", Color.gray);
            });
        }

        [Part(52)]
        static void GameAssemblePartyWindow()
        {
            // The window starts inactive. Both its Close button and the HUD's Assemble button call
            // ShowHideWindow, so the same call opens and closes it.
            GameObject go = Make.Ui(canvas, "Assemble party", active: false);
            GameObject recruits = Make.Ui(go, "Recruits");
            GameObject item = Make.Ui(recruits, "Recruit");
            // The window component is made before the item's RecruitInfoUI because the item's
            // lambda wires its toggle to window.UpdateSelected.
            AssemblePartyWindow window = Make.Component<AssemblePartyWindow>(go);
            Make.Component<RecruitInfoUI>(item, r =>
            {
                r.toggle = Make.Toggle(item, "Select", "");
                Serialized.Set(r, "recruitImage", Make.Image(item, "Portrait"));
                Serialized.Set(r, "recruitNameText", Make.Text(item, "Name"));
                // Every change to a recruit's tick calls UpdateSelected. The listener is
                // persistent, so it is stored on the event the way an Inspector-wired one would
                // be.
                UnityEventTools.AddVoidPersistentListener(r.toggle.onValueChanged, window.UpdateSelected);
            });
            Serialized.Set(window, "referenceRecruitInfoUIitem", item.GetComponent<RecruitInfoUI>());
            // The count text starts at "0/3", matching a window with nothing ticked.
            Serialized.Set(window, "selectedCountText", Make.Text(go, "Selected", "0/3"));
            Button assemble = Make.Button(go, "Assemble", "Assemble party", window.Assemble);
            assemble.interactable = false; // as the window leaves it with nothing ticked
            Serialized.Set(window, "assembleButton", assemble);
            Serialized.Set(window, "retireButton", Make.Button(go, "Retire", "Retire", window.RetireAll));
            Make.Button(go, "Close", "Close", window.ShowHideWindow);
            // Transform.Find returns null when the canvas has no direct child named HUD, and
            // reading .gameObject from null throws. This part therefore needs that HUD object to
            // exist before it runs.
            Make.Button(canvas.transform.Find("HUD").gameObject, "Assemble", "Assemble", window.ShowHideWindow);
        }

        [Part(53)]
        static void GameBattleIndicator()
        {
            GameObject go = Make.Ui(canvas, "Battle indicator");
            GameObject attacker = Make.Ui(go, "Attacker"), defender = Make.Ui(go, "Defender");
            Make.Component<BattleIndicator>(go, b =>
            {
                // The indicator is flagged as living in the canvas and as following the units it
                // compares.
                b.InCanvas = true;
                b.followUnits = true;
                Serialized.Set(b, "attackStrengthText", Make.Text(attacker, "Strength"));
                Serialized.Set(b, "attackerDamageChangeText", Make.Text(attacker, "Damage"));
                Serialized.Set(b, "attackerArt", Make.Image(attacker, "Art").transform);
                Serialized.Set(b, "attackerPanel", attacker.transform);
                Serialized.Set(b, "defenderStrengthText", Make.Text(defender, "Strength"));
                Serialized.Set(b, "defenderDamageChangeText", Make.Text(defender, "Damage"));
                Serialized.Set(b, "defenderArt", Make.Image(defender, "Art").transform);
                Serialized.Set(b, "defenderPanel", defender.transform);
                // The attack-type mark is a SpriteRenderer on a plain child, not a UI Image. It
                // takes one of the three sprites set below: melee only, ranged only, or both.
                Serialized.Set(b, "attackTypeIndicatorSpriteRenderer", Make.Component<SpriteRenderer>(Make.Child(go, "Attack type")));
                Serialized.Set(b, "MeleeOnlyTypeSprite", Content.Sprite("melee"));
                Serialized.Set(b, "RangeOnlyTypeSprite", Content.Sprite("ranged"));
                Serialized.Set(b, "BothRangedAndMeleeTypeSprite", Content.Sprite("melee and ranged"));
            });

            // The battle arrow is made with Root rather than under the canvas. Its head and tail
            // are SpriteRenderers that start with the blank sprite.
            GameObject arrow = Root("Battle arrow");
            Make.Component<BattleArrow>(arrow, a =>
            {
                Serialized.Set(a, "Arrow", Make.Component<SpriteRenderer>(Make.Child(arrow, "Arrow"), s => s.sprite = Content.blank));
                Serialized.Set(a, "Tail", Make.Component<SpriteRenderer>(Make.Child(arrow, "Tail"), s => s.sprite = Content.blank));
                Serialized.Set(a, "tailTrim", 0.5f);
            });
        }

        /// <summary>The move path's arrow art (UIManager's directional sprite materials): a sprite for each pair of sides a
        /// path step joins, and for each side a path's end comes in by.</summary>
        [Part(55)]
        static void GameMoveHints()
        {
            // There are four materials: reachable and unreachable paths, each with a step variant
            // and an end variant. The end flag picks which of the two loop shapes below fills that
            // material.
            foreach (var (material, end) in new[] { (uiManager.ReachableMoveCurveHintSpriteMaterial, false), (uiManager.ReachableMoveCurveHintEndSpriteMaterial, true),
                (uiManager.UnreachableMoveCurveHintSpriteMaterial, false), (uiManager.UnreachableMoveCurveHintEndSpriteMaterial, true) })
            {
                // Each material gets a new list, so running this part again replaces the rules
                // instead of appending duplicates.
                material.directionToSprite = new System.Collections.Generic.List<Aoiti.Maps.TileRule>();
                for (int from = 0; from < 6; from++)
                {
                    // For a step, to runs from from+1 up to 5, so each unordered pair of distinct
                    // sides appears once: 5+4+3+2+1 = 15 rules. For an end, to equals from, giving
                    // one rule per side, 6 rules. Across the four materials that makes 15+6+15+6 =
                    // 42 rules.
                    for (int to = end ? from : from + 1; to < (end ? from + 1 : 6); to++)
                    {
                        var rule = new Aoiti.Maps.TileRule { sprite = Content.Sprite(end ? "path end" : "path") };
                        // For an end rule, from and to are equal, so the same flag is set twice
                        // and only one side is connected. For a step with from 1 and to 3,
                        // northeast and west are set.
                        foreach (int side in new[] { from, to })
                        {
                            // Sides 0 to 4 map to east, northeast, southeast, west and southwest.
                            // Side 5 falls to the default case and becomes northwest.
                            switch (side)
                            {
                                case 0: rule.eastConnected = true; break;
                                case 1: rule.northeastConnected = true; break;
                                case 2: rule.southeastConnected = true; break;
                                case 3: rule.westConnected = true; break;
                                case 4: rule.southwestConnected = true; break;
                                default: rule.northwestConnected = true; break;
                            }
                        }
                        material.directionToSprite.Add(rule);
                    }
                }
            }
        }

        /// <summary>The parts of the upgrade window (scene UI) that the level-up choice fills: an option's art, label and
        /// marks, the depth columns of the upgrade tree, and a button for each intellectual good.</summary>
        [Part(54)]
        static void GameUpgradeChoice()
        {
            UpgradeWindow window = uiManager.upgradeWindow;
            // This fills the reference option already held by the existing upgrade window instead
            // of making a new one. The window and its referenceButton must therefore be in place
            // on uiManager before this part runs.
            var option = (UpgradeOptionButton)Serialized.Get(window, "referenceButton");
            GameObject go = option.gameObject;
            Serialized.Set(option, "buttonImage", Make.Component<Image>(go, i => i.sprite = Content.blank));
            Serialized.Set(option, "text", Make.Text(go, "Label"));
            Serialized.Set(option, "tooltip", Make.Component<ToolTipUI>(go));
            // Two marks sit on the option: the already-has mark and the blocked mark. Each gets
            // its own sprite.
            Serialized.Set(option, "AlreadyHasImage", Make.Image(go, "Already has", Content.Sprite("already has")));
            Serialized.Set(option, "CannotUpgradeImage", Make.Image(go, "Blocked", Content.Sprite("blocked")));
            Serialized.Set(option, "ResourceImage", Make.Image(go, "Resource"));
            Serialized.Set(option, "unavailableColor", Color.gray);
            // The Pipe holds a Line image, and its RectTransform is handed to the option as the
            // dependency pipe.
            GameObject pipe = Make.Ui(go, "Pipe");
            Make.Image(pipe, "Line");
            Serialized.Set(option, "dependency_pipe_transform", (RectTransform)pipe.transform);

            // Three columns, named Depth 0 to Depth 2, are made under modalBase. Each stacks its
            // children with a VerticalLayoutGroup, and the array goes to depth_parents in index
            // order.
            var columns = new RectTransform[3];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = (RectTransform)Make.Ui(window.modalBase, "Depth " + i).transform;
                Make.Component<VerticalLayoutGroup>(columns[i].gameObject);
            }
            Serialized.Set(window, "depth_parents", columns);
            // The book button starts with an empty label. Clicking it calls SetResponse with
            // Content.book.
            Button book = Make.Button(window.modalBase, "Book", "", () => window.SetResponse(Content.book));
            // The window's ResourceButtons dictionary is read back and filled in place, so the
            // entry added below is keyed by Content.book.
            var goods = (SerializableDictionary<Aoiti.Industry.ResourceType, UpgradeWindow.resourceButtonInfo>)Serialized.Get(window, "ResourceButtons");
            // The text is the button's child named Label. The format string's {0} is the slot the
            // window fills with a count.
            goods[Content.book] = new UpgradeWindow.resourceButtonInfo { button = book, text = book.transform.Find("Label").GetComponent<TextMeshProUGUI>(), format = "Write {0} book(s)" };
        }
    }
}
