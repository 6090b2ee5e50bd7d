// Stand-in for TextMesh Pro (TMPro): TMP_Text and its UI and world-space components, the font asset, the dropdown,
// the input field, the alignment enums and TMPro_EventManager. Text is a plain string; nothing is drawn. When
// a text's properties changed, its mesh is "generated" at the end of the frame or on ForceMeshUpdate, and that
// raises TMPro_EventManager.TEXT_CHANGED_EVENT as TextMesh Pro does. Sizes are estimated from the character count.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }

    // A horizontal flag (low byte) joined with a vertical one (0x100 top, 0x200 middle, 0x400 bottom).
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        CenterGeoAligned = 0x222,
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tags = new Regex("<[^>]*>");

        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_isRightToLeft;
        [SerializeField] protected bool m_isRichText = true;
        protected bool m_havePropertiesChanged;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value)
                {
                    return;
                }
                m_text = value ?? "";
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) => SetText(sourceText, true);

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; SetVerticesDirty(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; SetVerticesDirty(); } }
        public Vector4 margin { get => m_margin; set { m_margin = value; SetVerticesDirty(); } }
        public bool isRightToLeftText { get => m_isRightToLeft; set { m_isRightToLeft = value; SetVerticesDirty(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetVerticesDirty(); } }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }

        public override void SetVerticesDirty()
        {
            m_havePropertiesChanged = true;
            base.SetVerticesDirty();
        }

        // The canvas update: the mesh is generated when something changed.
        internal override void Rebuild()
        {
            if (m_havePropertiesChanged)
            {
                GenerateTextMesh();
            }
        }

        /// <summary>
        /// The forceTextReparsing argument is ignored here, because this stub parses nothing. Both
        /// paths only clear the changed flag and raise TEXT_CHANGED_EVENT.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !IsActive())
            {
                return;
            }
            GenerateTextMesh();
        }

        void GenerateTextMesh()
        {
            m_havePropertiesChanged = false;
            TMPro_EventManager.ON_TEXT_CHANGED(this);
        }

        // ---- sizes estimated from the characters: half an em wide, 1.2 em a line ----
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);

        public Vector2 GetPreferredValues(string text)
        {
            // Unlike TextMesh Pro, which strips only the tags it knows, this stub drops any text
            // between < and > when rich text is on. For example, "a<b>c" at size 36 with no margin
            // counts as two characters, which gives a width of 2 × 36 × 0.5 = 36 and a height of
            // 36 × 1.2 = 43.2.
            string shown = m_isRichText ? s_Tags.Replace(text ?? "", "") : text ?? "";
            string[] lines = shown.Split('\n');
            float width = lines.Max(l => l.Length) * m_fontSize * 0.5f;
            float lineHeight = m_fontSize * 1.2f + m_lineSpacing * m_fontSize * 0.01f;
            float height = lines.Length * lineHeight - (lines.Length > 0 ? m_lineSpacing * m_fontSize * 0.01f : 0f);
            return new Vector2(width + m_margin.x + m_margin.z, height + m_margin.y + m_margin.w);
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text.</summary>
    public class TextMeshPro : TMP_Text { }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();

        public static void ON_TEXT_CHANGED(UnityEngine.Object obj) => TEXT_CHANGED_EVENT.Call(obj);
    }

    public class FastAction<A>
    {
        readonly List<Action<A>> m_Delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!m_Delegates.Contains(rhs))
            {
                m_Delegates.Add(rhs);
            }
        }

        public void Remove(Action<A> rhs) => m_Delegates.Remove(rhs);

        public void Call(A a)
        {
            // Unlike TextMesh Pro's FastAction, this stub logs a listener that throws and still
            // calls the rest. It also loops over a copy, so listeners may add or remove themselves
            // during a call.
            foreach (Action<A> d in m_Delegates.ToArray())
            {
                try
                {
                    d(a);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] TMP_Text m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] RectTransform m_Template;
        DropdownEvent m_OnValueChanged = new DropdownEvent();
        GameObject m_List;

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get => m_CaptionImage; set { m_CaptionImage = value; RefreshShownValue(); } }
        public TMP_Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public Image itemImage { get => m_ItemImage; set => m_ItemImage = value; }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public RectTransform template { get => m_Template; set => m_Template = value; }

        // A click opens the list: a copy of the template for each option ("Item 0: English", or "Item 0" for an option
        // without text), its text and image the option's; a click on an item chooses that option and closes the list.
        public void OnPointerClick(PointerEventData eventData)
        {
            // Unlike TextMesh Pro, this stub makes no blocker. A click outside the open list
            // leaves it open, and further clicks on the dropdown do nothing until an item is
            // chosen.
            if (!IsInteractable() || m_Template == null || m_List != null)
            {
                return;
            }
            m_List = new GameObject("Dropdown List", typeof(RectTransform));
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < m_Options.Count; i++)
            {
                int index = i;
                GameObject item = Instantiate(m_Template.gameObject, m_List.transform);
                item.name = $"Item {i}" + (m_Options[i].text != null ? $": {m_Options[i].text}" : "");
                item.GetComponentInChildren<TMP_Text>(true).text = m_Options[i].text;
                if (m_ItemImage != null)
                {
                    item.GetComponentInChildren<Image>(true).sprite = m_Options[i].image;
                }
                item.AddComponent<Button>().onClick.AddListener(() => { value = index; Destroy(m_List); });
                item.SetActive(true);
            }
        }

        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        void SetValue(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0)
            {
                return;
            }
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        // Shows the selected option in the caption.
        public void RefreshShownValue()
        {
            OptionData data = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (m_CaptionText != null)
            {
                m_CaptionText.text = data?.text ?? "";
            }
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options) => AddOptions(options.Select(t => new OptionData(t)).ToList());

        public void AddOptions(List<Sprite> options) => AddOptions(options.Select(s => new OptionData(s)).ToList());

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] TMP_Text m_TextComponent;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        /// <summary>
        /// Nothing in this stub raises onEndEdit, because it handles no typing or deselection. In
        /// TextMesh Pro, onEndEdit fires when editing ends.
        /// </summary>
        public SubmitEvent onEndEdit = new SubmitEvent();

        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            if (m_TextComponent != null)
            {
                m_TextComponent.text = value;
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }
    }
}
