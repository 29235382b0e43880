/*
 * Walks base-type chains through the context's resolver, matching each type by its full name.
 */
using Mono.Cecil;

namespace Unity.Linker
{
    public static class MonoBehaviorUtilities
    {
        public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
        {
            return IsOrDerivesFrom(context, type, "UnityEngine.Object");
        }

        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            // Starts at the base type, so a type that is MonoBehaviour or ScriptableObject itself
            // does not count.
            var baseType = context.Resolve(type.BaseType);
            return IsOrDerivesFrom(context, baseType, "UnityEngine.MonoBehaviour") || IsOrDerivesFrom(context, baseType, "UnityEngine.ScriptableObject");
        }

        static bool IsOrDerivesFrom(UnityLinkContext context, TypeDefinition type, string fullName)
        {
            // A base type that cannot be resolved ends the walk with false.
            for (; type != null; type = context.Resolve(type.BaseType))
            {
                if (type.FullName == fullName)
                    return true;
            }
            return false;
        }
    }
}
