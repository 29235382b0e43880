using Mono.Cecil;
using Unity.Linker.Steps;

namespace Unity.Linker.Steps.Marking
{
    public class LegacyProfileMarking : BaseMarkStepExtension
    {
        public LegacyProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// The first result says whether this rule decides; returning false leaves the choice to
        /// other rules.
        /// </summary>
        public override bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            // mscorlib.dll classes are sometimes created within the runtime and don't get tracked in other ways which can lead to the UnityLinker incorrectly removing behaviors
            // We add this here so users don't need to add this themselves everywhere
            if (td.IsClass && td.Module.Assembly.Name.Name == "mscorlib")
            {
                value = true;
                return true;
            }

            value = false;
            return false;
        }
    }
}
