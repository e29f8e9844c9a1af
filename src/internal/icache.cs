/*
 * Holds devices by thing id and reports failures as Errors.
 */
using common_agent;

namespace opcua_agent
{
    public interface ICache
    {
        IDevice[] All();
        Errors Add(ulong id, IDevice dev);
        (IDevice, Errors) Get(ulong id);
        Errors Delete(ulong id);
    }
}
