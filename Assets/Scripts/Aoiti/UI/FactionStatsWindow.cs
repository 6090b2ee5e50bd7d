/*
 * Draws a line graph of one per-turn statistic for the factions under NationsContainer, leaving
 * out the civilian, free and native states. The dropdown offers every StatMode and calls SetMode.
 * The graph is rebuilt at Start, on each mode change and after every game turn cycle. RefreshGraph
 * builds one zero-padded series per faction from its stat history, orders factions by their latest
 * value, respawns the legend and passes the lines, x step and y ceiling to StatGraphRenderer.
 */
using Aoiti.Factions;
using EasyButtons;
using System;
using System.Collections.Generic;
using System.Linq;
using PrivaDex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Aoiti.UI
{
    public class FactionStatsWindow : MonoBehaviour
    {
        /// <summary>
        /// Declaration order is the dropdown order: options follow Enum.GetValues, and SetMode
        /// casts the chosen index back. Reordering members or giving them explicit values changes
        /// which option picks which mode.
        /// </summary>
        public enum StatMode { Wealth, TradeIncome, TaxIncome, MilitaryStrength, MilitaryCount, AgentCount, PopCount, Score, TownCount, DamageInflictedAndReceived }
        public StatMode currentMode = StatMode.Score;


        [Header("Components")]
        [SerializeField] private StatGraphRenderer graphRenderer;
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI maxValText;
        [SerializeField] private TextMeshProUGUI turnNoText;

        [Header("Legend Components")]
        [Tooltip("The parent object where legend items will be spawned (e.g. a Horizontal Layout Group).")]
        [SerializeField] private Transform legendContainer;
        [Tooltip("The prefab for a single legend entry.")]
        [SerializeField] private GameObject legendItemPrefab;
        [SerializeField] private TMP_Dropdown dropdown;

        [Header("Data Sources")]
        [SerializeField] private Transform NationsContainer;
        private void Start()
        {
            if (dropdown != null)
            {
                dropdown.ClearOptions();

                StatMode[] allModes = (StatMode[])Enum.GetValues(typeof(StatMode));
                dropdown.AddOptions(new List<string>(allModes.Select(GetStatModeLabel)));

                PrivaDexTMPDropdown localizer = dropdown.GetComponent<PrivaDexTMPDropdown>();
                if (!localizer) localizer = dropdown.gameObject.AddComponent<PrivaDexTMPDropdown>();
                // The English labels just added become the keys the localizer translates.
                localizer.CaptureCurrentOptionsAsKeysAndLocalize();

                // Set before the listener is added, so this does not trigger an extra
                // RefreshGraph.
                dropdown.value = (int)currentMode;
                dropdown.RefreshShownValue();
                dropdown.onValueChanged.AddListener(SetMode);
            }

            if (GameManager.main != null)
            {
                // Paired with the unsubscribe in OnDestroy; if GameManager.main is null here, the
                // graph never refreshes on turns.
                GameManager.main.OnGameTurnCycleComplete += RefreshGraph;
            }

            RefreshGraph();
        }

        private void OnDestroy()
        {
            if (GameManager.main != null)
            {
                GameManager.main.OnGameTurnCycleComplete -= RefreshGraph;
            }

            if (dropdown != null)
            {
                dropdown.onValueChanged.RemoveListener(SetMode);
            }
        }

        public void SetMode(int modeIndex)
        {
            currentMode = (StatMode)modeIndex;
            RefreshGraph();
        }

        [Button]
        public void RefreshGraph()
        {
            if (graphRenderer == null || GameManager.main == null) return;

            // Old legend entries are removed on each refresh; Destroy takes effect at the end of
            // the frame.
            foreach (Transform child in legendContainer)
            {
                Destroy(child.gameObject);
            }

            var processedFactions = new List<FactionDataEntry>();
            float maxGlobalValue = 0f;
            int currentTurn = GameManager.main.date.turnNo;
            // Inactive factions are included; Except also drops duplicates, since it yields
            // distinct elements.
            foreach (Faction f in NationsContainer.GetComponentsInChildren<Faction>(true).
                Except(GameManager.main.civilianState).
                Except(GameManager.main.freeState).
                Except(GameManager.main.nativesState))
            {
                if (f == null || f.statManager == null) continue;

                var history = f.statManager.History;
                // A faction with no history gets neither a line nor a legend entry.
                if (history == null || history.Count == 0) continue;

                var factionPoints = new List<float>();
                int firstRecordedTurn = history[0].turnNo;
                // Leading zeros line the series up with turn numbers: a history starting at turn 3
                // gets zeros for turns 0, 1 and 2 before its first value.
                for (int t = 0; t < firstRecordedTurn; t++)
                {
                    factionPoints.Add(0f);
                }
                float finalVal = 0f;
                foreach (var stat in history)
                {
                    float val = GetValueFromStat(stat, currentMode);

                    factionPoints.Add(val);

                    // The maximum starts at 0, so negative values never raise it.
                    if (val > maxGlobalValue) maxGlobalValue = val;

                    finalVal = val;
                }

                processedFactions.Add(new FactionDataEntry
                {
                    faction = f,
                    points = factionPoints,
                    finalValue = finalVal
                });
            }

            // Sorted descending by latest value, so the legend lists the current leader first.
            processedFactions.Sort((a, b) => b.finalValue.CompareTo(a.finalValue));
            var graphLines = new List<StatGraphRenderer.GraphLine>();

            foreach (var entry in processedFactions)
            {
                graphLines.Add(new StatGraphRenderer.GraphLine
                {
                    color = entry.faction.color,
                    values = entry.points
                });

                if (legendItemPrefab != null && legendContainer != null)
                {
                    var item = Instantiate(legendItemPrefab, legendContainer).GetComponent<StatLegendItem>();
                    if (item)
                    {
                        string name = entry.faction.naming.noun ?? "";
                        item.Setup(name, entry.faction.color);
                    }
                }
            }

            // Header logic
            if (titleText)
            {
                titleText.text = new SmartString($"Global Statistics: {GetStatModeLabel(currentMode)}").ToString(false);
            }

            // Scale Logic
            if (maxValText)
            {
                // Shows the largest value before the headroom and the floor below are applied.
                maxValText.text = $"{maxGlobalValue.ToString("N0")}";
            }

            if (turnNoText)
            {
                turnNoText.text = $"{currentTurn}";
            }

            // With no positive value the ceiling falls back to 10, which becomes 11 after the 10%
            // headroom; a maximum of 500 gives 550.
            if (maxGlobalValue <= 0f) maxGlobalValue = 10f;

            // Add 10% headroom
            maxGlobalValue *= 1.1f;

            // X-Scaling Logic
            float graphWidth = graphRenderer.rectTransform.rect.width;

            // Avoid div by zero if history is short
            float xStep = currentTurn > 1 ? graphWidth / (currentTurn - 1) : graphWidth;

            graphRenderer.SetData(graphLines, xStep, maxGlobalValue);
        }

        private float GetValueFromStat(Stat stat, StatMode mode)
        {
            switch (mode)
            {
                case StatMode.Wealth: return stat.wealth;
                case StatMode.TradeIncome: return stat.tradeIncome;
                case StatMode.TaxIncome: return stat.taxIncome;
                case StatMode.MilitaryStrength: return stat.militaryStrength;
                case StatMode.MilitaryCount: return stat.militaryCount;
                case StatMode.AgentCount: return stat.agentCount;
                case StatMode.PopCount: return stat.popCount;
                case StatMode.Score: return stat.score;
                case StatMode.TownCount: return stat.townCount;
                case StatMode.DamageInflictedAndReceived: return stat.damageReceivedAndInflicted;
                // Unlisted modes plot as 0.
                default: return 0f;
            }
        }

        private static string GetStatModeLabel(StatMode mode)
        {
            switch (mode)
            {
                case StatMode.Wealth: return "Wealth";
                case StatMode.TradeIncome: return "TradeIncome";
                case StatMode.TaxIncome: return "TaxIncome";
                case StatMode.MilitaryStrength: return "MilitaryStrength";
                case StatMode.MilitaryCount: return "MilitaryCount";
                case StatMode.AgentCount: return "AgentCount";
                case StatMode.PopCount: return "PopCount";
                case StatMode.Score: return "Score";
                case StatMode.TownCount: return "TownCount";
                case StatMode.DamageInflictedAndReceived: return "DamageInflictedAndReceived";
                // Labels feed both the dropdown options and the title.
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Holds one faction's series and latest value until the factions are sorted.
        /// </summary>
        private struct FactionDataEntry
        {
            public Faction faction;
            public List<float> points;
            public float finalValue;
        }
    }
}
