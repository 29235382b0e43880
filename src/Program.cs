/*
 * Parses the command line, builds a UnityLinkContext, runs the mark step with rules chosen by
 * runtime and profile, then the sweep step, and writes the linked assemblies with any requested
 * troubleshooting output. Engine stripping is set up before the mark step runs, because MarkRoots
 * reads Annotations.EngineStripping. Troubleshooting link.xml files for everything are written
 * between marking and sweeping, and those for what was removed after the sweep. Main returns 1 for
 * a usage error or a missing root assembly and 0 after writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;
using Unity.Linker.Diagnostic;
using Unity.Linker.EngineStripping;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;

namespace Unity.Linker
{
    public static class Program
    {
        const string Usage = @"Usage: Linker --out=DIR --root-assembly=FILE [options]
  --out=DIR                        where the linked assemblies are written
  --root-assembly=FILE             kept whole; what it reaches is linked (repeatable)
  --search-directory=DIR           where referenced assemblies are looked for (repeatable)
  --runtime=mono|il2cpp|dots       default mono
  --profile=legacy|dots            default legacy
  --engine-modules-asset-file=FILE with --editor-data-file=FILE: strip engine modules
  --keep-used-attribute-types-only --keep-overloads-of-required-by-native
  --disable-required-by-native-for-fields-and-properties --unity-root-strategy=NAME
  --link-xml-for-troubleshooting   --dump-il   --dump-dependencies=FILE";

        /// <summary>
        /// Options that take no value.
        /// </summary>
        static readonly string[] Flags =
        {
            "keep-used-attribute-types-only", "keep-overloads-of-required-by-native",
            "disable-required-by-native-for-fields-and-properties", "link-xml-for-troubleshooting", "dump-il"
        };

        /// <summary>
        /// Options that need a non-empty =VALUE.
        /// </summary>
        static readonly string[] Settings =
        {
            "out", "root-assembly", "search-directory", "runtime", "profile", "engine-modules-asset-file",
            "editor-data-file", "unity-root-strategy", "dump-dependencies"
        };

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, List<string>>();
            foreach (var arg in args)
            {
                // Split with a count of 2 keeps later '=' in the value, so --out=a=b gives out and
                // a=b; an argument without a leading -- becomes an empty name, which neither list
                // holds.
                var parts = arg.StartsWith("--") ? arg.Substring(2).Split(new[] { '=' }, 2) : new[] { "" };
                // A flag given a value (--dump-il=x) or a setting without one (--out or --out=)
                // counts as unknown.
                var known = parts.Length == 1 ? Flags.Contains(parts[0]) : Settings.Contains(parts[0]) && parts[1].Length > 0;
                if (!known)
                    return UsageError("Unknown or incomplete option: " + arg);
                if (!options.ContainsKey(parts[0]))
                    options[parts[0]] = new List<string>();
                // Flags store null, since only their presence is checked; repeating an option adds
                // another value.
                options[parts[0]].Add(parts.Length == 1 ? null : parts[1]);
            }

            // The last value wins: --runtime=mono --runtime=il2cpp gives il2cpp.
            string Option(string name, string defaultValue = null) => options.TryGetValue(name, out var values) ? values.Last() : defaultValue;
            // For repeatable options; an option never given yields an empty list.
            List<string> All(string name) => options.TryGetValue(name, out var values) ? values : new List<string>();

            var runtime = Option("runtime", "mono");
            var profile = Option("profile", "legacy");
            var rootStrategy = UnityRootStrategy.Default;
            if (Option("out") == null || All("root-assembly").Count == 0)
                return UsageError("--out and --root-assembly are required");
            if (!new[] { "mono", "il2cpp", "dots" }.Contains(runtime) || !new[] { "legacy", "dots" }.Contains(profile))
                return UsageError("Unknown runtime or profile");
            // Enum.TryParse is case-sensitive here and also accepts a numeric string.
            if (Option("unity-root-strategy") != null && !Enum.TryParse(Option("unity-root-strategy"), out rootStrategy))
                return UsageError("Unknown root strategy: " + Option("unity-root-strategy"));
            // Both files or neither; giving just one is an error.
            if ((Option("engine-modules-asset-file") == null) != (Option("editor-data-file") == null))
                return UsageError("--engine-modules-asset-file and --editor-data-file go together");
            // Only root assemblies are checked for existence; search directories are not.
            var missing = All("root-assembly").FirstOrDefault(r => !File.Exists(r));
            if (missing != null)
            {
                Console.Error.WriteLine("Root assembly not found: " + missing);
                return 1;
            }

            var context = new UnityLinkContext(All("search-directory"))
            {
                KeepUsedAttributeTypesOnly = options.ContainsKey("keep-used-attribute-types-only"),
                KeepOverloadsOfRequiredByNative = options.ContainsKey("keep-overloads-of-required-by-native"),
                DisableRequiredByNativeForFieldsAndProperties = options.ContainsKey("disable-required-by-native-for-fields-and-properties"),
                UnityRootStrategy = rootStrategy
            };
            foreach (var root in All("root-assembly"))
                context.LoadRoot(root);

            var markStep = new MarkStep(context);
            // Rules are asked in list order, and where MarkStep stops at the first rule that
            // decides, an earlier rule takes precedence.
            markStep.Extensions.AddRange(new BaseMarkStepExtension[]
            {
                new ClassLibraryMarking(markStep), new ComMarking(markStep), new CommonRuntimeMarking(markStep),
                new IntPtrMarking(markStep), new MonoBehaviourMarking(markStep)
            });
            if (runtime == "il2cpp")
                markStep.Extensions.Add(new Il2CppMarking(markStep));
            if (runtime == "dots")
                markStep.Extensions.Add(new DotsRuntimeMarking(markStep));
            // Exactly one profile rule is added, after any runtime-specific rule.
            markStep.Extensions.Add(profile == "dots" ? (BaseMarkStepExtension)new DotsProfileMarking(markStep) : new LegacyProfileMarking(markStep));
            if (Option("engine-modules-asset-file") != null)
            {
                // The context comes first because the annotations constructor reads
                // context.EngineStripping.GetModules.
                context.EngineStripping = new EngineStrippingContext(context, ModulesAssetFile.Read(new NPath(Option("engine-modules-asset-file"))));
                context.Annotations.EngineStripping = new EngineStrippingAnnotations(context, Option("editor-data-file"));
                markStep.Extensions.Add(new EngineStrippingMarking(markStep));
            }

            markStep.Run();

            var outDirectory = Option("out");
            var linkXmlDirectory = Path.Combine(outDirectory, PreserveGenerator.LinkXmlTroubleshootingDirectoryName);
            var perAssemblyDirectory = Path.Combine(linkXmlDirectory, PreserveGenerator.LinkXmlTroubleshootingPerAssemblyDirectoryName);
            var linkXml = options.ContainsKey("link-xml-for-troubleshooting");
            if (linkXml)
            {
                // CreateDirectory also creates linkXmlDirectory as the parent of the per-assembly
                // directory.
                Directory.CreateDirectory(perAssemblyDirectory);
                // Written before the sweep, so these list everything loaded and marked; after the
                // sweep, stats.Assemblies lists what was removed.
                PreserveGenerator.WritePreservations(new NPath(Path.Combine(linkXmlDirectory, "All.xml")), context.GetAssemblies());
                PreserveGenerator.WritePreservations(new NPath(Path.Combine(linkXmlDirectory, "AllTypes.xml")), context.GetAssemblies(), true);
                foreach (var assembly in context.GetAssemblies())
                    PreserveGenerator.WritePreservations(new NPath(Path.Combine(perAssemblyDirectory, assembly.Name.Name + ".All.xml")), assembly);
            }

            var sweepStep = new SweepStep(context);
            var stats = sweepStep.Run();
            if (linkXml)
            {
                PreserveGenerator.WritePreservations(new NPath(Path.Combine(linkXmlDirectory, "Removed.xml")), stats.Assemblies);
                PreserveGenerator.WritePreservations(new NPath(Path.Combine(linkXmlDirectory, "RemovedTypes.xml")), stats.Assemblies, true);
                foreach (var assembly in stats.Assemblies)
                    PreserveGenerator.WritePreservations(new NPath(Path.Combine(perAssemblyDirectory, assembly.Name + ".Removed.xml")), assembly);
            }

            // Write returns the paths of the written assemblies, which DumpIL disassembles.
            var written = sweepStep.Write(outDirectory);
            if (options.ContainsKey("dump-il"))
                DumpIL(written, new RuntimeProfile(profile));
            if (Option("dump-dependencies") != null)
                context.Tracer.Write(Option("dump-dependencies"));
            // EngineStripping is null when engine stripping was not requested, so then no report
            // is written.
            context.Annotations.EngineStripping?.WriteReport(Path.Combine(outDirectory, "LinkerToEditorData.json"));
            return 0;
        }

        static void DumpIL(IEnumerable<string> assemblies, RuntimeProfile profile)
        {
            // A missing disassembler only prints a warning; Main still returns 0.
            if (!ILDumper.Available(profile))
            {
                Console.Error.WriteLine("No IL disassembler found: --dump-il writes nothing");
                return;
            }
            foreach (var assembly in assemblies)
            {
                var result = ILDumper.Run(new NPath(assembly), profile);
                // A failed disassembly is reported with its output, and the loop goes on with the
                // next assembly.
                if (result.ExitCode != 0)
                    Console.Error.WriteLine($"Disassembling {assembly} failed:\n{result.StdErr}{result.StdOut}");
            }
        }

        /// <summary>
        /// Returns 1 so Main can return its result directly.
        /// </summary>
        static int UsageError(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(Usage);
            return 1;
        }
    }
}
