// Stand-in for Crestron Home's driver framework (Crestron.RAD.Common), the host program that loads the
// driver: the interfaces, transport and extension method that the driver names, and no more.
using System.Net;

namespace Crestron.RAD.Common.BasicDriver
{
}

namespace Crestron.RAD.Common.Enums
{
}

namespace Crestron.RAD.Common.ExtensionMethods
{
    public static class StringExtensions
    {
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>A driver that Crestron Home starts over TCP/IP, with the address and port that the installer typed.</summary>
    public interface ITcp
    {
        int Port { get; }

        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial
    {
    }
}

namespace Crestron.RAD.Common.Transports
{
    /// <summary>Crestron Home's own TCP transport; this driver stops it and talks through its own client.</summary>
    public class TcpTransport
    {
        public void Stop()
        {
        }
    }
}
