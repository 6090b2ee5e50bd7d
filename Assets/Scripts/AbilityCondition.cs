/*
 * Defines boolean conditions whose check passes when a stored static callback returns an expected
 * value. A condition can be inverted by setting the expected value to false. In the generic
 * variants, each argument slot can be filled either by the caller's value or by a value stored in
 * the matching `_args` entry.
 */
using Aoiti.Parties;
using Aoiti.Traits;

using System;

using UnityEngine;


[Serializable]
public class AbilityCondition : SerializableStaticCallback<bool>
{
    /// <summary>
    /// When false, the condition passes exactly when the callback returns false, so one callback
    /// can serve as both a check and its negation.
    /// </summary>
    public bool targetReturnValue = true;
    public override bool Invoke() => base.Invoke() == targetReturnValue;
}

[Serializable]
public class AbilityCondition<T0> : SerializableStaticCallback<T0, bool>
{
    public bool targetReturnValue = true;
    /// <summary>
    /// If `_args[0]` is flagged `useDefaultValue`, its stored value is cast to `T0` and replaces
    /// `arg0`. If `_args` is empty, the caller's argument is used.
    /// </summary>
    public override bool Invoke(T0 arg0) => base.Invoke(_args.Length > 0 && _args[0].useDefaultValue ? (T0)_args[0].GetValue() : arg0) == targetReturnValue;
}
[Serializable]
public class AbilityCondition<T0, T1> : SerializableStaticCallback<T0, T1, bool>
{
    public bool targetReturnValue = true;
    /// <summary>
    /// Each slot is resolved on its own, so `arg0` can come from a stored value while `arg1` comes
    /// from the caller.
    /// </summary>
    public override bool Invoke(T0 arg0, T1 arg1) => base.Invoke(_args[0].useDefaultValue ? (T0)_args[0].GetValue() : arg0, _args[1].useDefaultValue ? (T1)_args[1].GetValue() : arg1) == targetReturnValue;
}
[Serializable]
public class AbilityCondition<T0, T1, T2> : SerializableStaticCallback<T0, T1, T2, bool>
{
    public bool targetReturnValue = true;
    public override bool Invoke(T0 arg0, T1 arg1, T2 arg2) => base.Invoke(_args[0].useDefaultValue ? (T0)_args[0].GetValue() : arg0, _args[1].useDefaultValue ? (T1)_args[1].GetValue() : arg1, _args[2].useDefaultValue ? (T2)_args[2].GetValue() : arg2) == targetReturnValue;
}
[Serializable]
public class AbilityCondition<T0, T1, T2, T3> : SerializableStaticCallback<T0, T1, T2, T3, bool>
{
    public bool targetReturnValue = true;
    public override bool Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => base.Invoke(_args[0].useDefaultValue ? (T0)_args[0].GetValue() : arg0, _args[1].useDefaultValue ? (T1)_args[1].GetValue() : arg1, _args[2].useDefaultValue ? (T2)_args[2].GetValue() : arg2, _args[3].useDefaultValue ? (T3)_args[3].GetValue() : arg3) == targetReturnValue;
}
