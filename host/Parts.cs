// Lets each file of a partial class add its own part to a build without editing the others: a static method marked
// [Part(order)] runs in the order given (ties by name) when the class's parts run.
using System;
using System.Linq;
using System.Reflection;

namespace GameHost
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PartAttribute : Attribute
    {
        public readonly int order;
        public PartAttribute(int order) => this.order = order;
    }

    public static class Parts
    {
        /// <summary>Runs the [Part] methods of the type whose name starts with the prefix, in their order.</summary>
        public static void Run(Type type, string prefix)
        {
            var parts = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (method: m, part: m.GetCustomAttribute<PartAttribute>()))
                .Where(x => x.part != null && x.method.Name.StartsWith(prefix))
                .OrderBy(x => x.part.order).ThenBy(x => x.method.Name);
            foreach (var (method, _) in parts)
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }
}
