// Stand-in for the UltEvents plug-in (Kybernetik): an event whose persistent calls are scene data (a target
// Object or a static type, a method name and its arguments), called through reflection in order, then the
// dynamic listeners. An argument may be a constant, an Object, or the value returned by an earlier call
// of the same event (how the tutorial and campaign steps feed predicates into EndStep/CompleteCurrentObjectiveIf).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltEvents
{
    public enum PersistentArgumentType { Value, ReturnValue }

    [Serializable]
    public sealed class PersistentArgument
    {
        [SerializeField] PersistentArgumentType _Type;
        [SerializeField] Object _Object;
        [SerializeField] string _String;
        [SerializeField] string _ValueType;
        [SerializeField] int _ReturnedValueIndex;

        PersistentArgument() { }

        /// <summary>A constant: a number, bool, string, enum, Unity value type or Object reference. An Object is kept as an
        /// Object reference (so that clones and saves point it at the right object), any other value as text and its type.</summary>
        public PersistentArgument(object value)
        {
            _Type = PersistentArgumentType.Value;
            if (value is Object o)
            {
                _Object = o;
            }
            else if (value != null)
            {
                Type t = value.GetType();
                _ValueType = t.AssemblyQualifiedName;
                _String = t.IsPrimitive || t.IsEnum || value is string ? System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : JsonUtility.ToJson(value);
            }
        }

        /// <summary>The value returned by the persistent call at callIndex in the same event (an earlier call).</summary>
        public static PersistentArgument ReturnValue(int callIndex) => new PersistentArgument { _Type = PersistentArgumentType.ReturnValue, _ReturnedValueIndex = callIndex };

        public PersistentArgumentType Type => _Type;
        public int ReturnedValueIndex => _ReturnedValueIndex;

        public object Value
        {
            get
            {
                if (!(_Object is null))
                {
                    return _Object;
                }
                Type t = string.IsNullOrEmpty(_ValueType) ? null : System.Type.GetType(_ValueType);
                if (t == null)
                {
                    return null;
                }
                if (t == typeof(string))
                {
                    return _String;
                }
                if (t.IsEnum)
                {
                    return Enum.Parse(t, _String);
                }
                return t.IsPrimitive ? System.Convert.ChangeType(_String, t, System.Globalization.CultureInfo.InvariantCulture) : JsonUtility.FromJson(_String, t);
            }
        }

        internal object GetValue(IReadOnlyList<object> returnedValues)
        {
            if (_Type == PersistentArgumentType.ReturnValue)
            {
                return _ReturnedValueIndex >= 0 && _ReturnedValueIndex < returnedValues.Count ? returnedValues[_ReturnedValueIndex] : null;
            }
            return Value;
        }
    }

    [Serializable]
    public sealed class PersistentCall
    {
        [SerializeField] Object _Target;
        [SerializeField] string _TargetType;
        [SerializeField] string _MethodName;
        [SerializeField] string[] _ParameterTypes;
        [SerializeField] PersistentArgument[] _PersistentArguments;
        [NonSerialized] MethodInfo _Method;

        PersistentCall() { }

        /// <summary>Calls target.methodName(arguments); each argument is a value, an Object or a PersistentArgument.</summary>
        public PersistentCall(Object target, string methodName, params object[] arguments)
        {
            _Target = target;
            _MethodName = methodName;
            _PersistentArguments = Wrap(arguments);
        }

        /// <summary>Calls the static staticType.methodName(arguments).</summary>
        public PersistentCall(Type staticType, string methodName, params object[] arguments)
        {
            _TargetType = staticType.AssemblyQualifiedName;
            _MethodName = methodName;
            _PersistentArguments = Wrap(arguments);
        }

        /// <summary>Calls the delegate's method (on its target Object, or static) with the given arguments.</summary>
        public PersistentCall(Delegate method, params object[] arguments)
        {
            _Method = method.Method;
            if (method.Target is Object o)
            {
                _Target = o;
            }
            else if (method.Target != null)
            {
                throw new ArgumentException("A persistent call's target must be a UnityEngine.Object or nothing (a static method).");
            }
            _TargetType = _Method.DeclaringType.AssemblyQualifiedName;
            _MethodName = _Method.Name;
            _ParameterTypes = _Method.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName).ToArray();
            _PersistentArguments = Wrap(arguments);
        }

        static PersistentArgument[] Wrap(object[] arguments)
            => (arguments ?? new object[0]).Select(a => a as PersistentArgument ?? new PersistentArgument(a)).ToArray();

        public Object Target => _Target;
        public string MethodName => _MethodName;
        public IReadOnlyList<PersistentArgument> PersistentArguments => _PersistentArguments ?? new PersistentArgument[0];

        /// <summary>Calls the method and returns what it returned (null for void).</summary>
        public object Invoke(IReadOnlyList<object> returnedValues)
        {
            object[] values = PersistentArguments.Select(a => a.GetValue(returnedValues)).ToArray();
            bool hasTarget = !(_Target is null);
            Type type = hasTarget ? _Target.GetType() : (_TargetType == null ? null : Type.GetType(_TargetType));
            if (type == null)
            {
                Debug.LogWarning($"UltEvent: the call to {_MethodName} has no target.");
                return null;
            }
            MethodInfo method = FindMethod(type, hasTarget, values);
            if (method == null)
            {
                Debug.LogError($"UltEvent: {type.Name} has no method {_MethodName} that takes ({string.Join(", ", values.Select(v => v?.GetType().Name ?? "null"))}).");
                return null;
            }
            if (!method.IsStatic && !_Target)
            {
                Debug.LogWarning($"UltEvent: the target of {type.Name}.{_MethodName} was destroyed.");
                return null;
            }
            ParameterInfo[] ps = method.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                values[i] = Convert(values[i], ps[i].ParameterType);
            }
            return method.Invoke(method.IsStatic ? null : _Target, values);
        }

        MethodInfo FindMethod(Type type, bool instance, object[] values)
        {
            // a saved call with no parameter types (serialized as an empty array) is resolved from its values
            bool typesKnown = _ParameterTypes != null && _ParameterTypes.Length > 0;
            if (_Method != null && (typesKnown || Fits(_Method, values)))
            {
                return _Method;
            }
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy | (instance ? BindingFlags.Instance : 0);
            IEnumerable<MethodInfo> candidates = type.GetMethods(flags).Where(m => m.Name == _MethodName && !m.IsGenericMethodDefinition && m.GetParameters().Length == values.Length);
            if (typesKnown)
            {
                _Method = candidates.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName).SequenceEqual(_ParameterTypes));
                return _Method;
            }
            // the overload whose parameters take the values, exact types before conversions
            _Method = candidates.Where(m => Fits(m, values))
                .OrderByDescending(m => m.GetParameters().Zip(values, (p, v) => v != null && p.ParameterType == v.GetType() ? 1 : 0).Sum())
                .FirstOrDefault();
            return _Method;
        }

        static bool Fits(MethodInfo m, object[] values)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != values.Length)
            {
                return false;
            }
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                object v = values[i];
                bool ok = v == null
                    ? !t.IsValueType || Nullable.GetUnderlyingType(t) != null
                    : t.IsInstanceOfType(v) || (v is IConvertible && !(v is string) && (t.IsPrimitive || t.IsEnum));
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        static object Convert(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class UltEvent
    {
        [SerializeField] List<PersistentCall> _PersistentCalls = new List<PersistentCall>();

        /// <summary>The calls stored with the event, as the inspector would set them; a host may add to them.</summary>
        public List<PersistentCall> PersistentCalls => _PersistentCalls ??= new List<PersistentCall>();

        /// <summary>Listeners added from code; called after the persistent calls.</summary>
        public event Action DynamicCalls;

        /// <summary>What each persistent call returned during the last Invoke (null for void or failed calls).</summary>
        public IReadOnlyList<object> ReturnedValues { get; private set; } = new object[0];

        public PersistentCall AddPersistentCall(Delegate method, params object[] arguments) => Add(new PersistentCall(method, arguments));
        public PersistentCall AddPersistentCall(Object target, string methodName, params object[] arguments) => Add(new PersistentCall(target, methodName, arguments));
        public PersistentCall AddPersistentCall(Type staticType, string methodName, params object[] arguments) => Add(new PersistentCall(staticType, methodName, arguments));

        PersistentCall Add(PersistentCall call)
        {
            PersistentCalls.Add(call);
            return call;
        }

        /// <summary>Calls the persistent calls in order, then the dynamic listeners. A call that throws is logged and the rest go on.</summary>
        public void Invoke()
        {
            List<object> returned = new List<object>();
            ReturnedValues = returned;
            foreach (PersistentCall call in PersistentCalls.ToArray())
            {
                object result = null;
                try
                {
                    result = call.Invoke(returned);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                returned.Add(result);
            }
            if (DynamicCalls == null)
            {
                return;
            }
            foreach (Action listener in DynamicCalls.GetInvocationList())
            {
                try
                {
                    listener();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static UltEvent operator +(UltEvent e, Action listener)
        {
            e ??= new UltEvent();
            e.DynamicCalls += listener;
            return e;
        }

        public static UltEvent operator -(UltEvent e, Action listener)
        {
            if (e != null)
            {
                e.DynamicCalls -= listener;
            }
            return e;
        }
    }
}

// named only in usings; a namespace reaches the game only through a type in it
namespace Kybernetik.UltEvents
{
    internal static class NamespaceMarker { }
}
