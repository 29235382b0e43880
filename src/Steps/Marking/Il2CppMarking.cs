/*
 * Adjusts which custom attributes are kept for IL2CPP. SetOption attributes are always kept.
 * System.ContextStaticAttribute is dropped only when KeepUsedAttributeTypesOnly is set, and every
 * other attribute is left to the base class.
 */
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.Linker;
using Unity.Linker.Steps;

namespace Unity.Linker.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // This is checked first, so it wins over any later rule for the same attribute.
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            // ContextStaticAttribute should not be preserved as it is explicitly no-op'ed by IL2CPP runtime
            if (Context.KeepUsedAttributeTypesOnly && ca.AttributeType.FullName == "System.ContextStaticAttribute")
            {
                value = false;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
