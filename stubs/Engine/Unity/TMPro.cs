// Stand-in for TextMeshPro (TMPro; the engine is the host; written from the mod's callers only).
// No glyphs are drawn: sizes come from a plain measure, about 0.55 of the font size per character
// and 1.2 per line, enough for the callers' preferred sizes and auto sizing.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
[Flags]
public enum TextAlignmentOptions {
    TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108, TopFlush = 0x110, TopGeoAligned = 0x120,
    Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208, Flush = 0x210, CenterGeoAligned = 0x220,
    BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408, BottomFlush = 0x410, BottomGeoAligned = 0x420,
    BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804, BaselineJustified = 0x808,
    MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004, MidlineJustified = 0x1008,
    CaplineLeft = 0x2001, Capline = 0x2002, CaplineRight = 0x2004, CaplineJustified = 0x2008,
    Converted = 0xffff
}
public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

public class TMP_FontAsset : ScriptableObject {}

public abstract class TMP_Text : MaskableGraphic {
    public const float CharWidth = 0.55f, LineHeight = 1.2f;

    [SerializeField] private string m_text = "";
    [SerializeField] private TMP_FontAsset m_fontAsset;
    [SerializeField] private float m_fontSize = 36f;
    [SerializeField] private float m_fontSizeMin = 18f;
    [SerializeField] private float m_fontSizeMax = 72f;
    [SerializeField] private bool m_enableAutoSizing;
    [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
    [SerializeField] private bool m_isRichText = true;
    [SerializeField] private TextOverflowModes m_overflowMode;
    [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
    [SerializeField] private Vector4 m_margin;
    [SerializeField] private float m_characterSpacing, m_lineSpacing;

    public virtual string text { get => m_text; set => m_text = value ?? ""; }
    public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
    public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
    public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
    public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
    // With auto sizing on, the size the text was fitted at.
    public float fontSize { get => m_enableAutoSizing ? Fitted() : m_fontSize; set { m_fontSize = value; } }
    public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
    public bool richText { get => m_isRichText; set => m_isRichText = value; }
    /// <summary>
    /// The overflow mode is only stored here, and measuring and fitting never read it, whereas
    /// TextMeshPro cuts the text or ends it with an ellipsis in the Truncate and Ellipsis modes.
    /// </summary>
    public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
    public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
    public bool enableWordWrapping {
        get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
        set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
    }
    // left, top, right, bottom
    public Vector4 margin { get => m_margin; set => m_margin = value; }

    /// <summary>
    /// With rich text on, any run from &lt; to &gt; counts as a tag and is dropped before
    /// measuring, whereas TextMeshPro removes only tags it recognises and shows any other
    /// angle-bracket text as it is.
    /// </summary>
    private string Shown(string value) => m_isRichText ? Regex.Replace(value ?? "", "<[^<>]*>", "") : value ?? "";

    private Vector2 Area() {
        RectTransform rect = rectTransform;
        Vector2 size = rect != null ? rect.rect.size : Vector2.zero;
        return new Vector2(Mathf.Max(0f, size.x - m_margin.x - m_margin.z), Mathf.Max(0f, size.y - m_margin.y - m_margin.w));
    }

    // The lines the text breaks into at this size within width (no width: only at line breaks).
    private List<string> Lines(string value, float size, float width) {
        List<string> lines = new List<string>();
        float per = size * CharWidth + m_characterSpacing * size / 100f;
        foreach (string hard in value.Replace("\r", "").Split('\n')) {
            if (!enableWordWrapping || width <= 0f || per <= 0f || hard.Length * per <= width) { lines.Add(hard); continue; }
            int fits = Mathf.Max(1, Mathf.FloorToInt(width / per));
            StringBuilder line = new StringBuilder();
            foreach (string word in hard.Split(' ')) {
                string next = line.Length == 0 ? word : line + " " + word;
                if (next.Length <= fits || line.Length == 0) { line.Clear().Append(next); }
                else { lines.Add(line.ToString()); line.Clear().Append(word); }
                while (line.Length > fits) { lines.Add(line.ToString(0, fits)); line.Remove(0, fits); }
            }
            lines.Add(line.ToString());
        }
        return lines;
    }

    private Vector2 Measure(string value, float size, float width) {
        List<string> lines = Lines(Shown(value), size, width);
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        float per = size * CharWidth + m_characterSpacing * size / 100f;
        float high = lines.Count * size * LineHeight + Math.Max(0, lines.Count - 1) * m_lineSpacing * size / 100f;
        return new Vector2(longest * per + m_margin.x + m_margin.z, (Shown(value).Length == 0 ? 0f : high) + m_margin.y + m_margin.w);
    }

    // The largest size from fontSizeMin to fontSizeMax, in steps of a tenth, at which the text fits its rect.
    private float Fitted() {
        Vector2 area = Area();
        if (area.x <= 0f || area.y <= 0f) return m_fontSizeMax;
        for (float size = m_fontSizeMax; size > m_fontSizeMin; size -= 0.1f) {
            Vector2 need = Measure(m_text, size, area.x + m_margin.x + m_margin.z) - new Vector2(m_margin.x + m_margin.z, m_margin.y + m_margin.w);
            if (need.x <= area.x + 0.01f && need.y <= area.y + 0.01f) return size;
        }
        return m_fontSizeMin;
    }
}

public class TextMeshProUGUI : TMP_Text {}
}
