// Stand-in for TextMeshPro: font assets and text components that hold the text and style the
// plug-in sets. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 8705,
        Midline = 8706,
    }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
    }

    public partial struct FaceInfo
    {
        public string familyName { get; set; }
    }

    public partial class TMP_Character
    {
        public uint unicode;
    }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public int atlasRenderMode { get; set; }
        public Material material { get; set; }
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;

        // A dynamic font adds what it is asked for; a static one reports the characters it lacks.
        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            var missing = new List<uint>();
            foreach (char c in text ?? string.Empty)
            {
                if (characterTable.Any(ch => ch.unicode == c))
                {
                    continue;
                }

                if (tryAddCharacter && atlasPopulationMode == AtlasPopulationMode.Dynamic)
                {
                    characterTable.Add(new TMP_Character { unicode = c });
                    continue;
                }

                missing.Add(c);
            }

            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public abstract partial class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public bool richText { get; set; } = true;
        public bool overrideColorTags { get; set; }
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public Vector4 margin { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>();

        public int maxVisibleCharacters { get; set; } = 99999;
        public TMP_TextInfo textInfo { get; private set; }

        // Measured as a monospaced line: half the font size per character, one row per line.
        public float preferredWidth => GetPreferredValues(text).x;

        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = (value ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = System.Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Only newline characters count as line breaks, whereas TextMeshPro's lineCount also
            // counts lines made by word wrapping.
            textInfo = new TMP_TextInfo { lineCount = (text ?? string.Empty).Split('\n').Length };
        }

        public void SetCharArray(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);

        public void UpdateMeshPadding()
        {
        }
    }

    public partial class TMP_TextInfo
    {
        public int lineCount;
    }

    public partial class TMP_InputField : UnityEngine.EventSystems.UIBehaviour
    {
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
