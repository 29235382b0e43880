/*
 * Forces attributes named MonoPInvokeCallbackAttribute or UnmanagedFunctionPointerAttribute to be
 * kept and leaves every other attribute to the base class's decision.
 */
using Mono.Cecil;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;

namespace Unity.Linker.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Only the short name is compared, so an attribute with either name is kept whatever
            // its namespace; returning true means the decision is made and value holds it.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }
            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
