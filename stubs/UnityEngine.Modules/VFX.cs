// Stand-in for UnityEngine.VFX.VisualEffect: state only, the calls it received kept in order. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public sealed class VisualEffect : Behaviour
    {
        /// <summary>Stand-in only: "Reinit", "Stop" and the names of the events sent, in order.</summary>
        public readonly List<string> calls = new List<string>();

        public void Reinit() => calls.Add("Reinit");
        public void Stop() => calls.Add("Stop");
        public void SendEvent(string eventName) => calls.Add(eventName);
    }
}
