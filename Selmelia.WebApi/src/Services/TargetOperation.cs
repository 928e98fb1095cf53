/*
 * Chooses whether linked entities are returned as they are or with duplicates removed.
 */
namespace Selmelia.WebApi
{
    public enum TargetOperation
    {
        All,
        Distinct
    }
}
