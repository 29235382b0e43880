using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.Linker.EngineStripping
{
    /// <summary>
    /// A module of the modules asset file whose assembly UnityEngine.{Name}Module was found.
    /// </summary>
    public class EngineModule
    {
        readonly ModuleAsset _asset;

        public EngineModule(ModuleAsset asset, AssemblyDefinition assembly)
        {
            _asset = asset;
            Assembly = assembly;
        }

        public string NativeName => _asset.Name;
        public AssemblyDefinition Assembly { get; }
        public bool Strippable => _asset.Strippable;

        /// <summary>
        /// The modules that this one's dependencies name.
        /// </summary>
        public IEnumerable<EngineModule> ResolvedReferences(UnityLinkContext context)
        {
            return context.EngineStripping.GetModules().Where(m => _asset.Dependencies.Contains(m.NativeName));
        }

        public override string ToString()
        {
            return NativeName;
        }
    }
}
