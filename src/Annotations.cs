using System.Collections.Generic;
using Mono.Cecil;
using Unity.Linker.EngineStripping;

namespace Unity.Linker
{
    /// <summary>
    /// What the mark step kept: types, members and custom attributes, and which types are
    /// instantiated.
    /// </summary>
    public class Annotations
    {
        readonly HashSet<object> _marked = new HashSet<object>();
        readonly HashSet<TypeDefinition> _instantiated = new HashSet<TypeDefinition>();

        public EngineStrippingAnnotations EngineStripping { get; set; }

        /// <summary>
        /// True when the item was not marked before.
        /// </summary>
        public bool Mark(object item)
        {
            return _marked.Add(item);
        }

        public bool IsMarked(object item)
        {
            return _marked.Contains(item);
        }

        public bool MarkInstantiated(TypeDefinition type)
        {
            return _instantiated.Add(type);
        }

        public IEnumerable<TypeDefinition> InstantiatedTypes => _instantiated;
    }
}
