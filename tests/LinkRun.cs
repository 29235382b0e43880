/*
 * Runs the linker through Program.Main on the Game fixture once for each distinct set of options,
 * and caches the run so tests with the same options read the same output. Each run writes to its
 * own numbered directory under the temp folder. Written assemblies are read lazily and cached per
 * run. Test parallelization is disabled, so runs are never built concurrently in the shared Runs
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.Linker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Unity.Linker.Tests
{
    /// <summary>
    /// One run of the linker through Program.Main on the Game fixture, shared by the tests that
    /// read the same output.
    /// </summary>
    public class LinkRun
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Expects the binaries four directory levels below the repository root; Repo is used to
        /// locate stubs/.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        static readonly Dictionary<string, LinkRun> Runs = new Dictionary<string, LinkRun>();
        readonly Dictionary<string, ModuleDefinition> _written = new Dictionary<string, ModuleDefinition>();

        public readonly string Out;

        LinkRun(string[] options)
        {
            // Runs.Count is read before this run is added, so the first run writes to
            // linker-tests/0 and the second to linker-tests/1; leftover output from an earlier
            // session is deleted first.
            Out = Path.Combine(Path.GetTempPath(), "linker-tests", Runs.Count.ToString());
            if (Directory.Exists(Out))
                Directory.Delete(Out, true);
            var args = new[] { "--root-assembly=" + Path.Combine(Bin, "Game.dll"), "--out=" + Out }.Concat(options).ToArray();
            // A nonzero exit code fails the constructor, and the run is then never cached.
            Assert.Equal(0, Program.Main(args));
        }

        public static readonly string Dependencies = Path.Combine(Path.GetTempPath(), "linker-tests", "dependencies.txt");

        /// <summary>
        /// The default link, with the diagnostics that change nothing in the output.
        /// </summary>
        public static LinkRun Default => With("--link-xml-for-troubleshooting", "--dump-il", "--dump-dependencies=" + Dependencies);

        public static LinkRun With(params string[] options)
        {
            // The key keeps option order, so ("a","b") and ("b","a") produce two separate runs.
            var key = string.Join(" ", options);
            if (!Runs.TryGetValue(key, out var run))
                Runs[key] = run = new LinkRun(options);
            return run;
        }

        /// <summary>
        /// With the modules asset of stubs/ and the given editor data.
        /// </summary>
        public static LinkRun WithEngineStripping(string editorData, params string[] options)
        {
            // The engine options come after the caller's, and the editor data path becomes part of
            // the cache key.
            return With(options.Concat(new[]
            {
                "--engine-modules-asset-file=" + Path.Combine(Repo, "stubs/ProjectSettings/modules.asset"),
                "--editor-data-file=" + editorData
            }).ToArray());
        }

        public string File(string name) => Path.Combine(Out, name);

        public bool Wrote(string assembly) => System.IO.File.Exists(File(assembly + ".dll"));

        /// <summary>
        /// A type of a written assembly, or null when it was removed.
        /// </summary>
        public TypeDefinition Type(string assembly, string fullName)
        {
            // Reading a missing assembly throws, so check Wrote first when the assembly may have
            // been removed.
            if (!_written.TryGetValue(assembly, out var module))
                _written[assembly] = module = ModuleDefinition.ReadModule(File(assembly + ".dll"));
            return module.GetType(fullName);
        }

        public string[] Members(string assembly, string fullName)
        {
            var type = Type(assembly, fullName);
            // A method Foo(int, string) is listed as "Foo(Int32,String)"; methods come first, then
            // fields, then properties. The type must exist, because a null type throws.
            return type.Methods.Select(m => m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.Name)) + ")")
                .Concat(type.Fields.Select(f => f.Name)).Concat(type.Properties.Select(p => p.Name)).ToArray();
        }

        public static string[] Attributes(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Select(ca => ca.AttributeType.Name).ToArray();
        }
    }
}
