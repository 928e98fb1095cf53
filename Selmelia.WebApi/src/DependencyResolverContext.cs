using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selmelia.WebApi
{
    /// <summary>
    /// Resolves a type through its TypeResolvers, else through a class of the given assemblies, and
    /// builds it through a constructor whose parameters all resolve. What is found in the assemblies
    /// lives per scope; GetService resolves in a root scope that ends with the context.
    /// </summary>
    public class DependencyResolverContext : IDisposable
    {
        private Assembly[] assemblies;
        private ConcurrentDictionary<Type, Type> implementers = new ConcurrentDictionary<Type, Type>();
        private DependencyResolverScope root;

        public DependencyResolverContext(Assembly[] assemblies)
        {
            this.assemblies = assemblies;
            this.root = new DependencyResolverScope(this);
        }

        public List<ITypeResolver> TypeResolvers { get; } = new List<ITypeResolver>();

        public object GetService(Type serviceType)
        {
            return root.GetService(serviceType);
        }

        public DependencyResolverScope CreateScope()
        {
            return new DependencyResolverScope(this);
        }

        internal Type ResolveImplementer(Type contract, out LifeType lifeType)
        {
            foreach (ITypeResolver resolver in TypeResolvers)
            {
                Type implementer = resolver.ResolveImplementer(contract, out LifeType? resolved);
                if (implementer != null)
                {
                    lifeType = resolved ?? LifeType.LifetimeScope;
                    return implementer;
                }
            }

            lifeType = LifeType.LifetimeScope;
            return implementers.GetOrAdd(contract, FindImplementer);
        }

        private Type FindImplementer(Type contract)
        {
            foreach (Type type in assemblies.SelectMany(x => x.GetTypes()).Where(x => x.IsClass && !x.IsAbstract))
            {
                Type candidate = type;
                if (type.IsGenericTypeDefinition)
                {
                    // A generic class is closed over the arguments of a constructed generic contract.
                    if (!contract.IsConstructedGenericType || contract.GenericTypeArguments.Length != type.GetGenericArguments().Length)
                    {
                        continue;
                    }
                    try
                    {
                        candidate = type.MakeGenericType(contract.GenericTypeArguments);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                }
                if (contract.IsAssignableFrom(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        public void Dispose()
        {
            root.Dispose();
        }
    }
}
