/*
 * Each test links the Game fixture, either with LinkRun.Default or with extra command-line options
 * through LinkRun.With. It then asserts on the member or attribute names that remain in the output
 * assemblies. Several tests link the same input twice, once by default and once with Dots, to show
 * that a rule fires only under particular options. Dots combines the dots runtime and profile, the
 * used-attribute-types-only switch and a root strategy. Because Dots is an expression-bodied
 * property, each access calls LinkRun.With again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Unity.Linker.Tests
{
    /// <summary>
    /// Each marking rule keeps what it exists to keep, in a link of the Game fixture.
    /// </summary>
    public class RuleTests
    {
        const string KeepUsedAttributeTypesOnly = "--keep-used-attribute-types-only";
        static LinkRun Dots => LinkRun.With("--runtime=dots", "--profile=dots", KeepUsedAttributeTypesOnly, "--unity-root-strategy=DonotMarkBeyondLifeCycle");

        [Fact]
        public void ClassLibraryKeepsCryptoTypesAndWebRequestCreators()
        {
            var run = LinkRun.Default;

            // Game reaches cryptography only by the name passed to CryptoConfig, so these
            // parameterless constructors must still be present.
            foreach (var name in new[] { "SHA256Managed", "RIPEMD160Managed", "DSASignatureDescription" })
                Assert.Contains(".ctor()", run.Members("mscorlib", "System.Security.Cryptography." + name));
            // The method count comes from the System assembly the tests run on, so equality means
            // no method of HttpRequestCreator was removed.
            var original = Mono.Cecil.ModuleDefinition.ReadModule(typeof(System.Uri).Assembly.Location).GetType("System.Net.HttpRequestCreator");
            Assert.Equal(original.Methods.Count, run.Type("System", "System.Net.HttpRequestCreator").Methods.Count);
        }

        [Fact]
        public void ComKeepsTheMethodsOfAnImportedInterfaceAndTheirImplementations()
        {
            var run = LinkRun.Default;

            // The assertion is ordered and exact: both methods, in declaration order, and nothing
            // else.
            Assert.Equal(new[] { "Open()", "Close()" }, run.Members("Library", "Library.INativeHost"));
            Assert.Contains("Close()", run.Members("Library", "Library.NativeHost"));
        }

        [Fact]
        public void CommonRuntimeKeepsCallbackAttributesWhenOnlyUsedAttributeTypesAreKept()
        {
            var run = LinkRun.With(KeepUsedAttributeTypesOnly);
            var native = run.Type("Library", "Library.Native");

            // Exactly one attribute is expected, since Note is dropped when only used attribute
            // types are kept.
            Assert.Equal(new[] { "MonoPInvokeCallbackAttribute" }, LinkRun.Attributes(native.Methods.Single(m => m.Name == "OnCallback")));
            Assert.Contains("UnmanagedFunctionPointerAttribute", LinkRun.Attributes(run.Type("Library", "Library.NativeCallback")));
            // Game uses the ContextStaticAttribute type, so the attribute is kept without Il2CppMarking.
            Assert.Contains("ContextStaticAttribute", LinkRun.Attributes(native.Fields.Single(f => f.Name == "PerContext")));
        }

        [Fact]
        public void Il2CppKeepsSetOptionAndDropsContextStatic()
        {
            var native = LinkRun.With("--runtime=il2cpp", KeepUsedAttributeTypesOnly).Type("Library", "Library.Native");

            Assert.Contains("Il2CppSetOptionAttribute", LinkRun.Attributes(native.Methods.Single(m => m.Name == "Tight")));
            // Under il2cpp the field keeps no attributes, even though Game names
            // ContextStaticAttribute.
            Assert.Empty(LinkRun.Attributes(native.Fields.Single(f => f.Name == "PerContext")));
        }

        [Fact]
        public void DotsRuntimeKeepsTheConstructorOfSystemsReachedOnlyAsTypes()
        {
            Assert.Contains(".ctor()", Dots.Members("Library", "Unity.Entities.MovementSystem"));
            // The default link has no callable path to the constructor, so it is removed.
            Assert.DoesNotContain(".ctor()", LinkRun.Default.Members("Library", "Unity.Entities.MovementSystem"));

            // Without the engine's assembly the base of Game's behaviours cannot be resolved.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "linker-tests", "no-engine")).FullName;
            foreach (var name in new[] { "Game.dll", "Library.dll" })
                File.Copy(Path.Combine(LinkRun.Bin, name), Path.Combine(dir, name), true);
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir; // assemblies are looked for in the current directory too
            try
            {
                // Exit code 0 is expected even though UnityEngine cannot be found beside the two
                // assemblies.
                Assert.Equal(0, Program.Main(new[] { "--root-assembly=Game.dll", "--out=out", "--runtime=dots" }));
            }
            finally
            {
                // The directory is restored in finally so that later tests resolve assemblies from
                // the original location even when the assertion fails.
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void DotsProfileKeepsCompilerGenerated()
        {
            // Mono's runtime descriptor keeps every method of System.String, so String.CreateString
            // is marked here too and the rule's CreateString branch runs as well.
            var field = Dots.Type("Library", "Library.Native").Fields.Single(f => f.Name == "<Count>k__BackingField");

            Assert.Contains("CompilerGeneratedAttribute", LinkRun.Attributes(field));
        }

        [Fact]
        public void LegacyProfileKeepsOverridesInClassLibraryClassesThatNothingConstructs()
        {
            // Game calls Stream.Flush and names BufferedStream, which it never constructs.
            Assert.Contains("Flush()", LinkRun.Default.Members("mscorlib", "System.IO.BufferedStream"));
            // Under Dots the override is dropped, because nothing constructs BufferedStream.
            Assert.DoesNotContain("Flush()", Dots.Members("mscorlib", "System.IO.BufferedStream"));
        }

        [Fact]
        public void IntPtrKeepsPointerFieldsOfEngineTypes()
        {
            // The default link must keep the native pointer field of UnityEngine.Object.
            Assert.Contains("m_CachedPtr", LinkRun.Default.Members("UnityEngine.CoreModule", "UnityEngine.Object"));
        }

        [Fact]
        public void MonoBehaviourKeepsSerializedFieldsAndMethodsWithABody()
        {
            var run = LinkRun.Default;

            // The sorted list is exact: Start is absent from the default link, and there are no
            // other members.
            Assert.Equal(new[] { ".ctor()", "health", "inventory", "Update()" }, run.Members("Library", "Library.Player").OrderBy(m => m));
            // Inventory is serializable and is the type of a Player field, so its slots field must
            // remain.
            Assert.Contains("slots", run.Members("Library", "Library.Inventory"));
            // Start, with its empty body, is present in the Dots link but not in the default one.
            Assert.Contains("Start()", Dots.Members("Library", "Library.Player"));
        }
    }
}
