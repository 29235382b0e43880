using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Linker.Steps.Marking
{
    public class DotsProfileMarking : BaseMarkStepExtension
    {
        public DotsProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Returning true with value true forces this attribute to be kept on every member carrying
        /// it.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider,
            out bool value)
        {
            // For a foreach loop over a NativeArray the compiler will add this attribute
            // at compile time.
            var attributeType = ca.AttributeType;
            if (attributeType.Namespace == "System.Runtime.CompilerServices" &&
                attributeType.Name == "CompilerGeneratedAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // After Burst compilation the method `String.CreateString` might end up being called
            // from inside burst code. Mark the needed fields till we have a better Mono/Unity version.
            var declaringType = method.DeclaringType;
            // Matched by name and assembly together so a user type called String with a
            // CreateString method does not trigger this.
            if (declaringType.IsClass &&
                method.Name == "CreateString" &&
                declaringType.Module.Assembly.Name.Name == "mscorlib" &&
                declaringType.Name == "String" &&
                declaringType.Namespace == "System")
            {
                MarkRequirementsForInstantiatedTypes(declaringType);
            }
        }
    }
}
