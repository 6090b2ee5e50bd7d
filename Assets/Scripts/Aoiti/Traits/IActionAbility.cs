using Aoiti.Parties;

namespace Aoiti.Traits
{
    /// <summary>
    /// An ability that is performed as a command.
    /// </summary>
    public interface IActionAbility { }

    /// <summary>
    /// A command that tells which ability of which recruit it performs.
    /// </summary>
    public interface IExposesRecruitAbility
    {
        ActionAbility Ability { get; }
        Recruit Recruit { get; }
    }

    /// <summary>
    /// An ability that seizes control of a town.
    /// </summary>
    public interface ISeizeControl { }
}
