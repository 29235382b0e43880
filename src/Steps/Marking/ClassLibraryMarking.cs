/*
 * Extends the mark step for class-library types whose use cannot be seen from call sites alone.
 * When System.Net.WebRequest from the System assembly is processed, its static constructor's IL
 * decides which dependency list is used, and each type on that list that resolves is marked along
 * with its methods. When CryptoConfig.CreateFromName is processed, a fixed set of cryptography
 * types is looked up by short name, first in mscorlib and then in System.Core. Each type found is
 * marked with its default constructor. Names found in neither assembly are skipped without error.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Linker;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;
using Unity.IL2CPP.Common;

namespace Unity.Linker.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Both the by-name lookup and the guard in MarkCryptoType(Type) rely on this namespace, so
        /// every type passed in must live directly in it.
        /// </summary>
        const string s_CryptoNamespace = "System.Security.Cryptography";

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
        }

        void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            // These three checks reduce the work to methods named CreateFromName on CryptoConfig
            // in this namespace, overloads included; every other method returns at once.
            if (method.DeclaringType.Namespace != s_CryptoNamespace)
                return;
            if (method.DeclaringType.Name != "CryptoConfig")
                return;
            if (method.Name != "CreateFromName")
                return;

            // The scope credits every type marked below to this method in the dependency trace.
            using (Tracer.PushScoped(method))
            {
                // These types are used in CreateFromName, which is used when validating certificates from
                // the server.
                MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                // Internal classes cannot be named with typeof from here, so they go straight to
                // the string overload, which does the same lookup.
                MarkCryptoType("DSASignatureDescription");   // internal class
                MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));
                MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));
                MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");  // internal class
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
            }
        }

        private void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            if (type.FullName != "System.Net.WebRequest")
                return;

            if (type.Module.Assembly.Name.Name != "System")
                return;

            // A null result means the type has no static constructor, and then neither dependency
            // list is marked.
            var cctor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (cctor == null)
                return; // already stripped

            // The list is chosen by scanning the constructor body: if any instruction calls
            // ConfigurationManager.GetSection, Net20Profile is used, otherwise UnityProfile. Names
            // that Context.GetType cannot resolve come back null and are filtered out, and the
            // query only runs when the loop below enumerates it.
            var dependencies =
                (cctor.Body.Instructions.Any(IsGetSectionInvocation) ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile)
                    .Select(t => Context.GetType(t))
                    .Where(typeDefinition => typeDefinition != null);

            foreach (var td in dependencies)
            {
                MarkType(td);
                MarkMethods(td);
            }
        }

        void MarkCryptoType(string typeName)
        {            
            // mscorlib is searched first; System.Core is consulted only when mscorlib has no type
            // by that name.
            var t = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (t == null)
                t = FindCryptoTypeInAssembly(typeName, "System.Core");
                    
            // If the type is not defined there, just ignore it, since we're scanning many types between 2.0 and 3.5
            if (t == null)
                return;
            // The default constructor is marked along with the type so that it can still be
            // created from just its name.
            MarkType(t);
            MarkDefaultConstructor(t);
        }

        TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            // This returns null when no loaded assembly has the name, and SingleOrDefault throws
            // if two have it.
            var assembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (assembly == null)
                return null;
            return assembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        void MarkCryptoType(Type type)
        {
            // Only type.Name is passed on, and the lookup always uses s_CryptoNamespace, so a type
            // from any other namespace would be searched under the wrong name; this throws
            // instead.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception($"Unexpected security type: {type}");
            MarkCryptoType(type.Name);
        }

        /// <summary>
        /// This matches any instruction whose operand is a method reference named GetSection
        /// declared on ConfigurationManager, whatever the opcode or overload.
        /// </summary>
        static bool IsGetSectionInvocation(Instruction i)
        {
            if (!(i.Operand is MethodReference mr))
                return false;

            if (mr.Name != "GetSection")
                return false;

            if (mr.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
                return false;

            return true;
        }
    }
}
