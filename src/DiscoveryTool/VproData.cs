/*
 * Shared static host data and ME driver results, used across the tool.
 */
namespace DiscoveryTool
{
    using DiscoveryTool.DataAccess;

    public static class VproData
    {
        public static OsData Host { get; } = new OsData();

        public static MeDriverData MeDriver { get; } = new MeDriverData();
    }
}
