using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Linker.Modification.Extensions
{
    public static class MethodDefinitionExtensions
    {
        /// <summary>
        /// No body, or a body that does nothing but return.
        /// </summary>
        public static bool NoOrEmptyBody(this MethodDefinition method)
        {
            return !method.HasBody || method.Body.Instructions.All(i => i.OpCode.Code == Code.Nop || i.OpCode.Code == Code.Ret);
        }
    }
}
