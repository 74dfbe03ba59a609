using System.Net.NetworkInformation;

namespace HybridClass.Models.Utils;

public static class HybridClassPath
{
    /// <summary>
    /// The log folder of the running program, named after its entry assembly; created when missing.
    /// </summary>
    public static string GetCurrentProcessLogFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HybridClass", "Logs", AppDomain.CurrentDomain.FriendlyName);
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public static class MachineInfoUtil
{
    /// <summary>
    /// The MAC address of the first working network card that is not a loopback, or null.
    /// </summary>
    public static string? GetMacFromSystem()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault(mac => mac.Length > 0);
    }
}

public static class DateTimeExtensions
{
    /// <summary>
    /// Unix time of the given time, in seconds or else in milliseconds.
    /// </summary>
    public static long ToTimestamp(this DateTime time, bool isSeconds)
    {
        var offset = new DateTimeOffset(time);
        return isSeconds ? offset.ToUnixTimeSeconds() : offset.ToUnixTimeMilliseconds();
    }
}
