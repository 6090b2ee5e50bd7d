/*
 * Rebuilds a text panel from the local player's event history when a new event is reported, a turn
 * begins or a game load finishes. Every trigger ends in the faction overload. That overload walks
 * GameManager.main.events and prints each event's acting or target message, depending on which
 * side the faction is on. When the event names a sprite, the line starts with a TextMeshPro sprite
 * tag.
 */
using System.Linq;
using System.Text;
using Aoiti.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_EventLogs : MonoBehaviour
{
    Aoiti.Factions.Faction targetFaction;
    [SerializeField] TextMeshProUGUI text;
    private void Start()
    {
        // The same three handlers are removed in OnDestroy, so these static events do not keep
        // calling a destroyed component.
        EventReporter.onNewEvent += UpdateLogs;
        GameManager.main.OnGameTurnBegin += UpdateLogs;
        SaveNLoadTest.onLoadGameEnd += UpdateLogs;
    }

    private void OnDestroy()
    {   
        EventReporter.onNewEvent -= UpdateLogs;
        GameManager.main.OnGameTurnBegin -= UpdateLogs;
        SaveNLoadTest.onLoadGameEnd -= UpdateLogs;
    }
    private void UpdateLogs(EventReporter.EventLog log)
    {
        var faction = GameManager.main.localPlayer;
        // A null faction list counts as not involved. The log is rebuilt only when the local
        // player is on the acting or target side of the new event.
        if ((log.actingFactions?.Contains(faction) ?? false) ||
            (log.targetFactions?.Contains(faction) ?? false))
        {
            UpdateLogs(GameManager.main.localPlayer);
        }
    }

    /// <summary>
    /// The loaded file name is ignored.
    /// </summary>
    private void UpdateLogs(string fileLoaded) { UpdateLogs(); }
    private void UpdateLogs()
    {
        // On turn begin and load, the log is rebuilt only while the local player is also the
        // active player.
        if(GameManager.main.localPlayer == GameManager.main.activePlayer)
        {
            UpdateLogs(GameManager.main.localPlayer);
        }
    }
    private void UpdateLogs(Aoiti.Factions.Faction faction)
    {
        var sb = new StringBuilder();
        foreach (var log in GameManager.main.events)
        {
            if (log.eventSpriteName != "")
            {
                // Acting takes precedence when the faction is on both sides. Events involving the
                // faction on neither side are skipped.
                if (log.actingFactions?.Contains(faction) ?? false)
                    sb.AppendLine($"<sprite name=\"{log.eventSpriteName}\"> " + log.actingMessage);
                else if (log.targetFactions?.Contains(faction) ?? false)
                    sb.AppendLine($"<sprite name=\"{log.eventSpriteName}\"> " + log.targetMessage);
            }
            else
            {
                if (log.actingFactions?.Contains(faction) ?? false)
                    sb.AppendLine(log.actingMessage);
                else if (log.targetFactions?.Contains(faction) ?? false)
                    sb.AppendLine(log.targetMessage);
            }
        }
        // The whole text is replaced each time, so it always mirrors the full event list.
        text.text = sb.ToString();
    }
}
