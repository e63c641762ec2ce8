/*
 * Registers a file logger on a host builder. It picks the log path by operating system and reads
 * level overrides, the size limit and the retained file count from configuration. Fixed defaults
 * apply when those keys are absent. The callback runs while the host is being built, so call this
 * before building.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MQCommonLibrary.Extensions;

public static class WebApplicationBuilderExtensions
{
    public static void AddLoggerService(this IHostBuilder host, string logFileName, string linuxDirectory)
    {
        host.ConfigureLogging((hostContext, logging) =>
        {
            // On Windows, logFileName names both a folder under common application data and the
            // file in it. Elsewhere, linuxDirectory names the folder under a fixed /var/log path,
            // so ("orders", "ord") gives .../ord/orders.log.
            var logDirectory = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "WELLETEC", "LOODSMAN", "Logs", "NotifyService", logFileName, logFileName + ".log")
                : "/var/log/welletec/loodsman/notify-service/" + linuxDirectory + "/" + logFileName + ".log";

            // The "Logging:LogLevel" section is read as a category-to-level map. It overrides the
            // Information minimum per category.
            logging.AddFile(
                logDirectory,
                LogLevel.Information,
                levelOverrides: hostContext.Configuration.GetSection("Logging:LogLevel")
                    .Get<Dictionary<string, LogLevel>>(),
                fileSizeLimitBytes: hostContext.Configuration.GetValue(
                    "Serilog:FileSizeLimitBytes",
                    104857600),
                retainedFileCountLimit: hostContext.Configuration.GetValue(
                    "Serilog:RetainedFileCountLimit",
                    7),
                outputTemplate: "{Timestamp:HH:mm:ss:fff}\t[{Level:u4}] {SourceContext:l}:{NewLine}\t{Message}{NewLine}{Exception}");
        });
    }
}
