/*
 * Holds end-of-game data: victory assets keyed by score, defeat assets, and the rule deciding
 * which towns count. The end command scores the local player, picks an asset, shows the modal and
 * acts on the answer.
 */
using Aoiti.Factions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;
using Aoiti.Maps;
using Aoiti.UI;
using Aoiti.Parties;
using Aoiti.Serialization;
using System;
using PrivaDex;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

[CreateAssetMenu(fileName = "EndGameSettings", menuName = "GameCore/EndGameSettings", order = 1)]
public class EndGameSetings : ScriptableObject
{
    [SerializeField]
    LookupTable<int, EndGameAssets> scoreToVictoryAssets;

    [SerializeField]
    List<EndGameAssets> defeatAssets;

    public TownCondition conditionForScoringTown;
    [Serializable]
    public struct TownCondition
    {
        public int minPop;
        public TileCondition.Hemisphere hemisphere;
        public bool IsMatch(Town town)
        {
            // Hemisphere is treated as flags; a town matches if its cell shares any flag with the
            // condition.
            var isHemisphereMatch = (town.locatedCell.GetHemisphere() & hemisphere) != 0;
            if (!isHemisphereMatch)
                return false;


            var isPopMatch = town.population >= minPop;
            if (!isPopMatch)
                return false;

            return true;
        }
    }
    /// <summary>
    /// Sums populations of matching towns only; with matching towns of 5000 and 3000 and a
    /// non-matching one of 2000, the score is 8000.
    /// </summary>
    public int CalculateEndgameScore(Faction faction)
    {
        var endgameScore = 0;
        foreach (var town in faction.towns)
        {
            if (conditionForScoringTown.IsMatch(town))
            {
                endgameScore += town.population;
            }
        }
        return endgameScore;
    }

    public class EndGameCommand : Command
    {
        public Faction endingFaction;
        protected override async Task<CommandState> AsyncExecuter()
        {
            endingFaction = GameManager.main.localPlayer;
            var endGamScore = GameManager.main.endGameSettings.CalculateEndgameScore(endingFaction);
            var endGameAsset = GameManager.main.endGameSettings.scoreToVictoryAssets[endGamScore];
            // A zero score, or a score whose asset has no title, falls back to a randomly chosen
            // defeat asset.
            if (endGamScore == 0 || endGameAsset.title == null)
            {
                // Random.Range with ints excludes the upper bound, so any index from zero to Count
                // minus one can come up.
                endGameAsset = GameManager.main.endGameSettings.defeatAssets[Random.Range(0, GameManager.main.endGameSettings.defeatAssets.Count)];
            }

            SmartString smartString = new($"{endGameAsset.message}\nOldworld citizens: {endGamScore} - Score: {endingFaction.score}");
            SmartString endGameTitle = new(endGameAsset.title);
            // Button order sets the result: index 0 is Quit, index 1 continues.
            string[] optionTexts = new string[] { new SmartString("Quit"), new SmartString("One more turn...") };

            var modalTask = UIManager.main.EndGameSceneWindow.ShowEndGameModal(endingFaction, smartString, endGameTitle, endGameAsset.image,
                endGameAsset.scaler, optionTexts);

            await modalTask;
            // Quit cancels all tweens before loading scene 0; any other choice just completes the
            // command and play goes on.
            if (modalTask.Result == 0)
            {
                LeanTween.cancelAll();
                SceneManager.LoadScene(0);
            }
            return CommandState.Succesful;
        }
    }

    [Serializable]
    public struct EndGameAssets
    {
        public string title;
        [TextArea(8, 12)]
        public string message;
        public Sprite image;
        public float scaler;
    }
}
