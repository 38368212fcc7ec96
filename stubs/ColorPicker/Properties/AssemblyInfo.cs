// Stand-in for the ColorPicker library (not served here): only the members this program calls.
using System.Windows;

// The default look of PortableColorPicker is in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
