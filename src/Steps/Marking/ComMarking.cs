/*
 * For an ordinary type that implements interfaces, each interface that resolves to an imported
 * (COM) or Windows Runtime type has its methods marked. If at least one such interface is found,
 * the requirements for instantiated types of the implementing type are then marked. Types that are
 * themselves imported or Windows Runtime, or that have no methods or no interfaces, are skipped.
 */
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.Linker;
using Unity.Linker.Steps;

namespace Unity.Linker.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        private void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (!type.HasInterfaces)
                return;

            var shouldMarkRequirements = false;
            foreach (var implementation in type.Interfaces)
            {
                // Interfaces that cannot be resolved are skipped rather than treated as a failure.
                var iface = ResolveTypeDefinition(implementation.InterfaceType);
                if (iface == null)
                    continue;

                if (!iface.IsImport && !iface.IsWindowsRuntime)
                    continue;

                shouldMarkRequirements = true;
                MarkMethods(iface);
            }

            // This runs once after the loop, however many matching interfaces were found.
            if (shouldMarkRequirements)
                MarkRequirementsForInstantiatedTypes(type);
        }
    }
}
