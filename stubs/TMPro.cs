// Stand-in of TextMesh Pro: text, input field and dropdown widgets as data holders, no layout (not Unity's code).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        // Шрифт из файла; null, если файла нет или это не шрифт (TrueType, OpenType или их коллекция).
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null || (font.path != null && !IsFontFile(font.path))) return null;
            return new TMP_FontAsset { name = font.name };
        }

        private static bool IsFontFile(string path)
        {
            if (!File.Exists(path)) return false;
            var head = new byte[4];
            using (var file = File.OpenRead(path)) file.Read(head, 0, 4);
            return new[] { "\0\u0001\0\0", "OTTO", "true", "ttcf" }.Contains(System.Text.Encoding.Latin1.GetString(head));
        }

        internal static readonly TMP_FontAsset Default = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public string GetLinkID() => id;
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public TMP_FontAsset font { get; set; } = TMP_FontAsset.Default;
        public float fontSize { get; set; } = 36f;
        public Color outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public Material fontMaterial { get; } = new Material();
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }

        public virtual string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                textInfo.linkInfo = Regex.Matches(_text, "<link=\"?([^\">]*)\"?>").Select(m => new TMP_LinkInfo { id = m.Groups[1].Value }).ToArray();
            }
        }

        // Без вёрстки: ширина — по половине размера шрифта на видимый символ.
        public float preferredWidth => Regex.Replace(_text, "<[^>]*>", "").Length * fontSize * 0.5f;
        /// <summary>
        /// This is empty here, because the text setter already refills textInfo.linkInfo; in
        /// TextMesh Pro this call regenerates the mesh, and only then is textInfo updated.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        // Без вёрстки: точка внутри текста попадает в первую ссылку.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            return text.textInfo.linkInfo.Length > 0 && RectTransformUtility.RectangleContainsScreenPoint(text.rectTransform, position, camera) ? 0 : -1;
        }
    }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        private string _text = "";

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options { get; set; } = new List<OptionData>();
        private int _value;

        public int value
        {
            get => _value;
            set
            {
                int v = options.Count > 0 ? Mathf.Clamp(value, 0, options.Count - 1) : value;
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input) => _value = options.Count > 0 ? Mathf.Clamp(input, 0, options.Count - 1) : input;
        public void ClearOptions() => options.Clear();
        public void AddOptions(List<string> labels) => options.AddRange(labels.Select(l => new OptionData(l)));
        public void AddOptions(List<OptionData> data) => options.AddRange(data);
        /// <summary>
        /// This does nothing here; in TextMesh Pro it updates the caption text and image to the
        /// selected option.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
