/// <summary>
/// A proposal that can be checked for acceptability, accepted or refused.
/// </summary>
public interface IProposal
{
	bool isSpontaneouslyAccepted { get; }
	bool isAcceptable { get; }
	bool Accept();
	void Refuse();
}
