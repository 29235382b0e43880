/*
 * Decides which engine modules stay in the build and records why, for a report the editor reads
 * back. The constructor reads the editor's JSON file and marks modules up front. During marking,
 * the rules call Mark and the RegisterDependency overloads as they find managed types and module
 * references, and each registration goes to a BuildReport under its module. Force-excluded modules
 * are refused in Mark, the only place _markedModules grows. WriteReport belongs after marking,
 * because it lists just the modules in _markedModules.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Newtonsoft.Json;
using Unity.IL2CPP.Common;
using Unity.Linker.EngineStripping.Reporting;
using UnityEditorInternal;

namespace Unity.Linker.EngineStripping
{
    /// <summary>
    /// Which engine modules are kept and why, from the editor's data and what the marking finds.
    /// </summary>
    public class EngineStrippingAnnotations
    {
        /// <summary>
        /// Compared with AttributeType.FullName, so the match is by name alone, whatever assembly
        /// defines the attribute type.
        /// </summary>
        const string RequiredByNativeCodeAttribute = "UnityEngine.Scripting.RequiredByNativeCodeAttribute";

        readonly UnityLinkContext _context;
        readonly EditorToLinkerData _editorData;
        readonly BuildReport _report = new BuildReport();
        /// <summary>
        /// A list, so WriteReport lists modules in the order they were marked; Contains on it is a
        /// linear search.
        /// </summary>
        readonly List<EngineModule> _markedModules = new List<EngineModule>();

        /// <summary>
        /// Marks up front the modules that are not strippable, those the editor force-includes and
        /// those of scene entries that have a native class but no managed type.
        /// </summary>
        public EngineStrippingAnnotations(UnityLinkContext context, string editorDataFile)
        {
            _context = context;
            // Arrays absent from the JSON keep their empty defaults from EditorToLinkerData, so
            // the Contains calls below just find nothing.
            _editorData = JsonConvert.DeserializeObject<EditorToLinkerData>(File.ReadAllText(editorDataFile));

            foreach (var module in context.EngineStripping.GetModules())
            {
                // A module that is both not strippable and force-included reaches MarkWithMessage
                // twice: Mark adds it once, and both messages are passed to the report.
                if (!module.Strippable)
                    MarkWithMessage(module, "Required by the engine (not strippable)");
                if (_editorData.forceIncludeModules.Contains(module.NativeName))
                    MarkWithMessage(module, "Force included by the editor");
            }

            // Entries with a native class but no managed type have no managed code for marking to
            // trace, so their modules are kept here; entries with a managed type are reached
            // during marking through TypesInScenes.
            foreach (var entry in _editorData.typesInScenes.Where(e => e.nativeClass != null && e.fullManagedTypeName == null))
            {
                // Names that match no loaded module are dropped by ModulesNamed; force-excluded
                // modules are filtered here so they get no native report entry either.
                foreach (var module in ModulesNamed(entry.moduleNames).Where(m => !IsForceExcludedModule(m)))
                {
                    Mark(module);
                    // Added even when the module was already marked, so one module can collect an
                    // entry for each scene type that needs it.
                    _report.AddNativeDependency(module, entry);
                }
            }
        }

        void MarkWithMessage(EngineModule module, string message)
        {
            // Mark would skip a force-excluded module on its own, but the report line below would
            // still be written; returning first keeps both out.
            if (IsForceExcludedModule(module))
                return;
            Mark(module);
            _report.AddCustomDependency(module, message, null);
        }

        EngineModule[] ModulesNamed(IEnumerable<string> names)
        {
            // Matches on NativeName; the result follows the order of GetModules, not of names, and
            // is empty when nothing matches.
            return _context.EngineStripping.GetModules().Where(m => names.Contains(m.NativeName)).ToArray();
        }

        public void Mark(EngineModule module)
        {
            // Makes marking idempotent, and a force-exclude wins over every caller: a module that
            // is not strippable but is force-excluded is never marked.
            if (IsForceExcludedModule(module) || IsModuleMarked(module))
                return;
            _markedModules.Add(module);
            _report.AddModule(module);
        }

        public bool IsModuleMarked(EngineModule module)
        {
            return _markedModules.Contains(module);
        }

        public IEnumerable<EngineModule> MarkedModules()
        {
            return _markedModules;
        }

        public bool IsForceExcludedModule(EngineModule module)
        {
            // string[].Contains compares ordinally and is case-sensitive, so the names must match
            // exactly.
            return _editorData.forceExcludeModules.Contains(module.NativeName);
        }

        EditorToLinkerData.TypeInSceneData SceneEntryFor(TypeDefinition type)
        {
            // Matches on full name only, not managedAssembly; if a name appears in several entries
            // the first one wins.
            return _editorData.typesInScenes.FirstOrDefault(e => e.fullManagedTypeName == type.FullName);
        }

        public bool IsTypeInScene(TypeDefinition type, out EngineModule[] modules)
        {
            var entry = SceneEntryFor(type);
            // modules is null when there is no entry; an entry without moduleNames still returns
            // true, with an empty array.
            modules = entry == null ? null : ModulesNamed(entry.moduleNames ?? new string[0]);
            return entry != null;
        }

        /// <summary>
        /// The managed types that the scenes use.
        /// </summary>
        public IEnumerable<TypeDefinition> TypesInScenes()
        {
            // Names the context cannot resolve to a type are dropped rather than failing.
            return _editorData.typesInScenes.Where(e => e.fullManagedTypeName != null).Select(e => _context.GetType(e.fullManagedTypeName)).Where(t => t != null);
        }

        public bool HasNativeRepresentation(TypeDefinition type)
        {
            // Compares type.Name, the name without its namespace, so types named alike in
            // different namespaces give the same answer.
            return _editorData.allNativeTypes.Contains(type.Name);
        }

        public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
        {
            foreach (var type in module.Assembly.AllDefinedTypes())
            {
                // The type itself comes first, then its methods, fields, properties and events; a
                // member that carries the attribute twice is still yielded once.
                var providers = new ICustomAttributeProvider[] { type }.Concat(type.Methods).Concat(type.Fields).Concat(type.Properties).Concat(type.Events);
                foreach (var provider in providers.Where(p => p.CustomAttributes.Any(ca => ca.AttributeType.FullName == RequiredByNativeCodeAttribute)))
                    yield return provider;
            }
        }

        public void RegisterDependency(EngineModule module, TypeDefinition type)
        {
            // SceneEntryFor is null for types no scene uses; it is passed on as it is.
            _report.AddManagedDependency(module, type, SceneEntryFor(type));
        }

        public void RegisterDependency(TypeDefinition type)
        {
            // The module is the one whose assembly defines the type, found by Resolve.
            RegisterDependency(_context.EngineStripping.Resolve(type.Module.Assembly), type);
        }

        public void RegisterDependency(EngineModule reference, EngineModule module)
        {
            // The rules take (module, reference) while the report takes (reference, module); keep
            // both orders when changing either call.
            if (ModuleDependencyRules.ShouldRegisterAsDependency(module, reference))
                _report.AddModuleDependency(reference, module);
        }

        /// <summary>
        /// Writes the report of every marked module for the editor.
        /// </summary>
        public void WriteReport(string path)
        {
            // Select is lazy; it runs at ToArray below, so it reads the report as it stands when
            // WriteReport is called. Scenes are filled only for dependencies that carry scene
            // data.
            var modules = _markedModules.Select(m => new LinkerToEditorData.ReportData.ModuleData
            {
                name = m.NativeName,
                dependencies = _report.DependenciesFor(m).Select(d => new LinkerToEditorData.ReportData.DependencyData
                {
                    name = d.Message,
                    scenes = d.HasSceneData ? d.InSceneData.usedInScenes : null,
                    dependencyType = d.DependencyType,
                    icon = d.Icon
                }).ToArray()
            });
            var data = new LinkerToEditorData { report = new LinkerToEditorData.ReportData { modules = modules.ToArray() } };
            // Overwrites any file already at path.
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }
}
