// Stand-in for the FontAwesome.WPF library (not served here): only the members this program calls.
namespace FontAwesome.WPF
{
    /// <summary>
    /// The icons ImageAwesome can draw.
    /// </summary>
    public enum FontAwesomeIcon
    {
        Spinner
    }
}
