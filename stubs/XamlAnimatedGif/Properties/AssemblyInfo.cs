// Stand-in for the XamlAnimatedGif library (not served here): only the members this program calls.
using System.Windows.Markup;

// The program's XAML writes xmlns:gif="https://github.com/XamlAnimatedGif/XamlAnimatedGif".
[assembly: XmlnsDefinition("https://github.com/XamlAnimatedGif/XamlAnimatedGif", "XamlAnimatedGif")]
