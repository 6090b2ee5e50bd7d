// The game's assets (what the project's asset folders would hold), in their plainest working form. Each file of this
// partial class adds a theme: its [Part(order)] method named Build… runs when the content is built (lower order first).
using System;
using System.Collections.Generic;
using Aoiti.Animations;
using PrivaDex;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>Every piece of art: one blank 1x1 texture.</summary>
        public static Texture2D texture;
        /// <summary>A blank sprite over the blank texture (art placeholder).</summary>
        public static Sprite blank;
        public static LocalizationSettings localization;

        /// <summary>Creates every asset; call once per engine (again after Engine.Reset).</summary>
        public static void Build() => Parts.Run(typeof(Content), "Build");

        [Part(0)]
        static void BuildArt()
        {
            texture = new Texture2D(1, 1);
            blank = Sprite("blank");
            localization = Asset<LocalizationSettings>("LocalizationSettings", s => s.activeLocale = "English");
        }

        /// <summary>A named blank sprite (the name is what tells flags apart on screen).</summary>
        public static Sprite Sprite(string name)
        {
            Sprite s = UnityEngine.Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        /// <summary>An asset with the serialized defaults an asset file gives, then the settings.</summary>
        public static T Asset<T>(string name, Action<T> settings = null) where T : ScriptableObject
        {
            T asset = Serialized.Defaults(ScriptableObject.CreateInstance<T>());
            asset.name = name;
            settings?.Invoke(asset);
            return asset;
        }

        /// <summary>A sprite collection whose animations are one blank frame each.</summary>
        public static T Animations<T, TKey>(string name, params TKey[] keys) where T : SpriteCollection<TKey>
        {
            return Asset<T>(name, c =>
            {
                foreach (TKey key in keys)
                {
                    c.Add(key, Frames(blank));
                }
            });
        }

        public static SpriteCollection Animations(string name, params string[] keys) => Animations<SpriteCollection, string>(name, keys);

        public static SpriteAnim Frames(params Sprite[] sprites)
        {
            var anim = new SpriteAnim { looping = true, frames = new SpriteAnim.Frame[sprites.Length] };
            for (int i = 0; i < sprites.Length; i++)
            {
                anim.frames[i] = new SpriteAnim.Frame { sprite = sprites[i], frameTime = 0.2f };
            }
            return anim;
        }

        public static List<T> List<T>(params T[] items) => new List<T>(items);
    }
}
