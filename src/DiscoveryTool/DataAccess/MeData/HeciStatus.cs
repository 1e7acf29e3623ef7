/*
 * Outcomes HeciWrapper records; Disconnected is -1, the rest count up from zero.
 */
namespace DiscoveryTool.DataAccess.MeData
{
    public enum HeciStatus
    {
        Disconnected = -1,
        Connected = 0,
        NoDriver = 1,
        NeedAdmin = 2
    }
}
