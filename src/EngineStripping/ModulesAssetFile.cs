/*
 * Parses a YAML modules asset into a read-only list of ModuleAsset entries, each with a name, a
 * strippable flag and its dependency names. Read drops the three leading comment lines,
 * deserializes the rest into the private classes that mirror the YAML structure, and rejects
 * documents that have no PlatformModuleSetup section. BuildModuleList then turns each raw module
 * entry into a ModuleAsset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Unity.IL2CPP.Portability;
using SharpYaml.Serialization;
using NiceIO;

namespace Unity.Linker.EngineStripping
{
    public class ModulesAssetFile
    {
        /// <summary>
        /// These private classes are shaped like the YAML document, so their property names follow
        /// the file's keys and not C# naming.
        /// </summary>
        private class Contents
        {
            public PlatformModuleSetup PlatformModuleSetup { get; set; }
        }

        private class PlatformModuleSetup
        {
            public bool m_ObjectHideFlags { get; set; }
            public ModuleForReading[] modules { get; set; }
        }

        private class ModuleForReading
        {
            public string name { get; set; }
            public string[] dependencies { get; set; }
            /// <summary>
            /// Stored as an integer in the file; any nonzero value means strippable.
            /// </summary>
            public int strippable { get; set; }
            public bool controlledByBuiltinPackage { get; set; }
        }

        private readonly ReadOnlyCollection<ModuleAsset> _modules;
        /// <summary>
        /// The constructor is private, so instances come only from Read.
        /// </summary>
        ModulesAssetFile(ReadOnlyCollection<ModuleAsset> modules)
        {
            _modules = modules;
        }

        public ReadOnlyCollection<ModuleAsset> Modules { get { return _modules; } }

        public static ModulesAssetFile Read(NPath path)
        {
            return Read(path.ReadAllText());
        }

        public static ModulesAssetFile Read(string contents)
        {
            // The file has a comment on the first three lines telling you not to edit
            var contentToDeserialize = contents.Split('\n').Skip(3).AggregateWithNewLine();
            var serializer = new Serializer();
            var asset = serializer.Deserialize<Contents>(contentToDeserialize);

            // The whole input text goes into the exception message to help find the bad file.
            if (asset == null || asset.PlatformModuleSetup == null)
                throw new InvalidOperationException("Invalid modules asset file\n" + contents);

            return new ModulesAssetFile(BuildModuleList(asset));
        }

        static ReadOnlyCollection<ModuleAsset> BuildModuleList(Contents contents)
        {
            var modules = new List<ModuleAsset>();

            // A setup section without a modules list gives an empty collection, not an error.
            if (contents.PlatformModuleSetup.modules == null)
                return modules.AsReadOnly();

            foreach (var module in contents.PlatformModuleSetup.modules)
            {
                modules.Add(new ModuleAsset(module.name, module.strippable != 0, module.dependencies.AsReadOnlyPortable()));
            }
            return modules.AsReadOnly();
        }
    }
}
