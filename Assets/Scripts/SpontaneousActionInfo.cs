/*
 * Serializable record that ties an event type and trait conditions to candidate action abilities.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Traits;

[System.Serializable]
public struct SpontaneousActionInfo
{
	public TraitTransitionWithEvent.EventType eventType;

	[Header("Conditions to meet")]
	public List<TraitTransition.TraitCondition> conditions;

	[Header("equally probable actions one of which will be commanded")]
	public List<ActionAbility> actions;
}
