// Stand-in for Epic's own host types, which can't be had here. They are named only in the
// signatures of IWebServiceIntegration and XMLDeviceFactory.GetDevice(connection, ...); nothing calls them.
namespace Epic.Core.Communication
{
    public class Connection
    {
    }
}

namespace EEInterfaces83
{
    public interface IEConnector
    {
    }
}
