// Stand-in for the Siccity SerializableCallback plug-in as the project forked it: a method chosen in the
// inspector (a target Object's method, or a static method of a type) called by name through reflection,
// with per-argument fixed values (_args[i].useDefaultValue / GetValue()) that callers may use instead of theirs.
// The types live in the global namespace (AbilityCondition.cs and DefendAbility.cs have no using for them);
// the fork's namespace is declared below for the files that import it.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public abstract class SerializableCallbackBase
{
    /// <summary>One argument as the inspector shows it: a fixed value, used when useDefaultValue is set.</summary>
    [Serializable]
    public class Arg
    {
        [SerializeField] public bool useDefaultValue;
        [SerializeField] object value;

        public object GetValue() => value;
        internal void Set(object v)
        {
            value = v;
            useDefaultValue = true;
        }
    }

    [SerializeField] Object _target;
    [SerializeField] string _targetType;
    [SerializeField] string _methodName;
    [SerializeField] protected Arg[] _args;
    [NonSerialized] readonly Type[] m_ArgTypes;
    [NonSerialized] readonly Type m_ReturnType;
    [NonSerialized] MethodInfo m_Method;

    protected SerializableCallbackBase(Type returnType, params Type[] argTypes)
    {
        m_ReturnType = returnType;
        m_ArgTypes = argTypes;
        _args = argTypes.Select(_ => new Arg()).ToArray();
    }

    public Object target => _target;
    public Type targetType => _target is object ? _target.GetType() : string.IsNullOrEmpty(_targetType) ? null : Type.GetType(_targetType);
    public string methodName => _methodName;

    /// <summary>Setup: call the named method of target (an instance method, or a static one of its type).</summary>
    public void SetMethod(Object target, string methodName)
    {
        _target = target;
        _targetType = null;
        _methodName = methodName;
        m_Method = null;
    }

    /// <summary>Setup: call the named static method of type.</summary>
    public void SetMethod(Type type, string methodName)
    {
        _target = null;
        _targetType = type?.AssemblyQualifiedName;
        _methodName = methodName;
        m_Method = null;
    }

    /// <summary>Setup: give argument index a fixed value and mark it useDefaultValue.</summary>
    public void SetArgument(int index, object value)
    {
        Type t = m_ArgTypes[index];
        if (value != null && !t.IsInstanceOfType(value))
        {
            value = t.IsEnum ? Enum.ToObject(t, value) : Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
        }
        _args[index].Set(value);
    }

    /// <summary>The caller's value, or the fixed one when the argument uses its default value.</summary>
    protected object ArgOrDefault(int index, object callerValue)
        => _args != null && index < _args.Length && _args[index].useDefaultValue ? _args[index].GetValue() : callerValue;

    /// <summary>Calls the chosen method with the arguments; exceptions reach the caller, as a direct call's would.</summary>
    protected object InvokeMethod(params object[] args)
    {
        Type type = targetType;
        if (type == null || string.IsNullOrEmpty(_methodName))
        {
            Debug.LogWarning($"{GetType().Name}: no method chosen.");
            return null;
        }
        if (m_Method == null)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            m_Method = type.GetMethods(any | (_target is object ? BindingFlags.Instance : 0))
                .FirstOrDefault(m => m.Name == _methodName && !m.IsGenericMethodDefinition
                    && (m_ReturnType == typeof(void) || m_ReturnType.IsAssignableFrom(m.ReturnType))
                    && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(m_ArgTypes, new Assignable()));
            if (m_Method == null)
            {
                Debug.LogError($"{GetType().Name}: {type.Name} has no method {_methodName}({string.Join(", ", m_ArgTypes.Select(t => t.Name))}).");
                return null;
            }
        }
        if (!m_Method.IsStatic && !_target)
        {
            Debug.LogError($"{GetType().Name}: the target of {_methodName} was destroyed.");
            return null;
        }
        try
        {
            return m_Method.Invoke(m_Method.IsStatic ? null : _target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    protected static TReturn Result<TReturn>(object value) => value is TReturn r ? r : default;

    sealed class Assignable : System.Collections.Generic.IEqualityComparer<Type>
    {
        public bool Equals(Type parameter, Type argument) => parameter.IsAssignableFrom(argument);
        public int GetHashCode(Type t) => 0;
    }
}

[Serializable]
public class SerializableCallback<T0, TReturn> : SerializableCallbackBase
{
    public SerializableCallback() : base(typeof(TReturn), typeof(T0)) { }
    public virtual TReturn Invoke(T0 arg0) => Result<TReturn>(InvokeMethod(ArgOrDefault(0, arg0)));
}

[Serializable]
public class SerializableStaticCallback<TReturn> : SerializableCallbackBase
{
    public SerializableStaticCallback() : base(typeof(TReturn)) { }
    public virtual TReturn Invoke() => Result<TReturn>(InvokeMethod());
}

[Serializable]
public class SerializableStaticCallback<T0, TReturn> : SerializableCallbackBase
{
    public SerializableStaticCallback() : base(typeof(TReturn), typeof(T0)) { }
    public virtual TReturn Invoke(T0 arg0) => Result<TReturn>(InvokeMethod(arg0));
}

[Serializable]
public class SerializableStaticCallback<T0, T1, TReturn> : SerializableCallbackBase
{
    public SerializableStaticCallback() : base(typeof(TReturn), typeof(T0), typeof(T1)) { }
    public virtual TReturn Invoke(T0 arg0, T1 arg1) => Result<TReturn>(InvokeMethod(arg0, arg1));
}

[Serializable]
public class SerializableStaticCallback<T0, T1, T2, TReturn> : SerializableCallbackBase
{
    public SerializableStaticCallback() : base(typeof(TReturn), typeof(T0), typeof(T1), typeof(T2)) { }
    public virtual TReturn Invoke(T0 arg0, T1 arg1, T2 arg2) => Result<TReturn>(InvokeMethod(arg0, arg1, arg2));
}

[Serializable]
public class SerializableStaticCallback<T0, T1, T2, T3, TReturn> : SerializableCallbackBase
{
    public SerializableStaticCallback() : base(typeof(TReturn), typeof(T0), typeof(T1), typeof(T2), typeof(T3)) { }
    public virtual TReturn Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => Result<TReturn>(InvokeMethod(arg0, arg1, arg2, arg3));
}

/// <summary>A static method of targetType (returning nothing) called with the event's argument.</summary>
[Serializable]
public class SerializableStaticEvent<T0> : SerializableCallbackBase
{
    public SerializableStaticEvent() : base(typeof(void), typeof(T0)) { }
    public virtual void Invoke(T0 arg0) => InvokeMethod(ArgOrDefault(0, arg0));
}

// named only in usings; a namespace reaches the game only through a type in it
namespace Aoiti.Siccity.SerializableCallback
{
    internal static class NamespaceMarker { }
}
