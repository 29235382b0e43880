// Replacement for the IL2CPP toolchain's common helpers, which no package registry serves: only
// the members that this project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common
{
    public static class Which
    {
        public static NPath Run(string name)
        {
            var directories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            var match = directories.Where(d => d.Length > 0).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
            return match == null ? null : new NPath(match);
        }
    }

    public static class PeVerifier
    {
        public static NPath Path(RuntimeProfile profile)
        {
            return Which.Run("peverify");
        }
    }

    public static class PlatformUtils
    {
        public static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }

    public static class AssemblyUtils
    {
        public static bool IsCore(AssemblyDefinition assembly)
        {
            var name = assembly.Name.Name;
            return name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.") || name.StartsWith("Mono.");
        }
    }

    public static class CecilExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.GetTypes());
        }

        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
        {
            return method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);
        }
    }
}

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public readonly string Name;

        public RuntimeProfile(string name)
        {
            Name = name;
        }
    }
}

namespace Unity.IL2CPP.Portability
{
    public static class PortabilityExtensions
    {
        public static string AggregateWithNewLine(this IEnumerable<string> lines)
        {
            return string.Join("\n", lines);
        }

        public static ReadOnlyCollection<T> AsReadOnlyPortable<T>(this T[] array)
        {
            return new ReadOnlyCollection<T>(array);
        }
    }
}
