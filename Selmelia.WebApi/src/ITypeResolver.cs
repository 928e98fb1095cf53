using System;

namespace Selmelia.WebApi
{
    public interface ITypeResolver
    {
        /// <summary>
        /// The type that implements the contract, or null when this resolver does not know it.
        /// </summary>
        Type ResolveImplementer(Type contract, out LifeType? lifeType);
    }
}
