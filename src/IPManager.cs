using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public enum ADDRESSFAM
{
    IPv4,
    IPv6
}

// Адрес этой машины в сети: первый адрес нужного семейства у работающего интерфейса, кроме loopback
public static class IPManager
{
    public static string GetIP(ADDRESSFAM addressFamily)
    {
        var family = addressFamily == ADDRESSFAM.IPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == family && !IPAddress.IsLoopback(a))
            ?.ToString();
    }
}
