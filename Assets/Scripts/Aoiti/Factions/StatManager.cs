/*
 * Keeps a per-turn history of faction statistics. The two logging methods add up damage through
 * the turn. RecordTurnStats then takes a Stat snapshot of the faction, stores the turn's combined
 * damage in it, appends it to the history and resets both counters.
 */
using Aoiti.Diplomacy;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Factions
{

    [Serializable]
    public struct Stat
    {
        public int turnNo;

        public int wealth;
        public int tradeIncome;
        public int taxIncome;

        public int militaryStrength;
        public int militaryCount;
        public int agentCount;

        public int popCount;

        public int score;
        public int townCount;

        public int damageReceivedAndInflicted;

        public Stat(Faction faction)
        {
            turnNo = GameManager.main.date.turnNo;

            wealth = faction.wealth;
            // Trade and tariff changes from last turn both count as trade income; a reason with no
            // entry adds 0.
            tradeIncome = faction.wealthChangesLastturn.GetValueOrDefault(Faction.WealthChangeReason.Trade)
                + faction.wealthChangesLastturn.GetValueOrDefault(Faction.WealthChangeReason.Tariffs);
            taxIncome = faction.wealthChangesLastturn.GetValueOrDefault(Faction.WealthChangeReason.Taxes);

            militaryStrength = Parties.Regiment.IterateAllRegiments(faction).Sum(reg => reg.recruits.Sum(rec => rec.expectedStrength));
            // Recruits are counted as military or as agents by their base trait; a recruit with
            // any other base trait adds to strength but to neither count.
            militaryCount = Parties.Regiment.IterateAllRegiments(faction).Sum(reg => reg.recruits.Count(rec => rec.traitManager.baseTrait == GameManager.main.All.BaseUnitTrait));

            agentCount = Parties.Regiment.IterateAllRegiments(faction).Sum(reg => reg.recruits.Count(rec => rec.traitManager.baseTrait == GameManager.main.All.BaseAgentTrait));

            popCount = faction.towns.Sum(t => t.population);

            score = faction.score;
            townCount = faction.towns.Count();

            // Set here because a struct constructor must assign every field; RecordTurnStats
            // overwrites it.
            damageReceivedAndInflicted = 0;
        }
    }

    [Serializable]
    public class StatManager
    {
        [SerializeField] int dmgInflictedThisTurn;
        [SerializeField] int dmgReceivedThisTurn;

        [SerializeField] List<Stat> historicalStats;
        public List<Stat> History => historicalStats;

        public void LogDamageInflicted(int dmg)
        {
            dmgInflictedThisTurn += dmg;
        }

        public void LogDamageReceived(int dmg)
        {
            dmgReceivedThisTurn += dmg;
        }

        public void RecordTurnStats(Faction faction)
        {
            Stat newStat = new Stat(faction);
            
            // For example, 12 inflicted and 8 received are stored as 20.
            newStat.damageReceivedAndInflicted = dmgInflictedThisTurn + dmgReceivedThisTurn;
            
            historicalStats.Add(newStat);

            // Reset so the next turn starts from 0; a second call in the same turn records no
            // damage.
            dmgInflictedThisTurn = 0;
            dmgReceivedThisTurn = 0;
        }
    }
}
