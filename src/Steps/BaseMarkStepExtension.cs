/*
 * An abstract base for marking rules that keeps the mark step's callbacks and hands each marking
 * or resolving call on to them. Subclasses override the empty hooks to mark extra items. Context,
 * Annotations and Tracer are read through the callbacks at each access rather than stored. The two
 * deciding hooks return false by default, so a rule that does not override them makes no decision.
 */
using Mono.Cecil;

namespace Unity.Linker.Steps
{
    /// <summary>
    /// A marking rule: the mark step calls its hooks, and it marks through the step's callbacks.
    /// </summary>
    public abstract class BaseMarkStepExtension
    {
        readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        /// <summary>
        /// Read through the callbacks each time, so Annotations and Tracer always belong to the
        /// context the callbacks expose right now.
        /// </summary>
        protected UnityLinkContext Context => _callbacks.Context;
        protected Annotations Annotations => Context.Annotations;
        protected Tracer Tracer => Context.Tracer;

        protected void MarkType(TypeReference type) => _callbacks.MarkType(type);
        protected void MarkMethod(MethodReference method) => _callbacks.MarkMethod(method);
        protected void MarkMethods(TypeDefinition type) => _callbacks.MarkMethods(type);
        protected void MarkField(FieldReference field) => _callbacks.MarkField(field);
        protected void MarkProperty(PropertyDefinition property) => _callbacks.MarkProperty(property);
        protected void MarkDefaultConstructor(TypeDefinition type) => _callbacks.MarkDefaultConstructor(type);
        protected void MarkRequirementsForInstantiatedTypes(TypeDefinition type) => _callbacks.MarkRequirementsForInstantiatedTypes(type);
        protected void MarkMethodIfNotNull(MethodReference method) => _callbacks.MarkMethodIfNotNull(method);
        /// <summary>
        /// Returns null for a type that cannot be resolved, so callers check the result before
        /// using it.
        /// </summary>
        protected TypeDefinition ResolveTypeDefinition(TypeReference type) => _callbacks.ResolveTypeDefinition(type);

        public virtual void Initialize()
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalMethodBodyProcessing(Mono.Cecil.Cil.MethodBody body)
        {
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        /// <summary>
        /// True when this rule decides; value then says whether the attribute is kept.
        /// </summary>
        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Assigned only because an out parameter must be set; with a false return the value
            // carries no decision.
            value = false;
            return false;
        }

        /// <summary>
        /// True when this rule decides; value then says whether the type counts as instantiated.
        /// </summary>
        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition type, out bool value)
        {
            // Same pattern as above: false means this rule leaves the instantiation question open.
            value = false;
            return false;
        }
    }
}
