using Mono.Cecil;
namespace Unity.Linker.EngineStripping
{
	internal static class ModuleDependencyRules
	{
		/// <summary>
		/// Both checks use the member's declaring type, so this gives the same answer as the type
		/// overload for that type.
		/// </summary>
		public static bool ShouldRegisterAsDependency(UnityLinkContext context, IMemberDefinition member)
		{
			// IL2CPP can only execute methods on Unity engine types, so only pull in dependencies that require marking of a module
			// if the dependant type is a native unity type.
			if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
				return false;

			// All methods on Unity Engine Types actually have native marshalling implementations, but often they are just a stub that returns this.
			// This is for flexible classes like  RuntimeInitializeOnLoad, which can have user defined attributes, which still inherit from RuntimeInitializeOnLoad.
			// For our deps system, they don't have any important native representation. So we only need them to weakly require the module and not the native type
			if (!context.Annotations.EngineStripping.HasNativeRepresentation(member.DeclaringType))
				return false;


			return true;
		}

		public static bool ShouldRegisterAsDependency(UnityLinkContext context, TypeDefinition type)
		{
			// IL2CPP can only execute methods on Unity engine types, so only pull in dependencies that require marking of a module
			// if the dependant type is a native unity type.
			if (!MonoBehaviorUtilities.IsUnityObject(context, type))
				return false;

			// All methods on Unity Engine Types actually have native marshalling implementations, but often they are just a stub that returns this.
			// This is for flexible classes like  RuntimeInitializeOnLoad, which can have user defined attributes, which still inherit from RuntimeInitializeOnLoad.
			// For our deps system, they don't have any important native representation. So we only need them to weakly require the module and not the native type
			if (!context.Annotations.EngineStripping.HasNativeRepresentation(type))
				return false;


			return true;
		}

		public static bool ShouldRegisterAsDependency(EngineModule parent, EngineModule dependency)
		{

			// This one parent and dependency pair is never registered as a dependency. Every other
			// module pair is registered.
			if (parent.Assembly.Name.Name == "UnityEngine.UnityAnalyticsModule" && dependency.Assembly.Name.Name == "UnityEngine.UnityConnectModule")
				return false;

			return true;
		}
	}
}
