using System.Collections.Generic;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.Linker;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;

namespace Unity.Linker.Steps.Marking
{
    /// <summary>
    /// Keeps the parameterless constructor of every entities system type, since such systems are
    /// created by reflection rather than with new.
    /// </summary>
    public class DotsRuntimeMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Remembers types already handled so each type's constructor is marked at most once.
        /// </summary>
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public DotsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!IsOrDerivesFromComponentSystemBase(type))
                return;
            _processed.Add(type);

            MarkDefaultConstructor(type);
        }

        /// <summary>
        /// Walks the base chain by resolving each base; a type without a base returns false, so
        /// System.Object ends the walk, and so does a base that cannot be resolved.
        /// </summary>
        internal static bool IsOrDerivesFromComponentSystemBase(TypeDefinition type)
        {
            if (type?.BaseType == null)
                return false;
            if (IsComponentSystemBase(type))
                return true;
            return IsOrDerivesFromComponentSystemBase((TypeDefinition)UnityLinkContext.Resolve(type.BaseType));
        }

        internal static bool IsComponentSystemBase(TypeDefinition type)
        {
            return type.Namespace == "Unity.Entities"
                && (type.Name == "ComponentSystem" || type.Name == "ComponentSystemBase");
        }
    }
}
