using System.Collections.Generic;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.Linker
{
    public static class Utilities
    {
        /// <summary>
        /// The fields that serialization reaches through a field of this type: those of a
        /// [Serializable] class or struct outside the class libraries that is not a Unity object,
        /// and theirs in turn.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> visited)
        {
            visited = visited ?? new HashSet<TypeDefinition>();
            var type = context.Resolve(fieldType is ArrayType arrayType ? arrayType.ElementType : fieldType);
            if (type == null || !type.IsSerializable || type.IsInterface || AssemblyUtils.IsCore(type.Module.Assembly))
                yield break;
            if (MonoBehaviorUtilities.IsUnityObject(context, type) || !visited.Add(type))
                yield break;

            foreach (var field in type.Fields)
            {
                yield return field;
                foreach (var nestedField in AllFieldsOfPossibleNestedType(context, field.FieldType, visited))
                    yield return nestedField;
            }
        }
    }
}
