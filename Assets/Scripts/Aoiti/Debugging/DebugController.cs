using System.Collections.Generic;
using UnityEngine;
using Aoiti.Factions;

namespace Aoiti.Debugging
{
    /// <summary>
    /// The game's debug log: the lines that game code writes (settings read, turn metrics, tutorial warnings)
    /// and the history of the commands executed, which Command.Execute records.
    /// </summary>
    public static class DebugController
    {
        public struct HistoryCommandEvent
        {
            public Command command;
            public Faction faction;
            public Command.CommandState lastState;

            public override string ToString()
            {
                return $"{command?.GetType().Name} \"{command?.name}\" of {(faction ? faction.name : "no faction")}: {lastState}";
            }
        }

        public static List<HistoryCommandEvent> commandsReceived = new List<HistoryCommandEvent>();

        static readonly List<string> _lines = new List<string>();
        public static IReadOnlyList<string> lines => _lines;

        /// <summary>
        /// Keeps the line in the log and, unless logToConsole is false, writes it through Debug.Log.
        /// </summary>
        public static void AddLine(string line, bool logToConsole = true)
        {
            _lines.Add(line);
            if (logToConsole)
                Debug.Log(line);
        }
    }
}
