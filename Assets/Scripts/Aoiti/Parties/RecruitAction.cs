namespace Aoiti.Parties
{
	/// <summary>
	/// What a recruit is shown doing; its value is the animator's action parameter.
	/// </summary>
	public enum RecruitAction { none, idle, idle_alt0, move, attack, sideAbility, die }
}
