/*
 * Gives a recruit an action that tries to convert nearby recruits to its own religion. GetCommand
 * checks the AP cost and finds recruits in range that lack the preacher's religion trait. As its
 * chance it reports the best single-target odds from the converter passive ability, called with
 * its last argument false. The command pays the AP, plays the animation and calls TryConvert with
 * true on each living target. It then reports the result and grants experience when anyone
 * converted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using UnityEngine;
using System.Threading.Tasks;
using Aoiti.UI;
using Aoiti.Maps;
using Aoiti.DataManagement;
using Aoiti.Resources;
using Aoiti.Parties;
using Aoiti.Industry;
using Aoiti.Factions;
using InventorySystem;
using Aoiti.Logistics;
using TMPro;
using Zenject;
using Aoiti.Economics;
using Aoiti.Traits;
using SimplejSON;
using Aoiti.Cargolization;
using Aoiti.Traits.Goals;
using Aoiti.Religion;

using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;
using PrivaDex;
using Aoiti.ExportData;
using Aoiti.ButtonUtilities;

[CreateAssetMenu(menuName = "GameCore/Abilities/Religion related/new Preache Religion Aa.")]
public class PreachReligionActionAbility : ActionAbility, IProbabilistic {
    public converterPassiveAbilityWithinTownOrRegiment converterPA;
    public int range;
    public TraitGroup convertibleReligions;
    public int APcost;

    public override Requirements GetRequirementDesc() {
        return new Requirements(null, 0, APcost);
    }

    public override bool GetCommand(Recruit preacher, out Command command, out SmartString failReason, out Requirements reqs, out float prob) {
        reqs = new Requirements(); prob = 0; command = null;
        if (preacher.remainingActionPoints < APcost) {
            failReason = ActionAbility.FailReason.NotEnoughAP;
            return false;
        }
        var recruitsInVicinity = preacher.GetRecruitsInVicinity(true, true, true, range).ToList();
        if (!GetReligion(preacher, out var preacherReligion)) {
            failReason = "Precher has no religion!!!";
            return false;
        }
        // convertible is a lazy LINQ query: it is evaluated again in the loop below and each time
        // the command enumerates it. Targets are therefore filtered against their traits as they
        // are at that moment.
        var convertible = recruitsInVicinity.Where(x => !x.allTraits.Contains(preacherReligion));
        // An empty sequence yields the default value, which tests false here.
        if (convertible.FirstOrDefault()) {
            command = new PreachReligionCommand(preacher, convertible, this);
            foreach (var cId in convertible) {
                converterPA.TryConvert(preacher, cId, out var x, false);
                // prob keeps the highest single-target chance, not the chance of converting
                // anyone: chances 0.2, 0.5 and 0.3 give 0.5.
                prob = Mathf.Max(prob, x);
            }
            failReason = null;
            return true;
        }
        failReason = "No convertible recruit in vicinity";
        return false;
    }

    public bool GetReligion(Recruit recruit, out Trait religion) {
        // The first trait of the recruit that belongs to convertibleReligions counts as its
        // religion, so the order of allTraits decides when several match.
        return recruit.allTraits.FirstOrNot(x => convertibleReligions.traits.Contains(x), out religion);
    }

    public class PreachReligionCommand : Command, IExposesRecruitAbility {
        private Recruit preacher;
        private IEnumerable<Recruit> preached;
        private PreachReligionActionAbility ability;
        public ActionAbility Ability => ability;
        public Recruit Recruit => preacher;

        public PreachReligionCommand(Recruit preacher, IEnumerable<Recruit> preached, PreachReligionActionAbility ability) {
            this.preacher = preacher;
            this.preached = preached;
            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter() {
            // AP are checked again at execution rather than trusting the check made in GetCommand;
            // failing here spends nothing.
            if (preacher.remainingActionPoints < ability.APcost) return CommandState.Failed;
            preacher.remainingActionPoints -= ability.APcost;

            if (ability.animation != RecruitAction.none) {
                preacher.animationController.Animate(ability.animation, preacher.cell, ability.animationDelayRange.RandomInRange());
            }
            List<Recruit> anyConverted = new();
            foreach (var cId in preached) {
                // Targets that died after the command was made are skipped.
                if(cId.died) continue;
                if (ability.converterPA.TryConvert(preacher, cId, out var _, true)) {
                    anyConverted.Add(cId);
                }
            }
            // Yields once, so the report and the result come from a later continuation rather than
            // synchronously.
            await Task.Yield();
            if (anyConverted.Any()) {
                ability.GetReligion(preacher, out var religion);
                // The public report goes only to the preacher's faction and the faction of the
                // first convert, even when the converts come from several factions.
                EventReporter.ReportMessage(MoreColors.aqua, new[] { preacher.faction, anyConverted.First().faction }, (string)(SmartString)$"{preacher.faction.naming.adjective} missionary converted {String.Join(", ", anyConverted.Select(x => x.type.recruitName.SKTranslateFromString()))} to {religion.name.SKTranslateFromString()}.", eventSprite: "agent", isPublic: true);
                EventReporter.LogPersonalHistory(preacher, (string)(SmartString)$"Converted {anyConverted.Count} to {religion.name}");
            } else {
                EventReporter.ReportMessage(MoreColors.aqua, preacher.faction, (string)(SmartString)$"Missionary failed to convert anyone.", eventSprite: "priest", isPublic: true);
            }
            // Experience is granted only on success; the report above was already sent either way.
            if (anyConverted.Any()) {
                preacher.experience += ability.experienceOnSuccess;
                return CommandState.Succesful;
            } else {
                return CommandState.Failed;
            }
        }
    }


}
