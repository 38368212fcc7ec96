using System.Reflection;

[assembly: AssemblyTitle("WindowTop")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("5.10.0.0")]
[assembly: AssemblyFileVersion("5.10.0.0")]
