// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
namespace ModernWpf.Controls
{
    /// <summary>
    /// Glyphs of the Segoe MDL2 Assets font; each value is the glyph's code point.
    /// </summary>
    public enum Symbol
    {
        Cancel = 0xE711,
        Home = 0xE80F
    }
}
