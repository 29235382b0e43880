using Mono.Cecil;

namespace Unity.Linker.Steps
{
    /// <summary>
    /// What the mark step offers its rules.
    /// </summary>
    public interface IMarkStepCallbacks
    {
        UnityLinkContext Context { get; }
        void MarkType(TypeReference type);
        void MarkMethod(MethodReference method);
        void MarkMethods(TypeDefinition type);
        void MarkField(FieldReference field);
        void MarkProperty(PropertyDefinition property);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkRequirementsForInstantiatedTypes(TypeDefinition type);
        void MarkMethodIfNotNull(MethodReference method);

        /// <summary>
        /// Null when the type cannot be resolved.
        /// </summary>
        TypeDefinition ResolveTypeDefinition(TypeReference type);
    }
}
