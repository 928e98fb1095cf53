namespace Selmelia.WebApi
{
    public enum LifeType
    {
        /// <summary>One instance per scope, disposed with it.</summary>
        LifetimeScope,
        /// <summary>A new instance for each request of it, disposed with its scope.</summary>
        TransientPerScope
    }
}
