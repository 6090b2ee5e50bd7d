/*
 * Resolves one regiment attacking another as a command, and draws the preview shown before the
 * order is given. AttackCheck finds which recruits can strike by looking at diplomacy, range,
 * action points and two parallel lines of sight, and returns its findings as combined AttackState
 * flags. CalculateDamages turns those recruits into summed strengths, a terrain bonus and two
 * damage pools. AsyncExecuter and DrawPrecommandUI both run that same pair of steps: the command
 * then animates, splits the damage by armor, updates grudges, stats and reports, and the preview
 * only draws meshes and a battle indicator. Abilities on recruits join in through the three nested
 * interfaces.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Maps;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Factions;
using System;
using Aoiti.UI;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using PrivaDex;



/// <summary>
/// A command built from an attacking and a target regiment; nothing is checked or changed until
/// AsyncExecuter runs.
/// </summary>
public class AttackCommand : Command
{
    #region Descriptors
    #region Interfaces
    /// <summary>
    /// Implemented by entries in a recruit's allAbilities; each one may raise or lower the melee
    /// strength in place through the ref argument.
    /// </summary>
    public interface IMeleeStrengthAffector
    {
        public void DamageAffector(Recruit attacker, Recruit defender, ref int damage);
    }

    /// <summary>
    /// Ranged counterpart of IMeleeStrengthAffector, called from CalculateRangedStrength with the
    /// attacking recruit first.
    /// </summary>
    public interface IRangedStrengthAffector
    {
        public void DamageAffector(Recruit defender, Recruit attacker, ref int damage);
    }

    /// <summary>
    /// Ability hook run after damage is applied, once per surviving recruit on each side, defenders
    /// before attackers.
    /// </summary>
    public interface IPostAttack
    {
        public void PostAttackUpdaterForAttacker(Recruit attacker, Regiment defenders, float damageReceived, float damageInflicted);
        public void PostAttackUpdaterForDefender(Recruit defender, Regiment attackers, float damageReceived, float damageInflicted);
    }
    #endregion
    #region Methods
    /// <summary>
    /// Only stores both regiments; range, peace and line of sight are checked again when the
    /// command executes.
    /// </summary>
    public AttackCommand(Regiment selectedRegiment, Regiment targetRegiment)
    {
        this.selectedRegiment = selectedRegiment;
        this.targetRegiment = targetRegiment;
    }

    /// <summary>
    /// The two ref totals build up across calls. HP_penalty gains this recruit's hitpoint penalty.
    /// traitBonuses first takes away the strength before traits and then adds it back after traits,
    /// so it ends up holding only the net change the abilities made. The returned value is clamped
    /// at 0, but the trait total uses the value before clamping.
    /// </summary>
    public static int CalculateMeleeStrength(Recruit attacker, Recruit defender, ref int HP_penalty, ref int traitBonuses, bool considerTraits = true)
    {
        HP_penalty += HP_to_STRENGTH_PENALTY[attacker.remainingHitpoints];
        int strength = attacker.meleeStrength + HP_to_STRENGTH_PENALTY[attacker.remainingHitpoints];
        traitBonuses += -strength;

        if (considerTraits)
            foreach (var effector in attacker.allAbilities.OfType<IMeleeStrengthAffector>())
                effector.DamageAffector(attacker, defender, ref strength);

        traitBonuses += strength;
        return Mathf.Max(0, strength);
    }
    /// <summary>
    /// Same accumulation as CalculateMeleeStrength, but it starts from rangedStrength and asks
    /// IRangedStrengthAffector abilities.
    /// </summary>
    public static int CalculateRangedStrength(Recruit attacker, Recruit defender, ref int HP_penalty, ref int traitBonuses, bool considerTraits = true)
    {
        HP_penalty += HP_to_STRENGTH_PENALTY[attacker.remainingHitpoints];
        int strength = attacker.rangedStrength
            + HP_to_STRENGTH_PENALTY[attacker.remainingHitpoints];
        traitBonuses += -strength;

        if (considerTraits)
            foreach (var effector in attacker.allAbilities.OfType<IRangedStrengthAffector>())
                effector.DamageAffector(attacker, defender, ref strength);
        traitBonuses += strength;
        return Mathf.Max(0, strength);
    }
    /// <summary>
    /// Damage is (ln(att)^2 / ln(def + terrain))^2.5, truncated to int. Example: att 20, def 10,
    /// terrain 0 gives 8.974 / 2.303 = 3.898, and 3.898^2.5 is about 29.99, so 29. When def plus
    /// terrain is 1 or less its log would be 0 or negative, so the attacker's strength plus terrain
    /// is used as the divisor instead.
    /// </summary>
    private static float CalculateMaxTotalDamage(int attStr, int defStr, int _terrainDefBonus)
    {
        if (defStr + _terrainDefBonus <= 1)
            return (int)Mathf.Pow(Mathf.Pow(Mathf.Log(attStr), 2) / Mathf.Log((attStr + _terrainDefBonus)), MELEE_POW);
        return (int)Mathf.Pow(Mathf.Pow(Mathf.Log(attStr), 2) / Mathf.Log((defStr + _terrainDefBonus)), MELEE_POW);
    }

    /// <summary>
    /// Only runs the attack if AttackCheck reports it as attackable; otherwise the result stays
    /// Failed and nothing changes.
    /// </summary>
    protected override async Task<CommandState> AsyncExecuter()
    {
        // claimed could happen earlier if both regiments are selected but try anyway
        if (selectedRegiment.IsDestroyed() || targetRegiment.IsDestroyed() || !selectedRegiment.recruits.Any() || !targetRegiment.recruits.Any())
        {
            return CommandState.Failed;
        }
        // Stays Failed unless the attackable branch below reaches its end.
        CommandState commandState = CommandState.Failed;
        var attackCheck = AttackCheck(selectedRegiment, targetRegiment, out var attackers, out var defenders,
            out var blockingCells, out var worldSteps,
            out var cellsOnWayLeft, out var cellsOnWayRight,
            MIN_DISGUISABILITY);
        // When this flag is set the attacker list is non-empty, and the check above guarantees
        // recruits on the target, so the First() calls further down have an element to read.
        if (attackCheck.HasFlag(AttackState.attackable))
        {
            commandState = CommandState.Executing;

            // calculate damages

            CalculateDamages(true, attackCheck, selectedRegiment,
                attackers, targetRegiment, defenders,
                cellsOnWayLeft, cellsOnWayRight,
                out var attStr, out var defStr,
                out var terrainDefBonus, out var dmgOnDefenders, out var dmgOnAttackers,
                out var _totalDamageAppliedToDefenders, out var _totalDamageAppliedToAttackers,
                out var attackerHPPenalties, out var attackerTraitBonuses,
                out var defenderHPPenalties, out var defenderTraitBonuses
                );

            // clients with FOW off just see. If post-events need setting stuff back to normal
            // then should be take an extra approach.
            int eventDelay = 0;
            // The pause before damage lands only happens when the local player can see the target,
            // so the animation plays out before hitpoints change.
            if (GameManager.main.localPlayer.perceptedMap.visibleRegiments.Contains(targetRegiment))
                eventDelay = MOVESTEPDELAY_MS;

            // Factions and cells are read before the await, so the stats, reports and floating
            // texts below use the state from before any damage was applied.
            var attackerFaction = selectedRegiment.party.faction;
            var defenderFaction = targetRegiment.party.faction;
            var attackerLocation = selectedRegiment.locatedCell;
            var defenderLocation = targetRegiment.locatedCell;
            await ApplyDamagesAndAnimate(eventDelay, selectedRegiment, attackers, targetRegiment, defenders, dmgOnDefenders, dmgOnAttackers);

            // Uses the full damage pools before armor, not the armor-reduced totals that are
            // logged below.
            AffectOnRelation(attackers.First().faction, dmgOnAttackers, defenders.First().faction, dmgOnDefenders);


            // log stuff
            attackerFaction.statManager.LogDamageReceived(_totalDamageAppliedToAttackers);
            // Each side's received and inflicted figures mirror each other, so both factions log
            // the same two totals with the roles swapped.
            attackerFaction.statManager.LogDamageInflicted(_totalDamageAppliedToDefenders);
            defenderFaction.statManager.LogDamageReceived(_totalDamageAppliedToDefenders);
            defenderFaction.statManager.LogDamageInflicted(_totalDamageAppliedToAttackers);
            
            // report
            EventReporter.ReportMessage(MoreColors.lightRed, new Faction[] { attackerFaction, defenderFaction }, (string)new SmartString($"{attackerFaction.naming.adjective} units applied {_totalDamageAppliedToDefenders} damage to {defenderFaction.naming.adjective} units.") + (_totalDamageAppliedToAttackers > 0 ? (string)new SmartString($"{attackerFaction.naming.adjective} received {_totalDamageAppliedToAttackers}") : ""), isPublic: false, eventSprite: "war");
            // The totals are negated for display. The format prints 29 as "-29" and a zero total
            // as "-0". The attacker's text only appears when it took damage.
            EventReporter.FloatingText(string.Format("{0:+#;-#;-0}", -_totalDamageAppliedToDefenders), defenderLocation, 4, MoreColors.lightRed, Vector3.up, null, 800, null, 3f, null, null);
            if (_totalDamageAppliedToAttackers != 0)
                EventReporter.FloatingText(string.Format("{0:+#;-#;-0}", -_totalDamageAppliedToAttackers), attackerLocation, 4, MoreColors.lightRed, Vector3.up, null, 800, null, 3f, null, null);
            // Success is only set after yielding once more. Experience and post-attack abilities
            // run after the visible effects, and every recruit in the attacker list gets
            // experience.
            await Task.Yield();
            commandState = CommandState.Succesful;
            attackers.ForEach(x => x.experience += EXPERIENCE_ON_ATTACK);
            ApplyPostAttackEffects(selectedRegiment, attackers, targetRegiment, defenders, dmgOnDefenders, dmgOnAttackers);
        }

        return commandState;
    }
    /// <summary>
    /// Example: 40 dealt and 10 taken gives floor(30 / 12) = 2, so the attacker's grudge toward the
    /// defender changes by -2 and the defender's by +2. With 10 dealt and 40 taken, floor(-2.5) =
    /// -3, and only the defender's relation changes, by -3. Results of -1, 0 and 1 change nothing.
    /// </summary>
    private void AffectOnRelation(Faction attacker, float dmgOnAttackers, Faction defender, float dmgOnDefenders)
    {
        // change in grudge is the net damage divided by MIN_DMG_FOR_GRUDGE, floored.
        int change = Mathf.FloorToInt((dmgOnDefenders - dmgOnAttackers) / MIN_DMG_FOR_GRUDGE);
        if (change > 1)
        {
            attacker.relations[defender].AddGrudgeChange(Relation.GrudgeChangeReason.Battles,
                -change);
            defender.relations[attacker].AddGrudgeChange(Relation.GrudgeChangeReason.Battles,
                change);
        }
        else if (change < -1)
        {
            defender.relations[attacker].AddGrudgeChange(Relation.GrudgeChangeReason.Battles,
                change);
        }
    }
    /// <summary>
    /// The net damage it takes to move grudge by one step, used by AffectOnRelation.
    /// </summary>
    const int MIN_DMG_FOR_GRUDGE = 12;
    /// <summary>
    /// Starts every attacker's animation aimed at the target cell, waits the given delay, and only
    /// then lowers hitpoints and action points.
    /// </summary>
    private static async Task ApplyDamagesAndAnimate(
        int ms_delayBeforeApplyDamages,
        Regiment selectedRegiment, List<Recruit> attackers, Regiment targetRegiment, List<Recruit> defenders, float dmgOnDefenders, float dmgOnAttackers)
    {
        Vector3Int cell = targetRegiment.locatedCell;
        foreach (var item in attackers)
        {
            // Each attacker starts at a random offset between 0 and 499 ms, so the swings do not
            // all play at the same moment. The same offset is used for that recruit's VFX.
            int animationDelay = UnityEngine.Random.Range(animationDelayRange.x, animationDelayRange.y);
            item.animationController.Animate(RecruitAction.attack, cell, animationDelay, true);
            if (item.type.VFXEventAtTargetOnAttack != default)
                VFXManager.PlaceVFX(item.type.VFXEventAtTargetOnAttack, cell.CellToCellCenter(), .2f, animationDelay, item.transform.localScale.x > 0);
        }
        // A delay of 0 still awaits Task.Delay, so the damage is applied after the animations have
        // been started.
        await Task.Delay(ms_delayBeforeApplyDamages);   // delay to see
        foreach (Recruit item in defenders)
        {
            if (!item.died)
            {
                // Each living defender takes an equal share of the pool, divided by every listed
                // defender, reduced by armor as a percent. Example: 29 damage, 2 defenders and 20
                // armor gives 14.5 × 0.8 = 11.6, truncated to 11.
                int ecDmgDef = (int)Mathf.Max(0, (dmgOnDefenders / defenders.Count()) * (1 - item.armor / 100f));
                item.remainingHitpoints -= ecDmgDef;
            }
        }
        foreach (Recruit item in attackers)
        {
            if (!item.died)
            {
                // Every surviving attacker, melee or ranged, uses up all its remaining action
                // points.
                item.remainingActionPoints = 0;
                int ecDmgAtt = 0;
                if (item.type.VFXEventAtTargetPostAttack != default)
                    VFXManager.PlaceVFX(item.type.VFXEventAtTargetPostAttack, cell.CellToCellCenter());
                // Only melee attackers take return damage, shared among the melee attackers in the
                // same way defenders share theirs.
                if (item.type.isMelee)
                {
                    ecDmgAtt = (int)Mathf.Max(0, (dmgOnAttackers / attackers.Count(x => x.type.isMelee)) * (1 - item.armor / 100f));
                    item.remainingHitpoints -= ecDmgAtt;
                    // This runs once per surviving melee attacker, so with three of them each
                    // living defender loses 45 action points.
                    defenders.ForEach(x =>
                    {
                        if (!x.died)
                            x.remainingActionPoints -= AP_DROP_FOR_DEFENDING_IN_MELEE;
                    });
                }
            }
        }
    }
    /// <summary>
    /// Defenders run their hooks first. Each recruit's ability list is copied with ToList before
    /// the loop, so the list can change while a hook is running. Both sides get the damage pools
    /// before armor, with received and inflicted swapped for the attacker.
    /// </summary>
    private static void ApplyPostAttackEffects(Regiment selectedRegiment, List<Recruit> attackers, Regiment targetRegiment, List<Recruit> defenders, float dmgOnDefenders, float dmgOnAttackers)
    {
        for (int i = 0; i < defenders.Count(); i++)
        {
            var defender = defenders[i];
            if (!defender.died)
                foreach (var postAttack in defender.allAbilities.OfType<IPostAttack>().ToList())
                    postAttack.PostAttackUpdaterForDefender(defender, selectedRegiment, dmgOnDefenders, dmgOnAttackers);
        }

        for (int i = 0; i < attackers.Count(); i++)
        {
            var attacker = attackers[i];
            if (!attacker.died)
                foreach (var postAttack in attacker.allAbilities.OfType<IPostAttack>().ToList())
                    postAttack.PostAttackUpdaterForAttacker(attacker, targetRegiment, dmgOnAttackers, dmgOnDefenders);
        }
    }
    /// <summary>
    /// Works out the figures shared by the attack and its preview. It writes all outputs and
    /// changes no recruit.
    /// </summary>
    private static void CalculateDamages(bool considerTraits, AttackState attackState, Regiment selectedRegiment, List<Recruit> attackers, Regiment targetRegiment, List<Recruit> defenders,
        List<Vector3Int> cellsOnWayLeft, List<Vector3Int> cellsOnWayRight,
            out int attStr, out int defStr, out int _terrainDefBonus, out float dmgOnDefenders, out float dmgOnAttackers, out int _totalDamageAppliedToDefenders, out int _totalDamageAppliedToAttackers,
    out int attackerHPPenalties, out int attackerTraitBonuses,
    out int defenderHPPenalties, out int defenderTraitBonuses)
    {
        // The smaller of the two sight lines' summed defensive bonuses counts against the
        // attacker.
        attStr = 0; defStr = 0; _terrainDefBonus = 0;
        int _enemyMinDefBonus =
            Mathf.Min(cellsOnWayLeft.Sum(x => Map.main.GetDefensiveBonusAt(x)), cellsOnWayRight.Sum(x => Map.main.GetDefensiveBonusAt(x)));
        attackerHPPenalties = 0; attackerTraitBonuses = 0; defenderHPPenalties = 0; defenderTraitBonuses = 0;
        // Every attacker-defender pair adds to attStr. Only pairs with a melee attacker add to
        // defStr, using the defender's melee strength, and considerTraits controls the defender
        // side only.
        foreach (var attacker in attackers)
        {
            foreach (var defender in defenders)
            {
                attStr += attacker.type.isMelee ?
                    CalculateMeleeStrength(attacker, defender, ref attackerHPPenalties, ref attackerTraitBonuses)
                    : CalculateRangedStrength(attacker, defender, ref attackerHPPenalties, ref attackerTraitBonuses);
                if (attacker.type.isMelee)
                    defStr += CalculateMeleeStrength(defender, attacker, ref defenderHPPenalties, ref defenderTraitBonuses, considerTraits);
            }
        }

        attStr = Mathf.Max(attStr, 0); defStr = Mathf.Max(defStr, 0);
        // Integer division. Example: one melee and one ranged attacker against three defenders.
        // attStr sums six values and divides by 3. defStr sums three values and divides by the
        // single melee attacker.
        attStr = attStr / Mathf.Max(1, defenders.Count());
        defStr = defStr / Mathf.Max(1, attackers.Count(x => x.type.isMelee));

        // A single blocked sight line halves both sides' strength.
        if (attackState.HasFlag(AttackState.halfAttackable))
        {
            attStr /= 2; defStr /= 2;
        }

        // have a percepted def bonus (Fog of war implementation).
        _terrainDefBonus =
            (int)((Map.main.GetDefensiveBonusAt(targetRegiment.locatedCell) + _enemyMinDefBonus)
            * (1 - targetRegiment.party.faction.perceptedMap.FOWMap.GetValueOrDefault(selectedRegiment.locatedCell, 0)));
        // but ignores terrain bonus also take care of it
        _terrainDefBonus = _terrainDefBonus / (1 + attackers.Count(a => a.type.ignoresTerrainBonusOnAttack));

        // A strength of 0 means no damage on that side. The return damage gets no terrain bonus.
        dmgOnDefenders = attStr > 0 ? CalculateMaxTotalDamage(attStr, defStr, _terrainDefBonus) : 0;
        dmgOnAttackers = defStr > 0 ? CalculateMaxTotalDamage(defStr, attStr, 0) : 0;

        // Uses the same share and armor formula as ApplyDamagesAndAnimate, so the totals match
        // what is reported and shown in the preview.
        _totalDamageAppliedToDefenders = 0;
        foreach (Recruit defender in defenders)
        {
            int ecDmgDef = (int)Mathf.Max(0, (dmgOnDefenders / defenders.Count()) * (1 - defender.armor / 100f));
            _totalDamageAppliedToDefenders += ecDmgDef;

        }
        _totalDamageAppliedToAttackers = 0;
        foreach (Recruit attacker in attackers)
        {
            if (attacker.type.isMelee)
            {
                int ecDmgAtt = (int)Mathf.Max(0, (dmgOnAttackers / attackers.Count(x => x.type.isMelee)) * (1 - attacker.armor / 100f));
                _totalDamageAppliedToAttackers += ecDmgAtt;
            }
        }
    }

    /// <summary>
    /// Terrain is checked first: it returns the first cell in path order whose disguisability meets
    /// the threshold. When checkRegiment is set, it then returns the cell of the first regiment, in
    /// iteration order, that stands on the path.
    /// </summary>
    public static bool HasObstacleInBetween(List<Vector3Int> cellsInbetween, bool checkRegiment, float minDisguisability, out Vector3Int? firstObstacle)
    {
        foreach (var bCell in cellsInbetween)
        {
            if (Map.main.GetDisguisability(bCell) >= minDisguisability)
            {
                firstObstacle = bCell; return true;
            }
        }

        if (!checkRegiment)
        {
            firstObstacle = null;
            return false;
        }

        foreach (var reg in Regiment.IterateAllRegiments())
        {
            if (cellsInbetween.Contains(reg.locatedCell))
            {
                firstObstacle = reg.locatedCell;
                return true;
            }
        }
        firstObstacle = null;
        return false;
    }

    /// <summary>
    /// Builds up flags instead of stopping at the first failure, so the preview can tell why an
    /// attack is not possible. The output lists are always assigned.
    /// </summary>
    public static AttackState AttackCheck(Regiment selectedRegiment, Regiment potentialTarget,
        out List<Recruit> attackers, out List<Recruit> defenders, 
        out List<Vector3Int> blockingCells, out List<Vector3> worldSteps,
        out List<Vector3Int> cellsOnWayLeft, out List<Vector3Int> cellsOnWayRight,
        float min_disguisability = MIN_DISGUISABILITY)
    {
        AttackState attackState = AttackState.notEvaluated;
        attackers = new List<Recruit>();
        defenders = new List<Recruit>();
        if (!IsAttackDiplomaticallyPossible(selectedRegiment, potentialTarget))
        { 
            attackState |= AttackState.atPeace; 
        }

        // Measured in tiles. Only recruits whose range reaches this distance, and who then have at
        // least MIN_AP_REQUIRED action points, can be chosen as attackers.
        float distance = GetTileDistance(potentialTarget, selectedRegiment);
        var manhattanDist = Map.GetTileDistance(selectedRegiment.locatedCell, potentialTarget.locatedCell);

        var rangedOrInRegisters = selectedRegiment.recruits.Where(x => x.type.range >= distance);
        if (!rangedOrInRegisters.Any())
        {
            attackState |= AttackState.notInRange;
        }

        var hasActionsLeft = rangedOrInRegisters.Where(x => x.remainingActionPoints >= MIN_AP_REQUIRED);
        if (!hasActionsLeft.Any())
        {
            attackState |= AttackState.notEnoughAP;
        }


        worldSteps = new List<Vector3>();
        // Two lines are traced, offset 0.2 to either side of the straight line between the
        // centers. One blocked line gives halfAttackable; two blocked lines give requiresBalistic.
        cellsOnWayLeft = GetCellsInbetween(selectedRegiment.locatedCell, potentialTarget.locatedCell, .2f
            , out var wsB);
        cellsOnWayRight = GetCellsInbetween(selectedRegiment.locatedCell, potentialTarget.locatedCell, -.2f
            , out var wsC);

        worldSteps.AddRange(wsB);
        worldSteps.AddRange(wsC);
        blockingCells = new List<Vector3Int>();
        if (HasObstacleInBetween(cellsOnWayLeft, true, min_disguisability, out var blockingLeft))
        {
            blockingCells.Add(blockingLeft.Value);
        }

        if (HasObstacleInBetween(cellsOnWayRight, true, min_disguisability, out var blockingRight))
        {
            blockingCells.Add(blockingRight.Value);
        }

        if (blockingCells.Count > 1)
        {
            attackState |= AttackState.requiresBalistic;
        }
        else if (blockingCells.Count > 0)
        {
            attackState |= AttackState.halfAttackable;
        }

        // When both lines are blocked, only ballistic recruits can join, and each one that joins
        // sets hasMelee or hasRanged.
        foreach (var attackingSoldier in hasActionsLeft)
        {
            if (attackState.HasFlag(AttackState.requiresBalistic) && !attackingSoldier.type.balistic)
                continue;
            attackers.Add(attackingSoldier);
            attackState |= attackingSoldier.isMelee ? AttackState.hasMelee : AttackState.hasRanged;
        }

        // requiresBalistic and halfAttackable do not block the attack; peace, missing action
        // points and range do.
        if (attackers.Count > 0 && (attackState & (AttackState.atPeace | AttackState.notEnoughAP | AttackState.notInRange)) == 0)
        {
            attackState |= AttackState.attackable;
        }
        // Uses Unity's object truth test on the target. The defenders are every recruit in the
        // target regiment.
        defenders = potentialTarget ? potentialTarget.recruits?.ToList() : null;
        return attackState;
    }
    /// <summary>
    /// Samples points along the line between the two centers, shifted sideways by offset, and
    /// collects the cells they fall in, excluding both end cells.
    /// </summary>
    static List<Vector3Int> GetCellsInbetween(Vector3Int from, Vector3Int to, float offset, out List<Vector3> steps)
    {
        // The step length is the line length divided by the Manhattan distance. Example: a
        // distance of 3 samples at 0, 1/3 and 2/3 of the way. Reaching the end point stops the
        // loop before it is sampled. When from equals to, the loop never runs.
        float levelOfDetail = PathfinderManager.GetManhattanDistance(from, to);

        var allCells = new HashSet<Vector3Int>();
        steps = new List<Vector3>();
        Vector3 n = (from.CellToCellCenter() - to.CellToCellCenter()).normalized;
        // Rotating (x, y) to (y, -x) gives the perpendicular direction; the sign of offset picks
        // the side.
        n = new Vector3(n.y, -n.x, 0).normalized * offset;
        Debug.DrawLine(from.CellToCellCenter() + n, to.CellToCellCenter() + n);
        for (Vector3 step = from.CellToCellCenter() + n;
            step != to.CellToCellCenter() + n;
            step = Vector3.MoveTowards(step, to.CellToCellCenter() + n,
            Vector3.Distance(from.CellToCellCenter(), to.CellToCellCenter()) / levelOfDetail))
        {
            Debug.DrawLine(step + n, step - n);
            var cell = Map.main.WorldToCell(step);
            if (cell != from && cell != to)
            {
                steps.Add(step);
                allCells.Add(cell);
            }
        }
        return allCells.ToList();
    }
    /// <summary>
    /// Runs the same check but throws away the recruit lists and path data.
    /// </summary>
    public static AttackState AttackCheck(Regiment selectedRegiment, Regiment potentialTarget, float min_disguisability = MIN_DISGUISABILITY)
    {
        return AttackCheck(selectedRegiment, potentialTarget, out var _, out _, out _, out _, out _, out _, min_disguisability);
    }
    /// <summary>
    /// Draws for the current frame only: a hint quad on the target and, when the attack is
    /// possible, a damage forecast and an arrow. A new quad mesh is made on each call.
    /// </summary>
    public static void DrawPrecommandUI(Regiment selectedRegiment, Regiment potentialTarget, int UILayer, float minDisguisability = MIN_DISGUISABILITY)
    {
        Mesh boxMesh;
        {
            Mesh editMesh = UIManager.GenerateQuad(1, 1, .25f);
            boxMesh = editMesh;
        }
        AttackState attackCheck = AttackCheck(selectedRegiment, potentialTarget, out var attackers,
            out var defenders, out var blockingCells, out var worldSteps,
            out var cellsOnWayLeft, out var cellsOnWayRight, minDisguisability);
        var ranged = attackCheck.HasFlag(AttackState.requiresBalistic);

        // The material shows the state: ballistic when both lines are blocked, half when one is,
        // and normal otherwise.
        if (attackCheck.HasFlag(AttackState.attackable))
        {
            // Draw an indication on grid
            Graphics.DrawMesh(boxMesh, Map.main.CellToWorld(potentialTarget.locatedCell) + Vector3.down * .5f,
                Quaternion.identity, ranged ? UIManager.main.balisticAttackHintMaterial : (attackCheck.HasFlag(AttackState.halfAttackable) ? UIManager.main.attackHalfHintMaterial : UIManager.main.attackHintMaterial), UILayer);

            // Draw a predictive outcome UI

            CalculateDamages(considerTraits: true,
                attackCheck, selectedRegiment, attackers, potentialTarget, defenders,
                cellsOnWayLeft, cellsOnWayRight,
                out var attStr, out var defStr, out var terrainDefBonus,
                out var dmgOnDefenders, out var dmgOnAttackers,
                out var totalDamageAppliedToDefenders, out var totalDamageAppliedToAttackers,
                out var attackerHPPenalties, out var attackerTraitBonuses,
                out var defenderHPPenalties, out var defenderTraitBonuses);

            // The defense shown includes the terrain bonus, and the damage totals are negated the
            // same way as in the floating texts.
            BattleIndicator.ShowBattleIndicator((
                attackCheck.HasFlag(AttackState.hasRanged), attackCheck.HasFlag(AttackState.hasMelee),
                potentialTarget.locatedCell, selectedRegiment.locatedCell,
                attStr, defStr + terrainDefBonus,
                -totalDamageAppliedToAttackers, -totalDamageAppliedToDefenders));


            BattleArrow.DrawBattleArrow(selectedRegiment.locatedCell, potentialTarget.locatedCell);
        }
        else if (!attackCheck.HasFlag(AttackState.atPeace))
        {
            // when diplomatically possible and other statuses are true
            if (ranged)
                Graphics.DrawMesh(boxMesh, Map.main.CellToWorld(potentialTarget.locatedCell) + Vector3.down * .5f,
                    Quaternion.identity, UIManager.main.attackBlockedHintMaterial, UILayer);
            else if (attackCheck.HasFlag(AttackState.notEnoughAP) || attackCheck.HasFlag(AttackState.notInRange))

                Graphics.DrawMesh(boxMesh, Map.main.CellToWorld(potentialTarget.locatedCell) + Vector3.down * .5f,
                    Quaternion.identity, UIManager.main.attackBlockedHintMaterial, UILayer);
        }

    }
    public static int GetTileDistance(Regiment from, Regiment to)
    {
        return Map.GetTileDistance(from.locatedCell, to.locatedCell);
    }
    /// <summary>
    /// Looks up the target faction's relation toward the attacker's faction. The same faction, a
    /// destroyed target or a missing relation entry all rule the attack out. Otherwise it is
    /// allowed only below Neutral.
    /// </summary>
    private static bool IsAttackDiplomaticallyPossible(Regiment selectedRegiment, Regiment potentialTarget)
    {
        if (potentialTarget.IsDestroyed() || potentialTarget.party.faction == selectedRegiment.party.faction)
            return false;

        // if they are not enemies, return false;
        var relation = potentialTarget.party.faction.relations.GetValueOrDefault(selectedRegiment.party.faction);
        if (relation == null)
            return false;
        return relation.diplomatic < DiplomaticRelation.Neutral;
    }
    #endregion
    #endregion
    #region Constants
    /// <summary>
    /// Random.Range with int bounds excludes the maximum, so delays run from 0 to 499 ms.
    /// </summary>
    static Vector2Int animationDelayRange = new Vector2Int(0, 500);
    const int MIN_AP_REQUIRED = 50;
    const int MOVESTEPDELAY_MS = 1500;
    const bool ANIMATE_FOR_ALL_PLAYERS = false;
    /// <summary>
    /// Remaining hitpoints 0, 50, 90 and 100 map to strength penalties of -50, -20, -2 and 0.
    /// LookupTable decides how values between these keys resolve.
    /// </summary>
    static readonly LookupTable<int, int> HP_to_STRENGTH_PENALTY = new LookupTable<int, int> {
        { 0, -50 },
        { 50, -20 },
        { 90, -2 },
        { 100, 0 },
    };
    /// <summary>
    /// Flags that AttackCheck combines with bitwise OR; notEvaluated is the empty set.
    /// </summary>
    [System.Flags]
    public enum AttackState
    {
        notEvaluated = 0,
        attackable = 1 << 0,
        atPeace = 1 << 1,
        requiresBalistic = 1 << 2,
        notEnoughAP = 1 << 3,
        notInRange = 1 << 4,
        halfAttackable = 1 << 5,
        hasRanged = 1 << 6,
        hasMelee = 1 << 7,
        
    }
    const int EXPERIENCE_ON_ATTACK = 2;
    /// <summary>
    /// The exponent applied in CalculateMaxTotalDamage.
    /// </summary>
    const float MELEE_POW = 2.5f;
    /// <summary>
    /// Cells at or above this disguisability block a sight line.
    /// </summary>
    const float MIN_DISGUISABILITY = 0.1f;
    /// <summary>
    /// Taken from each living defender once per surviving melee attacker.
    /// </summary>
    const int AP_DROP_FOR_DEFENDING_IN_MELEE = 15;
    Regiment selectedRegiment;
    Regiment targetRegiment;
    #endregion
}
