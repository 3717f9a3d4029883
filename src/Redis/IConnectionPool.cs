/*
 * Maps a connection key to the instance name configured for it.
 */
namespace VelraTro.Redis
{
    public interface IConnectionPool
    {
        string InstanceName(string name);
    }
}
