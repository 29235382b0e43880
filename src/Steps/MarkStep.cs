/*
 * Computes the set of kept definitions as a worklist that runs to a fixed point. Enqueue marks an
 * item in Annotations and queues it only the first time, so each type, method and field is
 * processed once; Process dispatches it, and processing marks whatever it references. Run
 * alternates draining the queue with passes over the whole set, namely extension processing,
 * overrides of instantiated types and attributes waiting for their type, and repeats while those
 * passes queued anything. Properties, events and custom attributes are marked directly and never
 * queued. Extensions see each step through the Do* hooks, and their list order is their
 * precedence.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Linker.Steps
{
    /// <summary>
    /// Marks what the roots reach, asking the rules at each step, until nothing new is marked.
    /// </summary>
    public class MarkStep : IMarkStepCallbacks
    {
        /// <summary>
        /// Items that are marked but not yet processed; only Enqueue adds to it.
        /// </summary>
        readonly Queue<IMemberDefinition> _queue = new Queue<IMemberDefinition>();
        /// <summary>
        /// Attributes no rule decided while KeepUsedAttributeTypesOnly is set; each is kept once
        /// its attribute type is marked for another reason.
        /// </summary>
        readonly List<CustomAttribute> _pendingAttributes = new List<CustomAttribute>();

        public MarkStep(UnityLinkContext context)
        {
            Context = context;
        }

        public UnityLinkContext Context { get; }
        public List<BaseMarkStepExtension> Extensions { get; } = new List<BaseMarkStepExtension>();
        Annotations Annotations => Context.Annotations;

        public void Run()
        {
            // Extensions are initialized before any root is marked, so their hooks are ready for
            // the first item.
            foreach (var extension in Extensions)
                extension.Initialize();

            MarkRoots();
            // A round ends with passes that can mark more; if they queued anything, for example an
            // override of a newly marked virtual method, the round runs again.
            do
            {
                while (_queue.Count > 0)
                    Process(_queue.Dequeue());
                foreach (var extension in Extensions)
                    extension.DoAdditionalProcessing();
                // Runs again each round for every instantiated type, because a virtual method
                // marked since the type was first instantiated can make its overrides needed.
                foreach (var type in Annotations.InstantiatedTypes.ToArray())
                    MarkOverrides(type);
                // An unresolvable attribute type gives null, which is never marked; ToArray is
                // needed because MarkCustomAttribute removes from _pendingAttributes while this
                // loops.
                foreach (var ca in _pendingAttributes.Where(ca => Annotations.IsMarked(ResolveTypeDefinition(ca.AttributeType))).ToArray())
                    MarkCustomAttribute(ca);
            } while (_queue.Count > 0);
        }

        void MarkRoots()
        {
            // Attributes of every loaded assembly and module are offered to the rules, not only
            // those of root assemblies.
            foreach (var assembly in Context.GetAssemblies())
            {
                MarkCustomAttributes(assembly);
                foreach (var module in assembly.Modules)
                    MarkCustomAttributes(module);
            }

            // GetTypes includes nested types, so every type of every root module is kept whole,
            // together with the types the runtime descriptors name.
            foreach (var type in Context.RootAssemblies.SelectMany(a => a.Modules).SelectMany(m => m.GetTypes()).Concat(RuntimeDescriptorTypes()))
            {
                MarkType(type);
                MarkMethods(type);
                foreach (var field in type.Fields)
                    MarkField(field);
                foreach (var property in type.Properties)
                    MarkProperty(property);
                foreach (var @event in type.Events)
                {
                    // Events are marked directly; their accessor methods were already marked by
                    // MarkMethods.
                    Annotations.Mark(@event);
                    MarkCustomAttributes(@event);
                }
            }

            // Types used in scenes are created by the engine, so they count as instantiated; there
            // are none when engine stripping is off.
            foreach (var type in Annotations.EngineStripping?.TypesInScenes() ?? Enumerable.Empty<TypeDefinition>())
                MarkRequirementsForInstantiatedTypes(type);
        }

        /// <summary>
        /// Mono's class libraries embed, as NAME.xml, the types that its runtime uses from native
        /// code; without them the linked libraries cannot start the runtime.
        /// </summary>
        IEnumerable<TypeDefinition> RuntimeDescriptorTypes()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                // The resource is named after the assembly: an assembly named mscorlib is looked
                // up as mscorlib.xml, and only in its main module.
                var descriptor = assembly.MainModule.Resources.OfType<EmbeddedResource>().FirstOrDefault(r => r.Name == assembly.Name.Name + ".xml");
                if (descriptor == null)
                    continue;
                foreach (var element in XDocument.Load(descriptor.GetResourceStream()).Descendants("type"))
                {
                    var type = assembly.MainModule.GetType((string)element.Attribute("fullname"));
                    // Names the module does not define are skipped.
                    if (type != null)
                        yield return type;
                }
            }
        }

        void Enqueue(IMemberDefinition item)
        {
            if (item == null)
                return;
            // The tracer records the edge even when the item is already marked, so the dependency
            // dump shows every reason an item was kept.
            var scope = Context.Tracer.CurrentScope;
            if (scope != null)
                Context.Tracer.AddDirectDependency(scope, item);
            // Mark returns true only the first time, which is what keeps each item from being
            // queued twice.
            if (Annotations.Mark(item))
                _queue.Enqueue(item);
        }

        public void MarkType(TypeReference type)
        {
            // Generic parameters have no definition to keep; List<Foo> marks Foo and then List`1;
            // arrays, pointers, by-refs and modified types reduce to their element type, plus the
            // modifier type.
            switch (type)
            {
                case null:
                case GenericParameter _:
                    return;
                case GenericInstanceType instance:
                    foreach (var argument in instance.GenericArguments)
                        MarkType(argument);
                    MarkType(instance.ElementType);
                    return;
                case TypeSpecification specification:
                    MarkType((specification as IModifierType)?.ModifierType);
                    MarkType(specification.ElementType);
                    return;
            }

            // An unresolvable reference gives null, which Enqueue ignores.
            Enqueue(ResolveTypeDefinition(type));
        }

        public void MarkMethod(MethodReference method)
        {
            // For a generic method instance the type arguments are marked, then the open method
            // definition is enqueued.
            if (method is GenericInstanceMethod instance)
            {
                foreach (var argument in instance.GenericArguments)
                    MarkType(argument);
                method = instance.ElementMethod;
            }
            // The declaring type may itself be a generic instance; MarkType takes it apart.
            MarkType(method.DeclaringType);
            Enqueue(UnityLinkContext.Resolve(method));
        }

        public void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        public void MarkField(FieldReference field)
        {
            MarkType(field.DeclaringType);
            Enqueue(UnityLinkContext.Resolve(field));
        }

        public void MarkProperty(PropertyDefinition property)
        {
            // A property is marked once with its attributes; its getter and setter are not marked
            // here.
            if (Annotations.Mark(property))
                MarkCustomAttributes(property);
        }

        public void MarkDefaultConstructor(TypeDefinition type)
        {
            // The parameterless instance constructor; a type without one marks nothing.
            MarkMethodIfNotNull(type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));
        }

        public void MarkMethodIfNotNull(MethodReference method)
        {
            if (method != null)
                MarkMethod(method);
        }

        /// <summary>
        /// An instance of the type may exist: its fields and finalizer are kept, and so is each
        /// virtual method that overrides or implements a marked one, now and in later rounds.
        /// </summary>
        public void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            // MarkInstantiated returns false for a type already handled, which stops the recursion
            // up the base chain at the first instantiated base.
            if (type == null || !Annotations.MarkInstantiated(type))
                return;
            MarkType(type);
            foreach (var field in type.Fields.Where(f => !f.IsStatic))
                MarkField(field);
            // Kept for instances because the runtime, not managed code, calls it.
            MarkMethodIfNotNull(type.Methods.FirstOrDefault(m => m.Name == "Finalize" && m.IsVirtual && !m.HasParameters));
            // An instance of a type is an instance of its base type too.
            MarkRequirementsForInstantiatedTypes(ResolveTypeDefinition(type.BaseType));
            MarkOverrides(type);
        }

        void MarkOverrides(TypeDefinition type)
        {
            // Candidates are the interfaces listed on the type and every resolvable base type up
            // the chain.
            var candidates = type.Interfaces.Select(i => ResolveTypeDefinition(i.InterfaceType)).ToList();
            for (var baseType = ResolveTypeDefinition(type.BaseType); baseType != null; baseType = ResolveTypeDefinition(baseType.BaseType))
                candidates.Add(baseType);
            var markedVirtuals = candidates.Where(t => t != null).SelectMany(t => t.Methods).Where(m => m.IsVirtual && Annotations.IsMarked(m)).ToList();

            foreach (var method in type.Methods.Where(m => m.IsVirtual && !Annotations.IsMarked(m)))
            {
                // Kept when an explicit override it declares points at a marked method, or when a
                // marked candidate has the same name and parameter count; parameter types are not
                // compared, so a marked Foo(int) in a base keeps Foo(string) here.
                if (method.Overrides.Any(o => Annotations.IsMarked(UnityLinkContext.Resolve(o))) ||
                    markedVirtuals.Any(m => m.Name == method.Name && m.Parameters.Count == method.Parameters.Count))
                    MarkMethod(method);
            }
        }

        public TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return Context.Resolve(type);
        }

        void Process(IMemberDefinition item)
        {
            // Items of any other kind pass through without processing.
            switch (item)
            {
                case TypeDefinition type:
                    ProcessType(type);
                    break;
                case MethodDefinition method:
                    ProcessMethod(method);
                    break;
                case FieldDefinition field:
                    ProcessField(field);
                    break;
            }
        }

        void ProcessType(TypeDefinition type)
        {
            // A nested type keeps its enclosing type; base type and interfaces are kept with the
            // type.
            MarkType(type.DeclaringType);
            MarkType(type.BaseType);
            foreach (var implementation in type.Interfaces)
                MarkType(implementation.InterfaceType);
            // The static constructor is kept with the type, since the runtime runs it.
            MarkMethodIfNotNull(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            // Value types and classes with sequential or explicit layout keep every instance
            // field, because their layout depends on them; auto-layout classes keep fields only as
            // they are used or instantiated.
            if (type.IsValueType || !type.IsAutoLayout)
            {
                foreach (var field in type.Fields.Where(f => !f.IsStatic))
                    MarkField(field);
            }
            // Delegate methods are implemented by the runtime and have no IL to reach them from,
            // so all of them are kept.
            if (type.BaseType?.FullName == "System.MulticastDelegate")
                MarkMethods(type);
            MarkGenericParameters(type);
            MarkCustomAttributes(type);

            foreach (var extension in Extensions)
                extension.DoAdditionalTypeProcessing(type);
            // The first rule that decides wins: one that answers false stops later rules from
            // instantiating the type, though a value type is still instantiated below.
            foreach (var extension in Extensions)
            {
                if (extension.AlwaysMarkTypeAsInstantiated(type, out var instantiated))
                {
                    if (instantiated)
                        MarkRequirementsForInstantiatedTypes(type);
                    break;
                }
            }
            // Value types exist without any newobj, so reaching one is enough to instantiate it.
            if (type.IsValueType)
                MarkRequirementsForInstantiatedTypes(type);
        }

        void ProcessMethod(MethodDefinition method)
        {
            MarkType(method.DeclaringType);
            MarkType(method.ReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
                MarkCustomAttributes(parameter);
            }
            foreach (var overridden in method.Overrides)
                MarkMethod(overridden);
            MarkCustomAttributes(method);
            MarkCustomAttributes(method.MethodReturnType);
            MarkGenericParameters(method);

            // Abstract and extern methods have no body to scan.
            if (method.HasBody)
                MarkBody(method.Body);

            // Rule hooks run after the body is scanned, so they see its references already marked.
            foreach (var extension in Extensions)
                extension.DoAdditionalMethodProcessing(method);
            if (method.HasBody)
            {
                foreach (var extension in Extensions)
                    extension.DoAdditionalMethodBodyProcessing(method.Body);
            }
        }

        void MarkBody(MethodBody body)
        {
            // Local variable types and catch types are kept along with the instruction operands.
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case MethodReference method:
                        MarkMethod(method);
                        // newobj creates an instance, so the constructed type is instantiated;
                        // other ways of creating instances are left to the rules.
                        if (instruction.OpCode.Code == Code.Newobj)
                            MarkRequirementsForInstantiatedTypes(ResolveTypeDefinition(method.DeclaringType));
                        break;
                    case FieldReference field:
                        MarkField(field);
                        break;
                }
            }
        }

        void ProcessField(FieldDefinition field)
        {
            MarkType(field.DeclaringType);
            MarkType(field.FieldType);
            MarkCustomAttributes(field);
            foreach (var extension in Extensions)
                extension.DoAdditionalFieldProcessing(field);
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                foreach (var constraint in parameter.Constraints)
                    MarkType(constraint.ConstraintType);
                MarkCustomAttributes(parameter);
            }
        }

        /// <summary>
        /// The first rule that decides keeps or drops an attribute; without a decision it is kept,
        /// or with KeepUsedAttributeTypesOnly kept once its type is marked for another reason.
        /// </summary>
        void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var ca in provider.CustomAttributes)
            {
                bool? keep = null;
                foreach (var extension in Extensions)
                {
                    if (extension.ShouldMarkCustomAttribute(ca, provider, out var value))
                    {
                        keep = value;
                        break;
                    }
                }
                // A rule's true keeps the attribute and its false drops it; with no decision it is
                // kept, unless KeepUsedAttributeTypesOnly holds it pending until Run finds its
                // type marked.
                if (keep == true || (keep == null && !Context.KeepUsedAttributeTypesOnly))
                    MarkCustomAttribute(ca);
                else if (keep == null)
                    _pendingAttributes.Add(ca);
            }
        }

        void MarkCustomAttribute(CustomAttribute ca)
        {
            // Removed first, so an attribute marked directly does not stay pending.
            _pendingAttributes.Remove(ca);
            // Each attribute instance is processed once, however many times it is reached.
            if (!Annotations.Mark(ca))
                return;
            MarkMethod(ca.Constructor);
            // Constructor arguments plus the values of named properties and fields.
            foreach (var argument in ca.ConstructorArguments.Concat(ca.Properties.Concat(ca.Fields).Select(n => n.Argument)))
                MarkCustomAttributeArgument(argument);
        }

        void MarkCustomAttributeArgument(CustomAttributeArgument argument)
        {
            // A typeof argument holds a TypeReference, an object-typed argument boxes another
            // argument, and an array holds arguments; each is followed down.
            MarkType(argument.Type);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type);
                    break;
                case CustomAttributeArgument boxed:
                    MarkCustomAttributeArgument(boxed);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var element in array)
                        MarkCustomAttributeArgument(element);
                    break;
            }
        }
    }
}
