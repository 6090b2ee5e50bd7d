/*
 * Content that refreshes itself for a given faction.
 */
using Aoiti.Factions;

public interface IBook_Content
{
	void UpdateForFaction(Faction faction);
}
