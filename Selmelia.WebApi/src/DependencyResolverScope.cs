using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selmelia.WebApi
{
    /// <summary>
    /// Holds the instances built in one scope and disposes them with it.
    /// </summary>
    public class DependencyResolverScope : IDisposable
    {
        private DependencyResolverContext context;
        private Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private List<IDisposable> disposables = new List<IDisposable>();

        public DependencyResolverScope(DependencyResolverContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The instance for the type, or null when it can't be resolved or built.
        /// </summary>
        public object GetService(Type serviceType)
        {
            Type implementer = context.ResolveImplementer(serviceType, out LifeType lifeType);
            if (implementer == null)
            {
                return null;
            }

            lock (instances)
            {
                object instance;
                if (lifeType == LifeType.LifetimeScope && instances.TryGetValue(implementer, out instance))
                {
                    return instance;
                }

                instance = Build(implementer);
                if (instance == null)
                {
                    return null;
                }
                if (lifeType == LifeType.LifetimeScope)
                {
                    instances[implementer] = instance;
                }
                if (instance is IDisposable disposable)
                {
                    disposables.Add(disposable);
                }
                return instance;
            }
        }

        private object Build(Type type)
        {
            foreach (ConstructorInfo constructor in type.GetConstructors().OrderByDescending(x => x.GetParameters().Length))
            {
                // Parameters resolve in order, and the first that doesn't ends the try.
                object[] arguments = constructor.GetParameters().Select(x => GetService(x.ParameterType)).TakeWhile(x => x != null).ToArray();
                if (arguments.Length == constructor.GetParameters().Length)
                {
                    return constructor.Invoke(arguments);
                }
            }
            return null;
        }

        public void Dispose()
        {
            lock (instances)
            {
                // The last built is disposed first, so nothing outlives what it was built from.
                disposables.Reverse();
                disposables.ForEach(x => x.Dispose());
                disposables.Clear();
                instances.Clear();
            }
        }
    }
}
