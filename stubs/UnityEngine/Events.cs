// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners and the persistent calls
// that the inspector wires (serialized, so a clone's calls point at the clone's parts); UnityEditor's UnityEventTools adds them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>How a persistent call gets its argument (the stand-in knows the event's own arguments, none, or an Object).</summary>
    public enum PersistentListenerMode { EventDefined, Void, Object }

    [Serializable]
    public abstract class UnityEventBase
    {
        [Serializable]
        internal sealed class PersistentCall
        {
            [SerializeField] internal Object m_Target;
            [SerializeField] internal string m_MethodName;
            [SerializeField] internal PersistentListenerMode m_Mode = PersistentListenerMode.Void;
            [SerializeField] internal Object m_ObjectArgument;
            [SerializeField] internal string m_ObjectArgumentAssemblyTypeName;
        }

        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public abstract int GetListenerCount();

        internal void AddPersistentCall(Object target, string methodName) => m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });

        internal void AddPersistentCall(PersistentCall call) => m_PersistentCalls.Add(call);

        // a void call takes no argument, an Object call its fixed argument, an event-defined call the event's arguments
        protected void InvokePersistent(Type[] eventTypes = null, object[] eventArgs = null)
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                Type[] types = call.m_Mode == PersistentListenerMode.EventDefined ? eventTypes ?? Type.EmptyTypes
                    : call.m_Mode == PersistentListenerMode.Object ? new[] { Type.GetType(call.m_ObjectArgumentAssemblyTypeName) } : Type.EmptyTypes;
                object[] args = call.m_Mode == PersistentListenerMode.EventDefined ? eventArgs
                    : call.m_Mode == PersistentListenerMode.Object ? new object[] { call.m_ObjectArgument } : null;
                try
                {
                    call.m_Target?.GetType().GetMethod(call.m_MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null).Invoke(call.m_Target, args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }
    }

    [Serializable]
    public abstract class UnityEventBase<TAction> : UnityEventBase where TAction : Delegate
    {
        readonly List<TAction> m_Listeners = new List<TAction>();

        public void AddListener(TAction call) => m_Listeners.Add(call);
        public void RemoveListener(TAction call) => m_Listeners.Remove(call);
        public void RemoveAllListeners() => m_Listeners.Clear();
        public override int GetListenerCount() => m_Listeners.Count;

        protected void InvokeAll(Action<TAction> call)
        {
            foreach (TAction a in m_Listeners.ToArray())
            {
                try
                {
                    call(a);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke()
        {
            InvokePersistent();
            InvokeAll(a => a());
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new[] { typeof(T0) }, new object[] { arg0 });
            InvokeAll(a => a(arg0));
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        /// <summary>
        /// Only the runtime listeners run here, so persistent calls stored on a two-argument event
        /// never fire, unlike Unity, whose Invoke runs the persistent calls as well.
        /// </summary>
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(a => a(arg0, arg1));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>>
    {
        /// <summary>
        /// As with two arguments, a three-argument event runs only its runtime listeners and
        /// ignores its persistent calls, where Unity runs both.
        /// </summary>
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(a => a(arg0, arg1, arg2));
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    /// <summary>What the inspector does when a call is wired to an event: the call's target must be an Object.</summary>
    public static class UnityEventTools
    {
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call)
        {
            if (!(call.Target is UnityEngine.Object target))
            {
                throw new System.ArgumentException("Could not register callback " + call.Method.Name + ": the target is not an Object");
            }
            unityEvent.AddPersistentCall(target, call.Method.Name);
        }

        /// <summary>A call with the event's own argument.</summary>
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call)
        {
            unityEvent.AddPersistentCall(new UnityEventBase.PersistentCall { m_Target = Target(call), m_MethodName = call.Method.Name, m_Mode = PersistentListenerMode.EventDefined });
        }

        /// <summary>A call with a fixed Object argument.</summary>
        public static void AddObjectPersistentListener<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) where T : UnityEngine.Object
        {
            unityEvent.AddPersistentCall(new UnityEventBase.PersistentCall { m_Target = Target(call), m_MethodName = call.Method.Name, m_Mode = PersistentListenerMode.Object, m_ObjectArgument = argument, m_ObjectArgumentAssemblyTypeName = typeof(T).AssemblyQualifiedName });
        }

        static UnityEngine.Object Target(System.Delegate call)
        {
            return call.Target as UnityEngine.Object ?? throw new System.ArgumentException("Could not register callback " + call.Method.Name + ": the target is not an Object");
        }
    }
}
