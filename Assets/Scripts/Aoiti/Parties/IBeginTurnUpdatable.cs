/*
 * Callback contracts for objects that update at the beginning or end of a turn.
 */
using Aoiti.Maps;
using Sirenix.OdinInspector;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.Profiling;

namespace Aoiti.Parties
{
    // Event handlers for the recruit.
    public interface IBeginTurnUpdatable { void OnTurnBegin(); }
    public interface IEndTurnUpdatable { void OnTurnEnd(); }
}
