/*
 * RabbitMQ connection settings, stored under camelCase JSON names inside the MQConfig.json DTOs
 * and read by RabbitMQConnectionService to build a connection factory. UserName and
 * TlsCertPassphrase have no default, so they start null. A null or empty UserName or Password
 * makes the factory ignore every other setting here.
 */
using System.Text.Json.Serialization;

// ReSharper disable InconsistentNaming

namespace MQCommonLibrary.Options;

public class MQConnectionOptions
{
    [JsonPropertyName("userName")] public string UserName { get; set; }

    [JsonPropertyName("password")] public string Password { get; set; } = "guest";

    /// <summary>
    /// An empty HostName makes the factory fall back to MQ_STORE_HOST.
    /// </summary>
    [JsonPropertyName("hostName")] public string HostName { get; set; } = "localhost";

    [JsonPropertyName("virtualHost")] public string VirtualHost { get; set; } = "/";

    /// <summary>
    /// A port of 0 makes the factory fall back to MQ_STORE_PORT.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; } = 5672;

    [JsonPropertyName("dispatchConsumersAsync")]
    public bool DispatchConsumersAsync { get; set; }

    [JsonPropertyName("automaticRecoveryEnabled")]
    public bool AutomaticRecoveryEnabled { get; set; } = true;

    [JsonPropertyName("tlsEnabled")] public bool TlsEnabled { get; set; }

    [JsonPropertyName("tlsCertPath")] public string TlsCertPath { get; set; } = "/path";

    /// <summary>
    /// True accepts RemoteCertificateChainErrors in the TLS policy; false accepts no policy errors.
    /// </summary>
    [JsonPropertyName("acceptTlsRemoteCertificateChainErrors")]
    public bool AcceptTlsRemoteCertificateChainErrors { get; set; } = true;

    [JsonPropertyName("tlsServerName")] public string TlsServerName { get; set; } = "LOODSMAN:PLM localhost";

    [JsonPropertyName("tlsCertPassphrase")]
    public string TlsCertPassphrase { get; set; }
}
