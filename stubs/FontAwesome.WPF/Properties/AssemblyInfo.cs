// Stand-in for the FontAwesome.WPF library (not served here): only the members this program calls.
using System.Windows.Markup;

// The program's XAML writes xmlns:fa="http://schemas.fontawesome.io/icons/".
[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]
