/*
 * Loads, for each module in the modules asset file, the assembly UnityEngine.{Name}Module and
 * keeps the pair as an EngineModule; a module whose assembly does not load is left out, so every
 * lookup here sees only loaded modules. Resolve maps an assembly back to its module, and the
 * Unity-object tests build on it.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.Linker.EngineStripping
{
    /// <summary>
    /// The engine modules of the modules asset file, each with its loaded assembly.
    /// </summary>
    public class EngineStrippingContext
    {
        readonly UnityLinkContext _context;
        readonly List<EngineModule> _modules = new List<EngineModule>();

        public EngineStrippingContext(UnityLinkContext context, ModulesAssetFile modulesAssetFile)
        {
            _context = context;
            foreach (var asset in modulesAssetFile.Modules)
            {
                // For example a module named Physics loads UnityEngine.PhysicsModule; a null
                // result is treated as absent.
                var assembly = context.Load("UnityEngine." + asset.Name + "Module");
                if (assembly != null)
                    _modules.Add(new EngineModule(asset, assembly));
            }
        }

        public IEnumerable<EngineModule> GetModules()
        {
            return _modules;
        }

        public EngineModule Resolve(AssemblyDefinition assembly)
        {
            // AssemblyDefinition has no equality override, so this matches only the very instances
            // loaded in the constructor.
            return _modules.FirstOrDefault(m => m.Assembly == assembly);
        }

        public bool IsMemberOfRegisteredModule(IMemberDefinition member)
        {
            // Every Cecil definition derives from MemberReference, which is where Module is
            // reached.
            return Resolve(((MemberReference)member).Module.Assembly) != null;
        }

        public bool IsUnityObjectInEngineModule(TypeDefinition type)
        {
            return IsMemberOfRegisteredModule(type) && MonoBehaviorUtilities.IsUnityObject(_context, type);
        }

        /// <summary>
        /// The nearest base type that is a Unity object in an engine module.
        /// </summary>
        public bool DerivesFromUnityObjectInEngineModule(TypeDefinition type, out TypeDefinition baseType)
        {
            // Starts at the base type, so the type itself is never tested; the walk ends when
            // Resolve gives null, and baseType is then null as well.
            for (baseType = _context.Resolve(type.BaseType); baseType != null; baseType = _context.Resolve(baseType.BaseType))
            {
                if (IsUnityObjectInEngineModule(baseType))
                    return true;
            }
            return false;
        }
    }
}
