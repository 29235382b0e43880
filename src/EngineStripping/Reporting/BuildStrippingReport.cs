/*
 * Records, for each engine module, which dependents caused the module to be kept. Each module maps
 * to a table keyed by a dependent's name: a managed type's short Name, a native class name, a
 * requiring module's NativeName, or a custom message. The Add methods create the table on first
 * use and keep only the first entry for each key. DependenciesFor reads the entries back. All
 * kinds share one key space per module, so a managed type and a native class with the same name
 * end up as a single entry.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using UnityEditorInternal;

namespace Unity.Linker.EngineStripping.Reporting
{
    // Stores, per module, the specific dependents that require that module
    class BuildReport
    {
        /// <summary>
        /// Outer key: the required module. Inner key: the dependent's name from KeyName or a custom
        /// message.
        /// </summary>
        readonly Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>> _moduleDependencies = new Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>>();

        /// <summary>
        /// Builds the inner table keys. Types use Name and not FullName, so types of the same name
        /// in different namespaces share one key.
        /// </summary>
        internal class KeyName
        {
            public static string For(TypeDefinition type)
            {
                return type.Name;
            }

            public static string For(EditorToLinkerData.TypeInSceneData info)
            {
                return info.nativeClass;
            }

            public static string For(EngineModule module)
            {
                return module.NativeName;
            }
        }

        /// <summary>
        /// DependenciesFor indexes the dictionary directly, so a module must have a table before it
        /// is queried; this makes sure it does, even if the table stays empty.
        /// </summary>
        public void AddModule(EngineModule module)
        {
            // just ensures we have a valid table to populate
            GetOrCreateModuleTable(module);
        }

        /// <summary>
        /// A null module throws ArgumentException and not ArgumentNullException; the message names
        /// the requiring type.
        /// </summary>
        public void AddManagedDependency(EngineModule module, TypeDefinition requiredBy, EditorToLinkerData.TypeInSceneData sceneInfo)
        {
            if (module == null)
                throw new ArgumentException(string.Format("Failed to resolve module for type : {0} ", requiredBy));

            var moduleTable = GetOrCreateModuleTable(module);

            string keyName = KeyName.For(requiredBy);

            if (moduleTable.ContainsKey(keyName)) // when we mark a type, we can come through multiple paths. We only need the first one
                return;

            // Managed-type entries are stored without an icon.
            moduleTable[keyName] = IntermediateModuleDependencyData.ForType(requiredBy, sceneInfo, null);
        }

        public void AddNativeDependency(EngineModule module, EditorToLinkerData.TypeInSceneData sceneInfo)
        {
            if (sceneInfo == null) throw new ArgumentNullException("sceneInfo");
            if (module == null)
                throw new ArgumentException(string.Format("Failed to resolve module for type : {0} ", sceneInfo));

            var moduleTable = GetOrCreateModuleTable(module);

            string keyName = KeyName.For(sceneInfo);
            if (moduleTable.ContainsKey(keyName))
                return;

            moduleTable[keyName] = IntermediateModuleDependencyData.ForNative(sceneInfo, null);
        }

        public void AddModuleDependency(EngineModule module, EngineModule requiredBy)
        {
            if (module == null)
                throw new ArgumentException(string.Format("Failed to resolve module for module : {0} ", requiredBy));

            var moduleTable = GetOrCreateModuleTable(module);
            string keyName = KeyName.For(requiredBy);

            if (moduleTable.ContainsKey(keyName)) // when we mark a type, we can come through multiple paths. We only need the first one
                return;

            // The icon path comes from the native name, so a NativeName of "Physics" gives
            // "package/com.unity.modules.physics".
            moduleTable[keyName] = IntermediateModuleDependencyData.ForModule(requiredBy, "package/com.unity.modules." + requiredBy.NativeName.ToLowerInvariant());
        }

        public void AddCustomDependency(EngineModule module, string message, string icon)
        {
            if (module == null)
                throw new ArgumentNullException("module");

            var moduleTable = GetOrCreateModuleTable(module);

            // The message is both the key and the display text, so identical messages collapse
            // into one entry.
            if (moduleTable.ContainsKey(message)) // when we mark a type, we can come through multiple paths. We only need the first one
                return;

            moduleTable[message] = IntermediateModuleDependencyData.ForCustom(message, icon);
        }

        Dictionary<string, IntermediateModuleDependencyData> GetOrCreateModuleTable(EngineModule module)
        {
            // Every Add method goes through here, so a null module is rejected here as well.
            if (module == null)
                throw new ArgumentNullException("module");

            Dictionary<string, IntermediateModuleDependencyData> moduleTable;
            if (!_moduleDependencies.TryGetValue(module, out moduleTable))
            {
                // The chained assignment stores the new table and returns it in one step.
                _moduleDependencies[module] = moduleTable = new Dictionary<string, IntermediateModuleDependencyData>();
            }
            return moduleTable;
        }

        public IEnumerable<IntermediateModuleDependencyData> DependenciesFor(EngineModule module)
        {
            if (module == null) throw new ArgumentNullException("module");
            // Throws KeyNotFoundException for a module that never went through any Add method.
            return _moduleDependencies[module].Values;
        }
    }

    /// <summary>
    /// One reason a module is kept: display text, optional scene data, the kind of dependency and
    /// an icon path.
    /// </summary>
    class IntermediateModuleDependencyData
    {
        public readonly string Message;
        public readonly EditorToLinkerData.TypeInSceneData InSceneData;
        public readonly LinkerToEditorData.ReportData.DependencyType DependencyType;

        public readonly string Icon;
        public IntermediateModuleDependencyData(string message, EditorToLinkerData.TypeInSceneData sceneData, LinkerToEditorData.ReportData.DependencyType dependencyType, string icon)
        {
            Icon = icon;
            Message = message;
            InSceneData = sceneData;
            DependencyType = dependencyType;
        }

        /// <summary>
        /// True only when the scene data object exists and also carries a usedInScenes list.
        /// </summary>
        public bool HasSceneData { get { return InSceneData != null && InSceneData.usedInScenes != null; } }

        public static IntermediateModuleDependencyData ForNative(EditorToLinkerData.TypeInSceneData sceneData, string icon)
        {
            // The native class name is the display text, matching the key that KeyName gives the
            // same scene data.
            return new IntermediateModuleDependencyData(sceneData.nativeClass, sceneData, LinkerToEditorData.ReportData.DependencyType.NativeType, icon);
        }

        public static IntermediateModuleDependencyData ForModule(EngineModule module, string icon)
        {
            // For a module whose NativeName is "Physics", the message reads "Required by Physics
            // Module".
            return new IntermediateModuleDependencyData("Required by " + module.NativeName + " Module", null, LinkerToEditorData.ReportData.DependencyType.Module, icon);
        }

        public static IntermediateModuleDependencyData ForType(TypeDefinition type, EditorToLinkerData.TypeInSceneData sceneData, string icon)
        {
            return new IntermediateModuleDependencyData(type.Name, sceneData, LinkerToEditorData.ReportData.DependencyType.ManagedType, icon);
        }

        public static IntermediateModuleDependencyData ForCustom(string message, string icon)
        {
            return new IntermediateModuleDependencyData(message, null, LinkerToEditorData.ReportData.DependencyType.Custom, icon);
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
