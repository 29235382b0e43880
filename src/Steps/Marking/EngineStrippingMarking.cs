/*
 * Decides which Unity engine modules are needed and marks what each needed module requires.
 * Initialize starts from modules already marked and not force-excluded. After that, the following
 * lead to marking the module of the engine type involved: types found in scene data, ldtoken
 * operands and generic arguments of generic method calls in non-core assemblies, and methods or
 * fields accepted by ModuleMarkingRules. Marking a module recurses through the modules it
 * references and marks members flagged as required by native code for it. DoAdditionalProcessing
 * at the end handles modules that were marked elsewhere but never processed here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;
using Mono.Cecil.Cil;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Marking;
using Unity.Linker.EngineStripping;
using Unity.IL2CPP.Common;
using Unity.Linker;

namespace Unity.Linker.Steps.Marking
{
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Properties already handled as required-by-native, so their accessors are marked only
        /// once.
        /// </summary>
        readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        /// <summary>
        /// Modules already walked; this ends recursion through module references, including cycles.
        /// </summary>
        readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        /// <summary>
        /// Members marked because native code requires them; later processing of these members does
        /// not mark their module again.
        /// </summary>
        readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();

        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            // The sequence is copied first because MarkModule calls Mark, which may add to the
            // marked set while this loop runs.
            foreach (var module in Context.Annotations.EngineStripping.MarkedModules().ToArray())
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;
                MarkModule(module);
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            EngineModule[] moduleListFromSceneData;

            // Scene data may name the modules for the type; those are passed on in place of the
            // module resolved from the type's assembly.
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out moduleListFromSceneData))
            {
                ProcessTypeUsage(type, moduleListFromSceneData);
            }
        }

        public override void DoAdditionalMethodBodyProcessing(Mono.Cecil.Cil.MethodBody body)
        {
            // Method bodies in core assemblies are not scanned for type usage.
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly))
                return;

            foreach (var instruction in body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    case Code.Ldtoken:
                        // An ldtoken operand may also be a field or method; as TypeReference then
                        // gives null, and types that cannot be resolved are skipped too.
                        var type = (instruction.Operand as TypeReference)?.Resolve();
                        if (type != null)
                            ProcessTypeUsage(type);
                        break;
                    case Code.Call:
                    case Code.Calli:
                    case Code.Callvirt:
                        // Note: we need to make sure if the method is a generic method, we have to process the generic arguments as well
                        if (instruction.Operand is MethodReference methodReference && methodReference is GenericInstanceMethod genericMethod)
                        {
                            foreach (TypeReference arg in genericMethod.GenericArguments)
                            {
                                var argumentType = arg.Resolve();
                                if (argumentType != null)
                                    ProcessTypeUsage(argumentType);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (NoAdditionalProcessingNeeded(method))
                return;
            // ModuleMarkingRules decides whether using this member requires its module.
            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
                MarkModuleOf(method);
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
                return;
            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
                MarkModuleOf(field);
        }

        public override void DoAdditionalProcessing()
        {
            // This picks up modules that other steps marked after Initialize ran. Passing false
            // walks them without calling Mark again, and the modules they reference are walked the
            // same way.
            foreach (var module in Context.EngineStripping.GetModules())
            {
                if (_processedModules.Contains(module))
                    continue;
                if (!Context.Annotations.EngineStripping.IsModuleMarked(module))
                    continue;
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;
                MarkModule(module, false);
            }
        }

        bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            return _noFurtherProcessingNeeded.Contains(provider);
        }

        void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            var moduleList = new List<EngineModule>();

            //The module list could be null if the type comes from user code.
            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                var module = Context.EngineStripping.Resolve(type.Module.Assembly);
                if (module == null)
                    return;
                moduleList.Add(module);
            }
            else
                moduleList.AddRange(moduleListFromSceneData);

            foreach (var module in moduleList)
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;
                // The trace records the dependency for each module that is not force-excluded,
                // even one already processed, before MarkModule returns early for it.
                Tracer.AddDirectDependency(type, module);
                if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, type))
                    Annotations.EngineStripping.RegisterDependency(module, type);
                MarkModule(module);
            }
        }

        void MarkModuleOf(IMemberDefinition member)
        {
            var module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);
            if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;
            Tracer.AddDirectDependency(member, module);
            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, member))
                Annotations.EngineStripping.RegisterDependency(module, member.DeclaringType);

            MarkModule(module);
        }

        void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            // A null module is rejected here; callers that look up a module are expected to return
            // before reaching this point on null.
            if (module == null)
                throw new ArgumentNullException("module");

            // Adding the module before recursing ends cycles. Example: if A references B and B
            // references A, A is added, B is walked, and B's call for A returns at once.
            if (_processedModules.Contains(module))
                return;
            _processedModules.Add(module);

            if (markEngineModule)
                Context.Annotations.EngineStripping.Mark(module);

            using (Context.Tracer.PushScoped(module))
            {
                // Both calls run inside the module's trace scope, so referenced modules and
                // native-required members are credited to it.
                MarkModuleReferences(module, markEngineModule);
                MarkRequiredByNativeMembers(module);
            }
        }

        private void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            foreach (var reference in module.ResolvedReferences(Context))
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(reference))
                    continue;
                MarkModule(reference, markEngineModule);
                // The module is registered as a dependent of the reference after the recursive
                // call, whether or not the reference had already been processed.
                Context.Annotations.EngineStripping.RegisterDependency(reference, module);
            }
        }

        private void MarkRequiredByNativeMembers(EngineModule module)
        {
            using (Tracer.PushScoped($"RequiredByNative in {module}"))
            {
                foreach (var required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                    MarkRequiredByNativeMember(required);
            }
        }

        void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            if (NoAdditionalProcessingNeeded(type))
                return;

            // A type that is itself an engine Unity object marks its own module. Otherwise a type
            // deriving from one marks the module of that engine base type, so a user subclass
            // pulls in its base's module.
            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
            {
                MarkModuleOf(type, moduleListFromSceneData);
                return;
            }

            if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out var baseType))
            {
                MarkModuleOf(baseType, moduleListFromSceneData);
            }
        }

        private void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // The member is recorded before any early return, so even when field and property
            // marking is disabled, later processing still will not mark its module.
            _noFurtherProcessingNeeded.Add(required);

            if (required is FieldDefinition field)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;
                MarkField(field);
                if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, field))
                    Context.Annotations.EngineStripping.RegisterDependency(field.DeclaringType);
                return;
            }

            if (required is PropertyDefinition property)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                // Only properties are deduplicated here; fields and methods are passed to
                // MarkField and MarkMethod each time.
                if (_markedProperties.Contains(property))
                    return;

                _markedProperties.Add(property);

                MarkProperty(property);
                MarkMethodIfNotNull(property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod);
                if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, property))
                    Context.Annotations.EngineStripping.RegisterDependency(property.DeclaringType);
                return;
            }

            if (required is EventDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");

            if (required is MethodDefinition method)
            {
                MarkMethod(method);
                if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, method))
                    Context.Annotations.EngineStripping.RegisterDependency(method.DeclaringType);

                // With this option, every overload of a native-required method is marked too,
                // under its own trace scope; with no overloads it returns without a scope.
                if (Context.KeepOverloadsOfRequiredByNative)
                {
                    var overloads = method.Overloads().ToArray();
                    if (overloads.Length == 0)
                        return;

                    using (Tracer.PushScoped($"RequiredByNative Overload : {required}"))
                    {
                        foreach (var overload in overloads)
                            MarkMethod(overload);
                    }
                }

                return;
            }

            if (required is TypeDefinition type)
            {
                MarkType(type);
                return;
            }

            if (required is ModuleDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");

            if (required is AssemblyDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");

            // Any other provider kind, such as a parameter or generic parameter, reaches this
            // throw.
            throw new InvalidOperationException($"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
        }
    }
}
