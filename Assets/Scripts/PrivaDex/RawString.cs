using System;
using UnityEngine;

namespace PrivaDex
{
    /// <summary>
    /// A text taken exactly as it is: a SmartString made from it uses it verbatim as the key and never reads it as a format
    /// (braces are not placeholders). Given as an argument to a SmartString it is shown as it is, without a translation.
    /// </summary>
    [Serializable]
    public struct RawString
    {
        [SerializeField]
        private string text;

        public RawString(string text)
        {
            this.text = text;
        }

        public static explicit operator RawString(string text)
        {
            return new RawString(text);
        }

        public override string ToString()
        {
            return text ?? string.Empty;
        }
    }
}
