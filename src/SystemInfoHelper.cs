/*
 * Builds a composite device identifier by joining Unity's device identifier, the machine name and
 * a MAC address with hyphens. It also formats a one-line hardware summary. Lookups that throw
 * yield "unknown" instead.
 */
using System.Net.NetworkInformation;
using System.Text;
using UnityEngine;

public static class SystemInfoHelper
{
    public static string GetDeviceUniqueID()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(SystemInfo.deviceUniqueIdentifier);
        sb.Append("-");
        sb.Append(GetMachineName());
        sb.Append("-");
        sb.Append(GetMacAddress());

        return sb.ToString();
    }

    public static string GetMachineName()
    {
        try
        {
            return System.Environment.MachineName;
        }
        catch
        {
            return "unknown";
        }
    }

    public static string GetMacAddress()
    {
        try
        {
            // Takes the first interface that is up, in the order the system lists them; if no
            // interface is up, the result is "unknown".
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    return ni.GetPhysicalAddress().ToString();
                }
            }
        }
        catch { }

        return "unknown";
    }

    public static string GetSystemSummary()
    {
        return $"OS: {SystemInfo.operatingSystem} | CPU: {SystemInfo.processorType} | GPU: {SystemInfo.graphicsDeviceName} | RAM: {SystemInfo.systemMemorySize}MB";
    }
}
