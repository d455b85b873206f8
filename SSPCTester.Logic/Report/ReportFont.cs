using SkiaSharp;

namespace SSPCTester.Logic.Report;

/// <summary>报告与曲线图共用的中文字体，找不到时用默认字体。</summary>
internal static class ReportFont
{
    public static readonly SKTypeface Typeface = SKFontManager.Default.MatchCharacter('中')
        // Skia's Linux build without fontconfig cannot match by character: look through the installed families.
        ?? SKFontManager.Default.FontFamilies.Select(f => SKTypeface.FromFamilyName(f)).FirstOrDefault(t => t.ContainsGlyph('中'))
        ?? SKTypeface.Default;
}
