/*
 * Test helper: rewrites the Windows desktop runtime's ReadyToRun assemblies (WPF, WinForms) as
 * IL-only, platform-neutral modules without module initializers, so that the tests can load the
 * program's WPF base types on Linux. Usage: WpfIlOnly <runtime pack lib folder> <output folder>
 */
using System;
using System.IO;
using Mono.Cecil;

namespace WpfIlOnly
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var source = args[0];
            var target = args[1];
            Directory.CreateDirectory(target);

            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(source);
            resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
            var readerParameters = new ReaderParameters { AssemblyResolver = resolver };

            foreach (var path in Directory.GetFiles(source, "*.dll"))
            {
                // mixed-mode: it holds native code, which an IL-only module cannot carry
                if (Path.GetFileName(path) == "DirectWriteForwarder.dll")
                    continue;

                try
                {
                    using var module = ModuleDefinition.ReadModule(path, readerParameters);

                    // A module initializer may load DirectWriteForwarder, a mixed-mode assembly that cannot load here
                    var moduleType = module.GetType("<Module>");
                    var initializer = moduleType == null ? null : FindStaticConstructor(moduleType);
                    if (initializer != null)
                        moduleType.Methods.Remove(initializer);

                    module.Architecture = TargetArchitecture.I386;
                    module.Attributes = ModuleAttributes.ILOnly;
                    module.Write(Path.Combine(target, Path.GetFileName(path)));
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"skipped {Path.GetFileName(path)}: {exception.Message}");
                }
            }

            return 0;
        }

        private static MethodDefinition FindStaticConstructor(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                if (method.IsConstructor && method.IsStatic)
                    return method;
            return null;
        }
    }
}
