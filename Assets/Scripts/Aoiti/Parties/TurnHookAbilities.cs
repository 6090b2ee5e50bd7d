namespace Aoiti.Parties
{
    /// <summary>
    /// Passive abilities that a recruit runs from its turn hooks; traitAge is how many cycles the recruit has carried the trait.
    /// </summary>
    public interface IBeginTurnAbility { void OnBeginTurnAbility(Recruit thisRecruit, int traitAge); }
    public interface IEndTurnAbility { void OnEndTurnAbility(Recruit thisRecruit, int traitAge); }
    public interface ICycleEndAbility { void OnCycleEndAbility(Recruit thisRecruit, int traitAge); }
}
