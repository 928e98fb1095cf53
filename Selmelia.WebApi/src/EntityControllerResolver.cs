/*
 * Maps controller interface types to concrete generic controller types for the dependency
 * container, and caches each answer per contract type. A closed IEntityApiController or
 * IManyToManyApiController contract is resolved by closing the matching controller definition over
 * the contract's own type arguments. Every call reports the lifetime given at construction.
 */
using System;
using System.Collections.Concurrent;
using Selmelia.Data;

namespace Selmelia.WebApi
{
    public class EntityControllerResolver : ITypeResolver
    {
        /// <summary>
        /// Shared across calls and threads; only successfully resolved contracts are stored.
        /// </summary>
        ConcurrentDictionary<Type, Type> mappings = new ConcurrentDictionary<Type, Type>();

        LifeType lifeType = LifeType.LifetimeScope;
        public EntityControllerResolver(LifeType lifeType)
        {
            this.lifeType = lifeType;
        }

        public Type ResolveImplementer(Type contract, out LifeType? lifeType)
        {
            // Set before any lookup, so the lifetime is reported even when no implementer is
            // found.
            lifeType = this.lifeType;

            Type implementer;
            // On a miss, TryGetValue leaves implementer null, and that null is what unmatched or
            // non-generic contracts return.
            if (mappings.TryGetValue(contract, out implementer))
            {
                return implementer;
            }

            if (contract.IsGenericType)
            {
                var genericTypeDef = contract.GetGenericTypeDefinition();

                if (genericTypeDef == typeof(IEntityApiController<>)
                    || genericTypeDef == typeof(IEntityApiController<,>))
                {
                    var typeArguments = contract.GetGenericArguments();

                    // The argument count picks the arity, e.g. IEntityApiController<Order,
                    // OrderDto> becomes EntityApiController<Order, OrderDto>.
                    if (typeArguments.Length == 1)
                    {
                        implementer = typeof(EntityApiController<>).MakeGenericType(typeArguments);
                    }
                    else
                    {
                        implementer = typeof(EntityApiController<,>).MakeGenericType(typeArguments);
                    }

                    // If two threads resolve the same contract at once, both build equal types and
                    // TryAdd keeps whichever lands first.
                    mappings.TryAdd(contract, implementer);
                }
                else if (genericTypeDef == typeof(IManyToManyApiController<,,>)
                    || genericTypeDef == typeof(IManyToManyApiController<,>))
                {
                    var typeArguments = contract.GetGenericArguments();
                    
                    if (typeArguments.Length == 2)
                    {
                        implementer = typeof(ManyToManyEntityApiController<,>).MakeGenericType(typeArguments);
                    }
                    else
                    {
                        implementer = typeof(ManyToManyEntityApiController<,,>).MakeGenericType(typeArguments);
                    }

                    mappings.TryAdd(contract, implementer);
                }
            }

            return implementer;
        }
    }
}
