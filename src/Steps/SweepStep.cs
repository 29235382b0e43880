/*
 * Walks every assembly the context loaded and, type by type, deletes an unmarked type outright or
 * trims a marked one down to its marked interfaces, members, accessors and custom attributes. Each
 * change is recorded in the SweepStats that Run returns. Run has to follow marking, because every
 * decision reads Annotations. Write reads the state that Run leaves behind: it picks the
 * assemblies to emit by counting the types left in each main module, so calling it first would
 * write untrimmed assemblies.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Unity.Linker.Steps
{
    /// <summary>
    /// Removes from every loaded assembly what the mark step did not keep, records it in
    /// SweepStats, and writes the assemblies that still hold a type.
    /// </summary>
    public class SweepStep
    {
        readonly UnityLinkContext _context;

        public SweepStep(UnityLinkContext context)
        {
            _context = context;
        }

        Annotations Annotations => _context.Annotations;

        public SweepStats Run()
        {
            var stats = new SweepStats();
            foreach (var assembly in _context.GetAssemblies())
            {
                // Every assembly gets an entry, even when nothing in it changes, so the stats list
                // has one entry per assembly in GetAssemblies.
                var modified = new SweepStats.ModifiedAssembly { Name = assembly.Name.Name };
                stats.Assemblies.Add(modified);
                SweepCustomAttributes(assembly);
                foreach (var module in assembly.Modules)
                {
                    SweepCustomAttributes(module);
                    // GetTypes also yields nested types, so the snapshot holds them as separate
                    // entries. ToArray is needed because RemoveType edits Types and NestedTypes
                    // during the loop. A nested type is still visited after its declaring type has
                    // been removed.
                    foreach (var type in module.GetTypes().ToArray())
                    {
                        // <Module> holds module-level members and stays regardless of marks;
                        // Write's Count > 1 test counts on it remaining.
                        if (type.Name == "<Module>")
                            continue;
                        if (Annotations.IsMarked(type))
                            SweepType(type, modified);
                        else
                            RemoveType(type, modified);
                    }
                }
            }
            return stats;
        }

        /// <summary>
        /// Records the type with every field and method flagged Removed, but not its properties or
        /// events, then detaches it.
        /// </summary>
        static void RemoveType(TypeDefinition type, SweepStats.ModifiedAssembly modified)
        {
            var removed = new SweepStats.ModifiedType { CecilFullName = type.FullName };
            removed.ModifiedFields.AddRange(type.Fields.Select(f => new SweepStats.ModifiedMember { CecilFullName = f.FullName, Removed = true }));
            removed.ModifiedMethods.AddRange(type.Methods.Select(m => new SweepStats.ModifiedMember { CecilFullName = m.FullName, Removed = true }));
            modified.ModifiedTypes.Add(removed);
            // A nested type lives in its declaring type's NestedTypes, not in the module's Types,
            // so removal has to target the collection that owns it.
            if (type.IsNested)
                type.DeclaringType.NestedTypes.Remove(type);
            else
                type.Module.Types.Remove(type);
        }

        /// <summary>
        /// The entry for a kept type is added to the stats only when a field or method changed;
        /// dropping interfaces, properties, events or type-level attributes alone adds nothing.
        /// </summary>
        void SweepType(TypeDefinition type, SweepStats.ModifiedAssembly modified)
        {
            var changes = new SweepStats.ModifiedType { CecilFullName = type.FullName };
            SweepCustomAttributes(type);
            SweepCustomAttributes(type.GenericParameters);
            // An interface implementation is dropped when its resolved interface type is unmarked;
            // ToArray lets the loop remove from the list it filters.
            foreach (var implementation in type.Interfaces.Where(i => !Annotations.IsMarked(_context.Resolve(i.InterfaceType))).ToArray())
                type.Interfaces.Remove(implementation);

            SweepMembers(type.Fields, changes.ModifiedFields);
            SweepMembers(type.Methods, changes.ModifiedMethods);
            // Runs after SweepMembers, so only kept methods have their parameter, generic
            // parameter and return attributes swept.
            foreach (var method in type.Methods)
            {
                SweepCustomAttributes(method.Parameters);
                SweepCustomAttributes(method.GenericParameters);
                SweepCustomAttributes(method.MethodReturnType);
            }

            foreach (var property in type.Properties.ToArray())
            {
                // An unmarked accessor was just removed from Methods by SweepMembers, so the
                // property's link to it is cleared as well.
                if (!Annotations.IsMarked(property.GetMethod))
                    property.GetMethod = null;
                if (!Annotations.IsMarked(property.SetMethod))
                    property.SetMethod = null;
                // A property goes only when both accessors are gone and the property itself is
                // unmarked; a marked property can remain with no accessors at all.
                if (property.GetMethod == null && property.SetMethod == null && !Annotations.IsMarked(property))
                    type.Properties.Remove(property);
                SweepCustomAttributes(property);
            }

            foreach (var @event in type.Events.ToArray())
            {
                if (!Annotations.IsMarked(@event.AddMethod))
                    @event.AddMethod = null;
                if (!Annotations.IsMarked(@event.RemoveMethod))
                    @event.RemoveMethod = null;
                if (!Annotations.IsMarked(@event.InvokeMethod))
                    @event.InvokeMethod = null;
                foreach (var other in @event.OtherMethods.Where(m => !Annotations.IsMarked(m)).ToArray())
                    @event.OtherMethods.Remove(other);
                // Removal looks only at the add and remove methods: an unmarked event whose add
                // and remove are gone is dropped even if its raise or other methods were kept.
                if (@event.AddMethod == null && @event.RemoveMethod == null && !Annotations.IsMarked(@event))
                    type.Events.Remove(@event);
                SweepCustomAttributes(@event);
            }

            if (changes.ModifiedFields.Count > 0 || changes.ModifiedMethods.Count > 0)
                modified.ModifiedTypes.Add(changes);
        }

        /// <summary>
        /// Removes the unmarked members and records them; a kept one that loses a custom attribute
        /// is recorded as not removed.
        /// </summary>
        void SweepMembers<T>(Collection<T> members, System.Collections.Generic.List<SweepStats.ModifiedMember> changes) where T : IMemberDefinition
        {
            foreach (var member in members.ToArray())
            {
                var removed = !Annotations.IsMarked(member);
                // Short-circuit: a removed member's attributes are not swept, since they leave
                // with it. For example, an unmarked method is recorded with Removed = true, and a
                // kept method that loses one attribute is recorded with Removed = false.
                if (removed || SweepCustomAttributes(member))
                    changes.Add(new SweepStats.ModifiedMember { CecilFullName = member.FullName, Removed = removed });
                if (removed)
                    members.Remove(member);
            }
        }

        void SweepCustomAttributes<T>(Collection<T> providers) where T : ICustomAttributeProvider
        {
            foreach (var provider in providers)
                SweepCustomAttributes(provider);
        }

        /// <summary>
        /// Returns true only when at least one attribute was removed; a provider with no attributes
        /// returns false at once.
        /// </summary>
        bool SweepCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return false;
            var unkept = provider.CustomAttributes.Where(ca => !Annotations.IsMarked(ca)).ToArray();
            foreach (var ca in unkept)
                provider.CustomAttributes.Remove(ca);
            return unkept.Length > 0;
        }

        /// <summary>
        /// Writes each assembly that still holds a type besides &lt;Module&gt; into the folder;
        /// returns the paths written.
        /// </summary>
        public string[] Write(string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            // Count > 1 because <Module> always remains. For example, an assembly whose only class
            // was removed has a count of 1 and is not written. Only the main module is checked.
            return _context.GetAssemblies().Where(a => a.MainModule.Types.Count > 1).Select(assembly =>
            {
                // The output keeps the input module's file name, so the written file replaces its
                // counterpart by name in the folder.
                var path = Path.Combine(outputDirectory, Path.GetFileName(assembly.MainModule.FileName));
                assembly.Write(path);
                return path;
            }).ToArray();
        }
    }
}
