/*
 * Checks the side files of the default link run: the troubleshooting link.xml dumps, the IL dump
 * of the written assemblies, and the dependency log in Tracer's "from -> to" format.
 */
using System.IO;
using Xunit;

namespace Unity.Linker.Tests
{
    public class DiagnosticTests
    {
        [Fact]
        public void TroubleshootingLinkXmlsNameWhatWasThereAndWhatWasRemoved()
        {
            var directory = LinkRun.Default.File("LinkXmlsForTroubleshooting");
            // The same entry is expected in All.xml and Removed.xml, because Used is kept but its
            // NeverCalled method is stripped.
            const string neverCalled = "<method signature=\"System.Void Library.Used::NeverCalled()\" />";

            Assert.Contains(neverCalled, File.ReadAllText(Path.Combine(directory, "All.xml")));
            Assert.Contains(neverCalled, File.ReadAllText(Path.Combine(directory, "Removed.xml")));
            Assert.Contains("<type fullname=\"Library.Unused\" preserve=\"all\"/>", File.ReadAllText(Path.Combine(directory, "RemovedTypes.xml")));
            Assert.True(File.Exists(Path.Combine(directory, "PerAssembly/Library.All.xml")));
            Assert.True(File.Exists(Path.Combine(directory, "PerAssembly/Library.Removed.xml")));
        }

        [Fact]
        public void DumpsTheILOfTheWrittenAssemblies()
        {
            var il = File.ReadAllText(LinkRun.Default.File("Library.il"));

            Assert.Contains("Used::Run", il);
            // The dump reflects the swept assembly, so the stripped method must be absent.
            Assert.DoesNotContain("NeverCalled", il);
        }

        [Fact]
        public void DumpsTheDependenciesThatRulesRecord()
        {
            // The result is discarded; the line only touches LinkRun.Default before the file at
            // the static LinkRun.Dependencies path is read.
            LinkRun.Default.ToString();

            // One whole line matches exactly, so the method and type text must use the same
            // ToString form that AddDirectDependency writes.
            Assert.Contains("System.Object System.Security.Cryptography.CryptoConfig::CreateFromName(System.String) -> System.Security.Cryptography.SHA256Managed",
                File.ReadAllLines(LinkRun.Dependencies));
        }
    }
}
