/*
 * For types whose namespace begins with UnityEngine or UnityEditor, marks every IntPtr field of
 * the type and of its nested types at every depth of nesting.
 */
using Mono.Cecil;
using Unity.Linker;
using Unity.Linker.Steps;

namespace Unity.Linker.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // This is a prefix test, so any namespace beginning with either string passes,
            // including sub-namespaces.
            if (!IsInUnityNamespace(type))
                return;

            PreserveIntPtrFieldsInType(type);
        }

        /// <summary>
        /// Nested types are walked recursively from their declaring type, so they need no namespace
        /// match of their own.
        /// </summary>
        private void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);
            foreach (var nestedType in type.NestedTypes)
                PreserveIntPtrFieldsInType(nestedType);
        }

        private void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // Only fields typed exactly IntPtr are kept; an IntPtr array reports the array
                // metadata type and is skipped.
                if (field.FieldType.MetadataType != MetadataType.IntPtr)
                    continue;

                MarkField(field);
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
