// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Windows;
using System.Windows.Markup;

// The program's XAML writes xmlns:ui="http://schemas.modernwpf.com/2019".
[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

// The default templates of ToggleSwitch, NavigationView and NavigationViewItem are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
