/// <summary>
/// Lets an object change a waypoint count in place through a ref parameter.
/// </summary>
public interface IWayPointLimitChanger
{
	void AlterWaypointCount(ref int wp_count);
}
