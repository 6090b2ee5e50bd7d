/*
 * Runs player commands asynchronously and records their outcome. Execute stamps the start time,
 * marks the command Executing, adds a history entry to DebugController, then awaits the subclass's
 * AsyncExecuter, and any exception thrown there sets the state to Failed. Afterwards it raises
 * OnCommandComplete and writes the final state back into the history list. EndTurnCommand is one
 * such command: it ends the turn for a given faction only when that faction is the active player.
 */
using UnityEngine;
using Aoiti.Factions;
using System;
using Aoiti.Maps;
using Aoiti.Debugging;
using System.Threading.Tasks;

public abstract class Command
{
    public string name;
    public string helperDesc;
    public float timeOnStart = 0;
    public float timeOnEnd = 0;
    public CommandState state;
    public bool isExecuting => state == CommandState.Executing;
    public bool isSuccessful => state == CommandState.Succesful;
    /// <summary>
    /// Relies on enum order: Succesful and Failed both come after Executing, so either counts as
    /// complete, while NotStarted and Executing do not.
    /// </summary>
    public bool isComplete => state > CommandState.Executing;

    public static event System.Action<Command, bool, Faction> OnCommandComplete;
    public async void Execute()
    {
        timeOnStart = Time.timeSinceLevelLoad;
        state = CommandState.Executing;
        // Read before the await, so the completion event reports the faction that was active when
        // the command started, even if the turn changes while it runs.
        var activeFaction = GameManager.main.activePlayer;
        var hce = new DebugController.HistoryCommandEvent {
                    command = this,
                    faction = activeFaction
            };
        DebugController.commandsReceived.Add(hce);
        try
        {
            state = await AsyncExecuter();
        }
        catch (Exception e)
        {
            state = CommandState.Failed;
            Debug.LogException(new Exception($"Command {GetType().Name} failed.", e));
        }
        bool isSuccessfull = state == CommandState.Succesful;
        OnCommandComplete?.Invoke(this, isSuccessfull, activeFaction);
        timeOnEnd = Time.timeSinceLevelLoad;
        hce.lastState = state;
        DebugController.commandsReceived[DebugController.commandsReceived.Count - 1] = hce;
    }
    protected abstract Task<CommandState> AsyncExecuter();

    [System.Serializable]
    public enum CommandState { NotStarted, Executing, Succesful, Failed }
}
public class EndTurnCommand : Command
{
    Faction endturnForFaction;
    public EndTurnCommand(Faction faction)
    {
        this.endturnForFaction = faction;
    }
    protected override async Task<CommandState> AsyncExecuter()
    {
        if (TestMoveArmy.activeCommand == null || TestMoveArmy.activeCommand.isComplete) { Debug.LogWarning("commands not complete"); return CommandState.Failed; }
        if (endturnForFaction == GameManager.main.activePlayer) { GameManager.main.OnGameTurnEnd.Invoke(); GameManager.main.ActivateNextFaction(); GameManager.main.OnGameStep.Invoke(); GameManager.main.OnGameTurnBegin.Invoke(); return CommandState.Succesful; }
               
        else
        { return CommandState.Failed; }
    }

}
