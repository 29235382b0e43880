using System;
using Mono.Cecil;
using UnityEditorInternal;
namespace Unity.Linker.EngineStripping
{
	internal static class ModuleMarkingRules
	{
		public static bool RequiresMarkingOfModule(UnityLinkContext context, MethodDefinition method)
		{
			// The registered-module check runs before the internal-call check. An internal call
			// outside a registered module therefore still returns false.
			if (!context.EngineStripping.IsMemberOfRegisteredModule(method))
				return false;

			// we always consider internal calls to be referenced. That is because they have direct relationships with native code.
			// as a result, the module this internal call is part of must be integrated
			if (method.IsInternalCall)
				return true;

			// only callbacks defined on UnityEngine.Object types are required to mark modules.
			if (!MonoBehaviorUtilities.IsUnityObject(context, method.DeclaringType))
				return false;


			return true;
		}

		/// <summary>
		/// Same as the method overload without the internal-call shortcut. Every member must sit on
		/// a UnityEngine.Object type.
		/// </summary>
		public static bool RequiresMarkingOfModule(UnityLinkContext context, IMemberDefinition member)
		{
			if (!context.EngineStripping.IsMemberOfRegisteredModule(member))
				return false;

			// only callbacks defined on UnityEngine.Object types are required to mark modules.
			if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
				return false;


			return true;
		}

		public static bool RequiresMarkingOfModule(UnityLinkContext context, TypeDefinition type)
		{
			if (!context.EngineStripping.IsMemberOfRegisteredModule(type))
				return false;

			// only callbacks defined on UnityEngine.Object types are required to mark modules.
			if (!MonoBehaviorUtilities.IsUnityObject(context, type))
				return false;


			return true;
		}

	}
}
