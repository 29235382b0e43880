/*
 * Writes linker XML files with a linker root, one assembly element per assembly and one type
 * element per type, for troubleshooting what the linker keeps. One group of overloads reads
 * SweepStats records and lists only the fields and methods marked Removed. The other group reads
 * Cecil AssemblyDefinitions and lists every field and method. The public overloads create or
 * overwrite the file at path and open and close the root element. The private overloads write the
 * body for one assembly. Output is sorted throughout, so the same input always gives the same
 * text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.Linker.Diagnostic
{
    internal static class PreserveGenerator
    {
        public const string LinkXmlTroubleshootingDirectoryName = "LinkXmlsForTroubleshooting";
        public const string LinkXmlTroubleshootingPerAssemblyDirectoryName = "PerAssembly";

        /// <summary>
        /// All assemblies go under a single linker root in one file. Assemblies without modified
        /// types add nothing.
        /// </summary>
        public static void WritePreservations(NPath path, IEnumerable<SweepStats.ModifiedAssembly> assemblies, bool typesOnly = false)
        {
            using (var streamWriter = new StreamWriter(path))
            {
                streamWriter.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                    WritePreservations(streamWriter, assembly, typesOnly);
                streamWriter.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly assembly, bool typesOnly = false)
        {
            using (var streamWriter = new StreamWriter(path))
            {
                streamWriter.WriteLine("<linker>");
                WritePreservations(streamWriter, assembly, typesOnly);
                streamWriter.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, SweepStats.ModifiedAssembly assembly, bool typesOnly)
        {
            // An assembly with no modified types writes nothing at all, not even an empty assembly
            // element.
            var allTypes = assembly.ModifiedTypes.ToList();
            if (allTypes.Count == 0)
                return;

            writer.WriteLine("  <assembly fullname=\"" + assembly.Name + "\">");
            // Sorting uses ModifiedType's default comparer, so it fixes the order of the types.
            allTypes.Sort();
            foreach (var type in allTypes)
            {
                // In typesOnly mode each type is preserved whole with preserve="all" and its
                // members are not listed.
                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine("    <type fullname=\"" + FormatForXml(modifiedType.CecilFullName) + "\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine("    <type fullname=\"" + FormatForXml(modifiedType.CecilFullName) + "\">");

            // Fields
            foreach (var field in ToSortedList(modifiedType.ModifiedFields))
            {
                // Only removed fields are listed, so the file names just what sweeping took out of
                // a type that was otherwise kept.
                if (field.Removed)
                    writer.WriteLine("      <field signature=\"" + FormatForXml(field.CecilFullName) + "\" />");
            }

            // Methods
            foreach (var method in ToSortedList(modifiedType.ModifiedMethods))
            {
                if (method.Removed)
                    writer.WriteLine("      <method signature=\"" + FormatForXml(method.CecilFullName) + "\" />");
            }

            writer.WriteLine("    </type>");
        }

        public static void WritePreservations(NPath path, IEnumerable<AssemblyDefinition> assemblies, bool typesOnly = false)
        {
            using (var streamWriter = new StreamWriter(path))
            {
                streamWriter.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                    WritePreservations(streamWriter, assembly, typesOnly);
                streamWriter.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, AssemblyDefinition assembly, bool typesOnly = false)
        {
            using (var streamWriter = new StreamWriter(path))
            {
                streamWriter.WriteLine("<linker>");
                WritePreservations(streamWriter, assembly, typesOnly);
                streamWriter.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, AssemblyDefinition assembly, bool typesOnly)
        {
            // Types are ordered by FullName so that the output is stable between runs.
            var allTypes = assembly.AllDefinedTypes().OrderBy(t => t.FullName).ToList();
            if (allTypes.Count == 0)
                return;

            writer.WriteLine("  <assembly fullname=\"" + assembly.Name.Name + "\">");
            foreach (var type in allTypes)
            {
                // The <Module> pseudo-type holds module-level members and is not written as a
                // type.
                if (type.Name == "<Module>")
                    continue;

                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine("    <type fullname=\"" + FormatForXml(type.FullName) + "\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine("    <type fullname=\"" + FormatForXml(type.FullName) + "\">");

            // Fields
            foreach (var field in type.Fields.OrderBy(f => f.Name))
            {
                writer.WriteLine("      <field signature=\"" + FormatForXml(field.FullName) + "\" />");
            }

            // Methods
            foreach (var method in type.Methods.OrderBy(m => m.FullName))
            {
                writer.WriteLine("      <method signature=\"" + FormatForXml(method.FullName) + "\" />");
            }

            writer.WriteLine("    </type>");
        }

        private static string FormatForXml(string value)
        {
            // The ampersand has to be replaced first. Otherwise the ampersands added by the later
            // replacements would be escaped a second time. Example: "Foo<T>" becomes
            // "Foo&lt;T&gt;".
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Copies the sequence into a new list before sorting, so the caller's collection is left
        /// in its order. The element type needs a default comparer.
        /// </summary>
        private static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
