/*
 * Runs the link with engine module stripping and checks the LinkerToEditorData.json report it
 * writes. The report lists the kept modules and, for each one, why it was kept. The tests also
 * check which UnityEngine types and members survive in the written assemblies. Editor data comes
 * either from the fixture in stubs/ or from objects built here and serialized to a temporary file
 * by Run.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEditorInternal;
using Xunit;
using DependencyType = UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType;

namespace Unity.Linker.Tests
{
    /// <summary>
    /// Engine module stripping with the modules asset of stubs/ and the editor's data.
    /// </summary>
    public class EngineStrippingTests
    {
        static LinkRun Run(EditorToLinkerData data, params string[] options)
        {
            // The file is named after the hash of the JSON, so different data within one run
            // usually gets its own file.
            var path = Path.Combine(Path.GetTempPath(), "linker-tests", JsonConvert.SerializeObject(data).GetHashCode() + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(data));
            return LinkRun.WithEngineStripping(path, options);
        }

        static LinkerToEditorData.ReportData.ModuleData[] Report(LinkRun run)
        {
            return JsonConvert.DeserializeObject<LinkerToEditorData>(File.ReadAllText(run.File("LinkerToEditorData.json"))).report.modules;
        }

        static LinkerToEditorData.ReportData.DependencyData[] DependenciesOf(LinkRun run, string module)
        {
            return Report(run).Single(m => m.name == module).dependencies;
        }

        [Fact]
        public void KeepsTheModulesThatScenesAndCodeUseWithWhatNativeCodeNeeds()
        {
            var run = LinkRun.WithEngineStripping(Path.Combine(LinkRun.Repo, "stubs/editor-data.json"));

            // Compared after sorting, so the order in the report does not matter.
            Assert.Equal(new[] { "Core", "Physics", "UnityAnalytics", "UnityConnect" }, Report(run).Select(m => m.name).OrderBy(n => n));
            // Physics has exactly one reason to be kept: the Rigidbody managed type used in the
            // scene.
            var rigidbody = DependenciesOf(run, "Physics").Single();
            Assert.Equal(("Rigidbody", DependencyType.ManagedType), (rigidbody.name, rigidbody.dependencyType));
            Assert.Equal(new[] { "Assets/Scenes/Main.unity" }, rigidbody.scenes);
            // Core is kept both because Physics requires it and because of the native LightProbes
            // type.
            Assert.Contains(DependenciesOf(run, "Core"), d => d.name == "Required by Physics Module" && d.dependencyType == DependencyType.Module);
            Assert.Contains(DependenciesOf(run, "Core"), d => d.name == "LightProbes" && d.dependencyType == DependencyType.NativeType);
            // UnityConnect must be present for its own reasons, not merely because UnityAnalytics
            // pulls it in.
            Assert.DoesNotContain(DependenciesOf(run, "UnityConnect"), d => d.name == "Required by UnityAnalytics Module");

            // The filter skips names starting with "." (constructors), names starting with "<"
            // (compiler-generated members) and "mass". With default options, every member tagged
            // RequiredByNativeCode stays, but the OnNativeCollision(Int32) overload does not.
            Assert.Equal(new[] { "get_SleepThreshold()", "set_SleepThreshold(Single)", "OnNativeCollision()", "s_Gravity", "SleepThreshold" },
                run.Members("UnityEngine.PhysicsModule", "UnityEngine.Rigidbody").Where(m => !m.StartsWith(".") && !m.StartsWith("<") && m != "mass"));
            // Kept through its own type-level attribute, although no code or scene refers to it.
            Assert.NotNull(run.Type("UnityEngine.PhysicsModule", "UnityEngine.PhysicsCallbacks"));
        }

        [Fact]
        public void NativeOnlySceneEntryKeepsItsModuleAndTheOptionsChooseTheMembers()
        {
            var data = new EditorToLinkerData
            {
                typesInScenes = new[] { new EditorToLinkerData.TypeInSceneData { nativeClass = "PhysicsManager", moduleNames = new[] { "Physics" } } }
            };
            // The first option stops RequiredByNativeCode from keeping fields and properties; the
            // second keeps overloads of tagged methods.
            var run = Run(data, "--disable-required-by-native-for-fields-and-properties", "--keep-overloads-of-required-by-native");

            Assert.Equal(DependencyType.NativeType, DependenciesOf(run, "Physics").Single(d => d.name == "PhysicsManager").dependencyType);
            // Only "." names are filtered here, so the exact match also proves that the field, the
            // property, its accessors, mass and any compiler-generated members are all gone,
            // leaving only both overloads.
            Assert.Equal(new[] { "OnNativeCollision()", "OnNativeCollision(Int32)" },
                run.Members("UnityEngine.PhysicsModule", "UnityEngine.Rigidbody").Where(m => !m.StartsWith(".")));
        }

        [Fact]
        public void ForcedModulesWinAndUnusedModulesGo()
        {
            var data = new EditorToLinkerData { forceIncludeModules = new[] { "UnityConnect" }, forceExcludeModules = new[] { "UnityAnalytics" } };
            var run = Run(data);

            // With no scene data, Physics is dropped, UnityAnalytics is excluded by force, and
            // only Core and the forced UnityConnect remain.
            Assert.Equal(new[] { "Core", "UnityConnect" }, Report(run).Select(m => m.name).OrderBy(n => n));
            // The single reason recorded for a forced module is of the Custom type.
            Assert.Equal(DependencyType.Custom, DependenciesOf(run, "UnityConnect").Single().dependencyType);
            // The dropped module's types are missing from the written PhysicsModule assembly,
            // including the one kept earlier through its attribute.
            Assert.Null(run.Type("UnityEngine.PhysicsModule", "UnityEngine.Rigidbody"));
            Assert.Null(run.Type("UnityEngine.PhysicsModule", "UnityEngine.PhysicsCallbacks"));
        }
    }
}
