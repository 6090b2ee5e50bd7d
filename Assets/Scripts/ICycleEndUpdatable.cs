/// <summary>
/// Callback for objects that update when a cycle ends.
/// </summary>
public interface ICycleEndUpdatable
{
	void OnCycleEnd();
}
