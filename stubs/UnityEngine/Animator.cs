// Stand-in for UnityEngine.Animator, RuntimeAnimatorController, AnimatorStateInfo and StateMachineBehaviour.
// The Animator holds its parameters, layer weights and speed; its layer-0 state moves once a frame, after Update,
// through the states and transitions that the host wrote into the controller (Unity reads them from the asset), and
// writes the float fields that the state's clip animates. Each Animator runs its own copies of the states' behaviours, as Unity's do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in only: a state of the controller's base layer.</summary>
        public sealed class State
        {
            public string name;
            public string tag = "";
            /// <summary>Seconds of one pass through the state's clip.</summary>
            public float length = 1f;
            public bool loop;
            public readonly List<Transition> transitions = new List<Transition>();
            public readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
            /// <summary>What the state's clip animates: a float field of a component on the animator's object, by the clip's time in seconds.</summary>
            public readonly List<(Type component, string field, AnimationCurve curve)> curves = new List<(Type, string, AnimationCurve)>();
        }

        /// <summary>Stand-in only: taken (instantly) when every condition that is set holds.</summary>
        public sealed class Transition
        {
            public string to;
            /// <summary>A trigger that must be set; taking the transition consumes it.</summary>
            public string trigger;
            /// <summary>A condition on the parameters.</summary>
            public Func<Animator, bool> condition;
            /// <summary>The normalized time from which the transition may be taken; negative for none.</summary>
            public float exitTime = -1f;
        }

        /// <summary>Stand-in only: the states of the base layer; the first is the default state.</summary>
        public readonly List<State> states = new List<State>();
    }

    public struct AnimatorStateInfo
    {
        internal RuntimeAnimatorController.State m_State;
        internal float m_Time;

        public bool IsName(string name) => m_State != null && (name == m_State.name || name == "Base Layer." + m_State.name);
        public bool IsTag(string tag) => m_State != null && tag == m_State.tag;
        public float length => m_State == null ? 0f : m_State.length;
        public bool loop => m_State != null && m_State.loop;
        public float normalizedTime => m_State == null || m_State.length <= 0f ? 0f : m_Time / m_State.length;
    }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public sealed class Animator : Behaviour
    {
        static readonly List<Animator> s_All = new List<Animator>();

        static Animator()
        {
            Engine.afterUpdate += StepAll;
        }

        public Animator()
        {
            s_All.Add(this);
        }

        readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();
        readonly HashSet<string> m_Triggers = new HashSet<string>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        [SerializeField] RuntimeAnimatorController m_Controller;
        AnimatorStateInfo m_Current;
        readonly Dictionary<StateMachineBehaviour, StateMachineBehaviour> m_Behaviours = new Dictionary<StateMachineBehaviour, StateMachineBehaviour>();

        StateMachineBehaviour[] Behaviours(RuntimeAnimatorController.State state) =>
            state.behaviours.Select(b => m_Behaviours.TryGetValue(b, out StateMachineBehaviour own) ? own : m_Behaviours[b] = Instantiate(b)).ToArray();

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_Current = default;
            }
        }

        /// <summary>
        /// An unknown name is simply added here, whereas Unity warns that the parameter does not
        /// exist and keeps nothing.
        /// </summary>
        public void SetBool(string name, bool value) => m_Parameters[name] = value;
        public bool GetBool(string name) => m_Parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetInteger(string name, int value) => m_Parameters[name] = value;
        public int GetInteger(string name) => m_Parameters.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void SetFloat(string name, float value) => m_Parameters[name] = value;
        public float GetFloat(string name) => m_Parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTrigger(string name) => m_Triggers.Add(name);
        public void ResetTrigger(string name) => m_Triggers.Remove(name);
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;

        /// <summary>
        /// Other layers give a default info here, with IsName false and length 0; Unity reports the
        /// state of each layer of the controller.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? m_Current : default;

        public void Play(string stateName)
        {
            // Unlike Unity, which warns on an unknown state and applies Play at the next animator
            // update, this enters the state at once, calling OnStateExit and OnStateEnter before
            // Play returns, or does nothing when no state matches.
            RuntimeAnimatorController.State state = m_Controller?.states.FirstOrDefault(s => s.name == stateName || "Base Layer." + s.name == stateName);
            if (state != null)
            {
                Enter(state);
            }
        }

        void Enter(RuntimeAnimatorController.State state)
        {
            if (m_Current.m_State != null)
            {
                foreach (StateMachineBehaviour b in Behaviours(m_Current.m_State))
                {
                    b.OnStateExit(this, m_Current, 0);
                }
            }
            m_Current = new AnimatorStateInfo { m_State = state };
            foreach (StateMachineBehaviour b in Behaviours(state))
            {
                b.OnStateEnter(this, m_Current, 0);
            }
        }

        void Step()
        {
            if (m_Controller == null || m_Controller.states.Count == 0)
            {
                return;
            }
            if (m_Current.m_State == null)
            {
                Enter(m_Controller.states[0]);
                return;
            }
            foreach (RuntimeAnimatorController.Transition t in m_Current.m_State.transitions)
            {
                if ((t.trigger == null || m_Triggers.Contains(t.trigger))
                    && (t.condition == null || t.condition(this))
                    && (t.exitTime < 0f || m_Current.normalizedTime >= t.exitTime))
                {
                    RuntimeAnimatorController.State next = m_Controller.states.FirstOrDefault(s => s.name == t.to);
                    if (next != null)
                    {
                        if (t.trigger != null)
                        {
                            m_Triggers.Remove(t.trigger);
                        }
                        Enter(next);
                        return;
                    }
                }
            }
            m_Current.m_Time += Time.deltaTime * speed;
            float clipTime = m_Current.m_State.loop && m_Current.m_State.length > 0f ? m_Current.m_Time % m_Current.m_State.length : Mathf.Min(m_Current.m_Time, m_Current.m_State.length);
            foreach (var (component, field, curve) in m_Current.m_State.curves)
            {
                Component target = GetComponent(component);
                target?.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.SetValue(target, curve.Evaluate(clipTime));
            }
            foreach (StateMachineBehaviour b in Behaviours(m_Current.m_State))
            {
                b.OnStateUpdate(this, m_Current, 0);
            }
        }

        static void StepAll()
        {
            s_All.RemoveAll(a => a.m_Destroyed);
            foreach (Animator a in s_All.ToArray())
            {
                if (a.isActiveAndEnabled)
                {
                    try
                    {
                        a.Step();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, a);
                    }
                }
            }
        }
    }
}
