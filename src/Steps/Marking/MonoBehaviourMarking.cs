/*
 * For each type that MonoBehaviorUtilities reports as a MonoBehaviour or ScriptableObject, marks
 * all of its fields, the fields reachable through each field's type, and its own methods. Methods
 * with no body or an empty body are left out unless the root strategy is DonotMarkBeyondLifeCycle.
 * Each type is handled at most once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.Linker;
using Unity.Linker.Modification.Extensions;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;

namespace Unity.Linker.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Types already handled; repeated processing calls for the same type return early.
        /// </summary>
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            // The check runs before the type is recorded, so a type that does not match is checked
            // again on each later call.
            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;
            _processed.Add(type);

            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
            {
                MarkField(field);
            }
        }

        void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
            {
                MarkMethod(method);
            }
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        bool IsFieldNeeded(FieldDefinition field)
        {
            return true; //can't know
        }

        bool IsMethodNeeded(MethodDefinition method)
        {
            // Example: an empty Update method is marked under DonotMarkBeyondLifeCycle, but
            // otherwise the NoOrEmptyBody check drops it.
            if (Context.UnityRootStrategy == UnityRootStrategy.DonotMarkBeyondLifeCycle)
                return true;
            if (method.NoOrEmptyBody())
                return false;
            return true;
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;
                // Each field is yielded first, followed by the fields that Utilities finds through
                // that field's type. The sequence is lazy and is only evaluated as
                // MarkNeededFields enumerates it.
                foreach (var nestedField in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType, null))
                    yield return nestedField;
            }
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            // This covers only the type's own methods, not those inherited from base types.
            return type.Methods;
        }
    }
}
