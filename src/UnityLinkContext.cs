/*
 * Holds one link's option flags and every assembly it loaded. LoadRoot reads a root through a
 * shared resolver that caches by simple name, and Add then walks references recursively through
 * Load. As a result, GetAssemblies lists the roots and everything reachable from them in discovery
 * order. Type lookups and reference resolution all go through that one resolver, so each name maps
 * to a single AssemblyDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.Linker.EngineStripping;

namespace Unity.Linker
{
    public enum UnityRootStrategy
    {
        Default,
        DonotMarkBeyondLifeCycle
    }

    /// <summary>
    /// The options of one link and the assemblies it loaded: the roots, then everything they
    /// reference, resolved through the search directories, the roots' folders and Mono's own.
    /// </summary>
    public class UnityLinkContext
    {
        /// <summary>
        /// One definition per assembly name, whatever version a reference asks for.
        /// </summary>
        class Resolver : DefaultAssemblyResolver
        {
            readonly Dictionary<string, AssemblyDefinition> _byName = new Dictionary<string, AssemblyDefinition>();

            public override AssemblyDefinition Resolve(AssemblyNameReference name)
            {
                // The first definition resolved or registered under a simple name wins. For
                // example, references to mscorlib 2.0 and 4.0 both get whichever was cached first.
                // When base.Resolve throws, nothing is cached.
                if (!_byName.TryGetValue(name.Name, out var assembly))
                    _byName[name.Name] = assembly = base.Resolve(name);
                return assembly;
            }

            public void Register(AssemblyDefinition assembly)
            {
                // Overwrites any cached entry, so a root registered after a same-named reference
                // was resolved replaces it for later lookups.
                _byName[assembly.Name.Name] = assembly;
            }
        }

        /// <summary>
        /// One resolver for every read, so references in different assemblies resolve to the same
        /// definition objects.
        /// </summary>
        readonly Resolver _resolver = new Resolver();
        readonly List<AssemblyDefinition> _assemblies = new List<AssemblyDefinition>();

        public bool DisableRequiredByNativeForFieldsAndProperties;
        public bool KeepOverloadsOfRequiredByNative;
        public bool KeepUsedAttributeTypesOnly;
        public UnityRootStrategy UnityRootStrategy;

        public Annotations Annotations { get; } = new Annotations();
        public Tracer Tracer { get; } = new Tracer();
        public EngineStrippingContext EngineStripping { get; set; }
        public List<AssemblyDefinition> RootAssemblies { get; } = new List<AssemblyDefinition>();

        public UnityLinkContext(IEnumerable<string> searchDirectories)
        {
            foreach (var directory in searchDirectories)
                _resolver.AddSearchDirectory(directory);
            // The folder of the core library the linker itself runs on is searched after the
            // caller's directories.
            _resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
        }

        public void LoadRoot(string path)
        {
            // The root's own folder is added before reading, so the assemblies beside it resolve.
            _resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = _resolver });
            // Registering before Add lets references back to the root by name resolve to this
            // instance instead of a second copy read from disk.
            _resolver.Register(assembly);
            RootAssemblies.Add(assembly);
            Add(assembly);
        }

        /// <summary>
        /// Loads an assembly by name with all it references; null when it cannot be found.
        /// </summary>
        public AssemblyDefinition Load(string name)
        {
            return Load(AssemblyNameReference.Parse(name));
        }

        AssemblyDefinition Load(AssemblyNameReference name)
        {
            AssemblyDefinition assembly;
            try
            {
                assembly = _resolver.Resolve(name);
            }
            catch (AssemblyResolutionException)
            {
                // A failed reference only warns on stderr and returns null; Add is skipped, so
                // nothing behind it is walked.
                Console.Error.WriteLine($"Warning: could not resolve assembly {name}");
                return null;
            }
            Add(assembly);
            return assembly;
        }

        void Add(AssemblyDefinition assembly)
        {
            // Contains compares references; because the resolver hands back the same instance per
            // name, this stops cycles. For example, if A references B and B references A, Load(A)
            // finds A already listed.
            if (_assemblies.Contains(assembly))
                return;
            _assemblies.Add(assembly);
            foreach (var reference in assembly.Modules.SelectMany(m => m.AssemblyReferences))
                Load(reference);
        }

        public IEnumerable<AssemblyDefinition> GetAssemblies()
        {
            return _assemblies;
        }

        public TypeDefinition GetType(string fullName)
        {
            // Returns the first match in load order, so roots are searched before their
            // references; only main modules are searched.
            return _assemblies.Select(a => a.MainModule.GetType(fullName)).FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// The definition of a reference, or null when it cannot be resolved.
        /// </summary>
        public static IMemberDefinition Resolve(MemberReference member)
        {
            try
            {
                // Gives null both for a null member and when resolution throws, so callers test
                // for null instead of catching.
                return member?.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        public TypeDefinition Resolve(TypeReference type)
        {
            return (TypeDefinition)Resolve((MemberReference)type);
        }
    }
}
