// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
namespace ModernWpf
{
    /// <summary>
    /// Handler shape of the NavigationView events: the sender typed as the control, then the event data.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
