// ReSharper disable InconsistentNaming

namespace MQCommonLibrary.Options;

public record MQStoreOptions
{
    /// <summary>
    /// Fallback host, used when MQConnectionOptions.HostName is empty.
    /// </summary>
    public string MQ_STORE_HOST { get; set; } = "localhost";
    /// <summary>
    /// Kept as a string and parsed with Convert.ToInt32 only when the connection port is 0, so a
    /// non-numeric value throws there.
    /// </summary>
    public string MQ_STORE_PORT { get; set; } = "5672";
    public string MQ_TRANSPORT_API_PORT { get; set; } = "5152";
    public string MQ_TRANSFORM_API_PORT { get; set; } = "5153";
    public string MQ_HANDLER_LOODSMAN_AGENT_PORT { get; set; } = "5155";
    public string MQ_SERVICES_SCHEME { get; set; } = "http";
}
