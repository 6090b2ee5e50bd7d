/*
 * Builds the action-ability buttons for the regiment selected in TestMoveArmy, with one pooled
 * button per distinct ActionAbility found across its recruits' traits. Each button collects the
 * commands that recruits could produce for that ability. ShowActionButtons runs from OnGUI, so the
 * list is rebuilt on every GUI event: the pool is cleared, buttons are fetched or merged, leftover
 * pooled buttons are hidden, and usable buttons plus a spacer are ordered in the hierarchy. Start
 * must run first to set up the pool. Two obsolete helpers perform a direct heal on a regiment.
 */
using System;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Pathfinding;
using Aoiti.UI;
using PrivaDex;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.Traits
{
    public class ActionAbilityManager : MonoBehaviour
    {
        /// <summary>
        /// Shared instance, assigned in Start only while still null, so the first manager to start
        /// keeps it.
        /// </summary>
        public static ActionAbilityManager main;

        [SerializeField] ActionButton TemplateButton;
        [SerializeField] goPool<ActionButton> actionButtonPool;
        [SerializeField] Image spacer;
        [SerializeField] Color normalFontColor;
        [SerializeField] Color unavailableFontColor;

        // Start is called before the first frame update
        void Start()
        {
            if (main == null) main = this;

            // create object pool for buttons
            actionButtonPool = new goPool<ActionButton>(TemplateButton.gameObject, 1);
            // The pool clones this template, so the template itself is hidden to keep it from
            // showing as an extra button.
            TemplateButton.gameObject.SetActive(false);
        }

        public void ShowActionButtons()
        {
            actionButtonPool.Clear();

            // With no selected regiment, no button is fetched, so only the hiding and ordering
            // steps below run.
            if (TestMoveArmy.main.selectedRegiment != null) {
                Regiment regiment = TestMoveArmy.main.selectedRegiment;

                foreach (Recruit recruit in TestMoveArmy.main.selectedRegiment.recruits) {
                    foreach (var traitItem in recruit.traitManager) {
                        foreach (ActionAbility actionAbility in traitItem.Key.abilities.OfType<ActionAbility>()) {
                            ActionAbility.Requirements reqs = default;
                            // Abilities are matched by reference, so a trait ability shared by
                            // several recruits yields one button whose commands accumulate. For
                            // example, three recruits with the same ability, two of which succeed,
                            // give one button holding two commands.
                            if (actionButtonPool.activeObjects.FirstOrNot(x => x.ability == actionAbility, out ActionButton actionButton)) {
                                // If this recruit fails for an ability that already has a button,
                                // nothing changes and the earlier text stays.
                                if (actionAbility.GetCommand(recruit, out Command command, out var failReason, out reqs, out float probability)) {
                                    // Text is written only by the first success. This replaces the
                                    // greyed failure text left by an earlier recruit that could
                                    // not act.
                                    if (!actionButton.commands.Any()) {
                                        actionButton.toolTipUI.overrideText = "";
                                        actionButton.text.color = normalFontColor;
                                        // A percentage is shown only for chances strictly between
                                        // 0 and 1. For example, 0.75 prints "p=75%", while 0 or 1
                                        // print no chance.
                                        if (probability > 0f && probability < 1f) {
                                            actionButton.text.text = (SmartString)$"{command.name ?? actionAbility.label} p={probability:0%}\n<size=100%>{(reqs.IsNotNull() ? reqs.ToString() : actionAbility.GetRequirementDesc().ToString())}";
                                        } else {
                                            actionButton.text.text = (SmartString)$"{command.name ?? actionAbility.label}\n<size=100%>{(reqs.IsNotNull() ? reqs.ToString() : actionAbility.GetRequirementDesc().ToString())}";
                                        }
                                        actionButton.repeatToggle.isOn = regiment.AutomatedActionAbilities.Contains(actionAbility);
                                        actionButton.repeatToggle.gameObject.SetActive(actionAbility.automatable);
                                    }
                                    actionButton.commands.Add(command);
                                }
                            } else {
                                actionButtonPool.Get(ref actionButton);
                                // A reused pooled button may still hold commands from the previous
                                // rebuild.
                                actionButton.commands.Clear();
                                actionButton.ability = actionAbility;

                                if (actionAbility.GetCommand(recruit, out Command command, out var failReason, out reqs, out float probability)) {
                                    actionButton.commands.Add(command);
                                    actionButton.toolTipUI.overrideText = "";
                                    actionButton.text.color = normalFontColor;
                                    if (probability > 0f && probability < 1f) {
                                        actionButton.text.text = (SmartString)$"{command.name ?? actionAbility.label} P:{probability:0%}\n<size=100%>{(reqs.IsNotNull() ? reqs.ToString() : actionAbility.GetRequirementDesc().ToString())}";
                                    } else {
                                        actionButton.text.text = (SmartString)$"{command.name ?? actionAbility.label}\n<size=100%>{(reqs.IsNotNull() ? reqs.ToString() : actionAbility.GetRequirementDesc().ToString())}";
                                    }
                                    actionButton.repeatToggle.isOn = regiment.AutomatedActionAbilities.Contains(actionAbility);
                                    actionButton.repeatToggle.gameObject.SetActive(actionAbility.automatable);
                                } else {
                                    // Failure path: the button is greyed, and the fail reason
                                    // appears both in the tooltip and in red under smaller
                                    // requirement text.
                                    actionButton.text.color = unavailableFontColor;
                                    actionButton.toolTipUI.overrideText = failReason?.ToString(false);
                                    actionButton.text.text = (SmartString)$"{actionAbility.label}\n<size=80%>{(reqs.IsNotNull() ? reqs.ToString() : actionAbility.GetRequirementDesc().ToString())}\n<color=#DD8888>{failReason?.ToString(false) ?? ""}";
                                    actionButton.repeatToggle.gameObject.SetActive(actionAbility.automatable);
                                    actionButton.repeatToggle.isOn = regiment.AutomatedActionAbilities.Contains(actionAbility);
                                }
                            }
                            actionButton.image.sprite = actionAbility.image;
                        }
                    }
                }
            }

            // Buttons not fetched during this rebuild are hidden, and their ability is dropped so
            // stale matches cannot occur.
            foreach (var actionButton in actionButtonPool.pooledObjects) {
                actionButton.gameObject.SetActive(false);
                actionButton.ability = null;
            }

            var sibling = 0;
            var anyActiveButton = false;
            foreach (var actionButton in actionButtonPool.activeObjects) {
                bool applicable = actionButton.commands.Any();
                // A button with no command is hidden when its ability asks for that. Otherwise it
                // stays visible but not clickable.
                if (actionButton.ability.showOnlyIfApplicable && !applicable) {
                    actionButton.gameObject.SetActive(false);
                } else {
                    actionButton.gameObject.SetActive(true);
                    actionButton.button.interactable = actionButton.commands.Any();
                    if (actionButton.button.interactable) {
                        // Usable buttons are moved to the front in encounter order, and unusable
                        // ones keep their index after them. For example, two usable buttons take
                        // indices 0 and 1, and the spacer takes 2.
                        actionButton.transform.SetSiblingIndex(sibling++);
                    }
                    anyActiveButton = true;
                }
            }
            spacer.transform.SetSiblingIndex(sibling);
            // The spacer is visible only if at least one button is shown.
            spacer.enabled = anyActiveButton;
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, and each call rebuilds the whole button
        /// list.
        /// </summary>
        void OnGUI()
        {
            ShowActionButtons();
        }

        [System.Obsolete("Use heal ability instead")] public bool CanHeal(Regiment regiment)
        {
            // True when some recruit is below its maximum hitpoints and still has action points.
            return regiment.recruits.Any(x => x.remainingHitpoints < x.type.maxHitpoints && x.remainingActionPoints > 0);
        }

        [System.Obsolete("Use heal command instead")] public void TryHeal(Regiment regiment)
        {
            if (CanHeal(regiment)) {
                foreach (var recruit in regiment.recruits.Where(x => x.remainingHitpoints < x.type.maxHitpoints && x.remainingActionPoints > 0)) {
                    // Each qualifying recruit spends all its action points for a random gain
                    // bounded by half of them.
                    var gain = UnityEngine.Random.RandomRange(0, recruit.remainingActionPoints / 2);
                    recruit.remainingActionPoints = 0;
                    recruit.remainingHitpoints += gain;
                    if (recruit.faction == GameManager.main.localPlayer) {
                        // Floating text appears only for the local player's recruits. The format
                        // prints a positive gain as "+n" and zero as "+0".
                        EventReporter.FloatingText($"{gain:+#;-#;+0}", recruit, 3, MoreColors.green, 0.01f * Vector3.up, new MinMax(0.8f, 1f), 0, null, 1.8f);
                    }
                }
            }
        }
    }
}
