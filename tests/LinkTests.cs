/*
 * Checks the linker's basic behaviour on the Game fixture and its command-line handling. The first
 * test links with default options and asserts which types and members remain in the output. The
 * second expects Program.Main to return 1 for bad or missing input. The third reads a
 * modules.asset stub and checks each module's name, strippability and dependencies.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.Linker;
using Unity.Linker.EngineStripping;
using Xunit;

namespace Unity.Linker.Tests
{
    public class LinkTests
    {
        [Fact]
        public void KeepsWhatTheRootReachesAndRemovesTheRest()
        {
            var run = LinkRun.Default;

            Assert.Contains("Run()", run.Members("Library", "Library.Used"));
            Assert.DoesNotContain("NeverCalled()", run.Members("Library", "Library.Used"));
            Assert.Null(run.Type("Library", "Library.Unused"));
            // Circle is constructed and Shape.Area is called, so the override stays.
            Assert.Contains("Area()", run.Members("Library", "Library.Circle"));
            Assert.True(run.Wrote("Game"));
            // The type count of the unlinked core assembly that the tests run on, taken as the
            // upper reference.
            var original = ModuleDefinition.ReadModule(typeof(object).Assembly.Location).Types.Count;
            // The linked mscorlib must keep at least 100 types and drop at least 100 of them.
            Assert.InRange(run.Type("mscorlib", "System.Object").Module.Types.Count, 100, original - 100);
        }

        [Fact]
        public void WrongOrMissingOptionsExitWithOne()
        {
            // With no arguments at all, the run should fail.
            Assert.Equal(1, Program.Main(new string[0]));
            // An unknown runtime name fails even when the other options are given.
            Assert.Equal(1, Program.Main(new[] { "--out=x", "--root-assembly=Game.dll", "--runtime=jvm" }));
            // A root assembly path that does not exist also fails.
            Assert.Equal(1, Program.Main(new[] { "--out=x", "--root-assembly=missing/Game.dll" }));
        }

        [Fact]
        public void ReadsTheModulesAssetFile()
        {
            var modules = ModulesAssetFile.Read(new NiceIO.NPath(Path.Combine(LinkRun.Repo, "stubs/ProjectSettings/modules.asset"))).Modules;

            Assert.Equal(new[] { "Core", "Physics", "UnityAnalytics", "UnityConnect" }, modules.Select(m => m.Name));
            // Only Core is marked as not strippable.
            Assert.Equal(new[] { false, true, true, true }, modules.Select(m => m.Strippable));
            // The third module, UnityAnalytics, depends on Core and UnityConnect.
            Assert.Equal(new[] { "Core", "UnityConnect" }, modules[2].Dependencies);
            // Input made of nothing but three comment lines is rejected with
            // InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => ModulesAssetFile.Read("# a\n# b\n# c\n"));
        }
    }
}
