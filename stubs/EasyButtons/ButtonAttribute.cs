// Stand-in for the EasyButtons plug-in: [Button] marks a method that the inspector shows as a button.
// Nothing draws it here; a host may find the marked methods by reflection and call them.
using System;

namespace EasyButtons
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ButtonAttribute : Attribute
    {
        /// <summary>The button's label; null shows the method's name.</summary>
        public string Name { get; }
        /// <summary>Whether the method's parameters are shown unfolded.</summary>
        public bool Expanded { get; set; }

        public ButtonAttribute() { }
        public ButtonAttribute(string name) { Name = name; }
    }
}
