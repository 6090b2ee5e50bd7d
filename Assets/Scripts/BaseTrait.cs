/*
 * Defines a non-abstract subclass of Trait that adds no members.
 */
using Aoiti.Traits;

/// <summary>
/// All state and behaviour come unchanged from Trait.
/// </summary>
public class BaseTrait : Trait
{
}
