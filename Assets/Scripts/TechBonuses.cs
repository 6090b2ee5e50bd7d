/*
 * Serializable class that declares no members, so instances carry no data.
 */
using UnityEngine;
using Aoiti.AI;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Maps;

[System.Serializable]
public class TechBonuses
{
  
}
