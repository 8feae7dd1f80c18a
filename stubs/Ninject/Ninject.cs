// Stands in for the Ninject package (not served): the kernel, module and binding syntax that 006 calls
// (StandardKernel.Get<T>() / Get<T>(name), NinjectModule.Load, Bind<T>().To<U>(), InSingletonScope,
// InTransientScope, Named), resolving by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject.Modules;

namespace Ninject
{
    public class StandardKernel
    {
        readonly List<Binding> bindings = new List<Binding>();
        readonly object mutex = new object();

        public StandardKernel(params NinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.Load();
                bindings.AddRange(module.Bindings);
            }
        }

        public T Get<T>() { return (T)Get(typeof(T), null); }

        public T Get<T>(string name) { return (T)Get(typeof(T), name); }

        object Get(Type service, string name)
        {
            var candidates = bindings.Where(b => b.Service == service && (name == null || b.Name == name)).ToList();
            var binding = candidates.Count > 1 ? candidates.FirstOrDefault(b => b.Name == null) : candidates.FirstOrDefault();
            if (binding == null)
            {
                // An unbound interface or abstract type raises InvalidOperationException here,
                // where Ninject throws its ActivationException.
                if (service.IsInterface || service.IsAbstract)
                    throw new InvalidOperationException("No binding for " + service.FullName + (name == null ? "" : " named '" + name + "'"));
                return Create(service);
            }
            if (!binding.Singleton)
                return Create(binding.Implementation);
            lock (mutex) // re-entrant: a singleton's dependencies resolve on the same thread
            {
                return binding.Instance ?? (binding.Instance = Create(binding.Implementation));
            }
        }

        object Create(Type type)
        {
            // The constructor with the most parameters is chosen, non-public ones included, with
            // no check that its parameters can be resolved, whereas Ninject by default considers
            // only public constructors and prefers one marked [Inject].
            var ctor = type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => Get(p.ParameterType, null)).ToArray());
        }
    }

    public class Binding
    {
        internal Type Service, Implementation;
        internal bool Singleton;
        internal string Name;
        internal object Instance;
    }

    public class BindingToSyntax<T>
    {
        readonly Binding binding;
        internal BindingToSyntax(Binding binding) { this.binding = binding; }

        public BindingInSyntax To<TImplementation>() where TImplementation : T
        {
            binding.Implementation = typeof(TImplementation);
            return new BindingInSyntax(binding);
        }
    }

    public class BindingInSyntax
    {
        readonly Binding binding;
        internal BindingInSyntax(Binding binding) { this.binding = binding; }

        public BindingInSyntax InSingletonScope() { binding.Singleton = true; return this; }

        public BindingInSyntax InTransientScope() { binding.Singleton = false; return this; }

        public BindingInSyntax Named(string name) { binding.Name = name; return this; }
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        internal readonly List<Binding> Bindings = new List<Binding>();

        public abstract void Load();

        protected BindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding { Service = typeof(T) };
            Bindings.Add(binding);
            return new BindingToSyntax<T>(binding);
        }
    }
}

// Ninject.Parameters is only imported by the handlers; no member of it is called.
namespace Ninject.Parameters { }
