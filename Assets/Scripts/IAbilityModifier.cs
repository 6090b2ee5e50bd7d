/*
 * Lets an object adjust an ability's probability in place through a ref parameter.
 */
using Aoiti.Parties;

public interface IAbilityModifier
{
	void ChangeChance(Ability ability, ref float probability);
}
