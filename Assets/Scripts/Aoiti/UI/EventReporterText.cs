/*
 * Runs a scrolling event log on one shared TextMeshPro label. Awake stores the instance in the
 * static `main`, and the static methods append lines to it, so a call made before any Awake runs
 * has no instance to write to. Each append then slides the text in by tweening the bottom margin
 * up from below. Disabling cancels any tween still running on the object.
 */
using PrivaDex;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
namespace Aoiti.UI
{
    public class EventReporterText : TextMeshProUGUI
    {
        public Vector4 initialTextMargins;
        public static EventReporterText main;
        protected override void Awake()
        {
            main = this;
            base.Awake();
        }

        private void OnDisable()
        {
            if (LeanTween.isTweening(this.gameObject))
            {
                LeanTween.cancel(this.gameObject);
            }
        }

        protected void SlideNewLine(int linecount = 1, float period = 1f)
        {
            // The slide distance is one line height per added line; with fontSize 36, lineSpacing
            // 0 and 2 lines the distance is 72.
            float toOffset = (fontSize + lineSpacing) * linecount;

            // The bottom margin jumps below its current value and is then tweened back; with
            // margin.w 10 the tween runs from -62 to 10.
            float fromValue = -toOffset + margin.w;
            float toValue = margin.w;
            margin = new Vector4(margin.x, margin.y, margin.z, fromValue);

            LeanTween.value(gameObject, fromValue, toValue, period)
                     .setEaseInOutCirc()
                     .setOnUpdate(x =>
                     {
                         // The margin is rebuilt from its current x, y and z on each update, so
                         // only the bottom edge moves.
                         this.margin = new Vector4(margin.x, margin.y, margin.z, x);
                     });
        }

        public static void AddLineWithSlideAnimation(string text, Color color, bool useSmartString = true, bool clear = false)
        {
            if (clear)
            {
                main.text = "";
                // Clearing restores the stored margins so that no offset left by an earlier slide
                // carries over.
                main.margin = main.initialTextMargins;
            }

            // Any trailing newline counts as one more line to slide.
            int addedLineCount = text.Split('\n').Count();

            if (useSmartString)
            {
                // The colour becomes an RGB hex tag, so its alpha is dropped.
                main.text += "\n" + $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{(string)new SmartString($"{text}")}</color>";
            }
            else
            {
                main.text += "\n" + $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>";
            }

            main.ApplyLocaleFont();
            main.SetVerticesDirty();
            main.SetLayoutDirty();
            main.ForceMeshUpdate(false, false);
            main.SlideNewLine(addedLineCount, 1f);

        }

        public static void AddLineWithSlideAnimation(string text, bool useSmartString = true)
        {
            // This overload takes no colour and never clears, reapplies the locale font or forces
            // a mesh update.
            int addedLineCount = text.Split("\n").Count();

            if (useSmartString)
            {
                main.text += "\n" + (string)new SmartString($"{text}");
            }
            else
            {
                main.text += "\n" + text;
            }
            main.SlideNewLine(addedLineCount, 1f);
        }

        [ContextMenu("Add Test Text")]
        protected void TestTextAnimation()
        {
            AddLineWithSlideAnimation("Testing sliding text");
        }

        private void ApplyLocaleFont()
        {
            var currentLocaleInfo = LocalizationSettings.instance.GetActiveLocaleInfo();
            // The font is replaced only when the active locale overrides it; text direction always
            // follows the locale.
            if (currentLocaleInfo.overideSettings.fontAsset != null)
            {
                this.font = currentLocaleInfo.overideSettings.fontAsset;
            }

            this.isRightToLeftText = currentLocaleInfo.rightToLeft;

            ForceMeshUpdate(false,false);
        }
    }
}
