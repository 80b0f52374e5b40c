/*
 * Three cache modes; default(CacheMemoryType) is Memory, not None.
 */
namespace obrono.lib.helpers.Services.Repositories.General.Cache
{
    public enum CacheMemoryType
    {
        Memory,
        Distributed,
        None
    }
}
