/*
 * Names the running operating system as Windows, Linux or MacOS, tested in that order, and throws
 * NotImplementedException for any other platform.
 */
using System.Runtime.InteropServices;

namespace MQCommonLibrary.Services;

public static class OSPlatformExtensions
{
    public static string GetOSPlatformName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return nameof(OSPlatform.Windows);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return nameof(OSPlatform.Linux);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return "MacOS";

        throw new NotImplementedException("Текущую версию ОС определить невозможно!");
    }
}
