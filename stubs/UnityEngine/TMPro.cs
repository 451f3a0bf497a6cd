// Stand-in for TextMesh Pro (TMP_Text, TextMeshPro, TextMeshProUGUI) and Unity's TextMesh, written from the
// game's calls: plain holders of their text. TMP_Text's textInfo counts the characters the text shows (rich text
// tags left out, none past a NUL, which ends the text), as TextMesh Pro works it out when it lays the text out.
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private static readonly Regex Tag = new Regex(@"<(/?[A-Za-z#][^<>]*|/)>", RegexOptions.Compiled);
        private string m_Text = "";
        private readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text
        {
            get => m_Text;
            set
            {
                m_Text = value ?? "";
                Layout();
                SetVerticesDirty();
            }
        }

        public int maxVisibleCharacters { get; set; } = 99999;

        public TMP_TextInfo textInfo => m_TextInfo;

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => Layout();

        private void Layout() => m_TextInfo.characterCount = Tag.Replace(m_Text.Split('\0')[0], "").Length;
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}
