/*
 * Builds a RabbitMQ ConnectionFactory from the stored MQConnectionOptions and falls back to
 * MQStoreOptions for host and port. HealthCheckService gets this service and opens a connection
 * from the factory to test the broker; nothing is opened here.
 */
using System.Net.Security;
using MQCommonLibrary.Options;
using RabbitMQ.Client;

// ReSharper disable NotResolvedInText

namespace MQCommonLibrary.Services;

public class RabbitMQConnectionService
{
    /// <summary>
    /// Both options objects are held by reference, so each InitializeConnectionFactory call reads
    /// their current values.
    /// </summary>
    private readonly MQConnectionOptions _rabbitMQConnectionOptions;
    private readonly MQStoreOptions _mqStoreOptions;

    public RabbitMQConnectionService(MQConnectionOptions rabbitMQConnectionOptions, MQStoreOptions mqStoreOptions)
    {
        _rabbitMQConnectionOptions = rabbitMQConnectionOptions;
        _mqStoreOptions = mqStoreOptions;
    }

    /// <summary>
    /// Инициализации подключения к RabbitMQ.
    /// </summary>
    public ConnectionFactory InitializeConnectionFactory()
    {
        // A null or empty UserName or Password yields a factory with library defaults and ignores
        // the host, port, virtual host and TLS settings. Otherwise, for example, HostName "" and
        // Port 0 with MQ_STORE_HOST "localhost" and MQ_STORE_PORT "5672" give localhost:5672, and
        // a non-numeric MQ_STORE_PORT makes Convert.ToInt32 throw FormatException.
        return string.IsNullOrEmpty(_rabbitMQConnectionOptions.UserName) ||
               string.IsNullOrEmpty(_rabbitMQConnectionOptions.Password)
            ? new ConnectionFactory()
            : new ConnectionFactory
            {
                HostName = string.IsNullOrEmpty(_rabbitMQConnectionOptions.HostName)
                    ? _mqStoreOptions.MQ_STORE_HOST
                    : _rabbitMQConnectionOptions.HostName,
                Port = _rabbitMQConnectionOptions.Port == 0
                    ? Convert.ToInt32(_mqStoreOptions.MQ_STORE_PORT)
                    : _rabbitMQConnectionOptions.Port,
                DispatchConsumersAsync = false,
                VirtualHost = _rabbitMQConnectionOptions.VirtualHost,
                UserName = _rabbitMQConnectionOptions.UserName,
                Password = _rabbitMQConnectionOptions.Password,
                Ssl =
                {
                    Enabled = _rabbitMQConnectionOptions.TlsEnabled,
                    CertPath = _rabbitMQConnectionOptions.TlsCertPath,
                    ServerName = _rabbitMQConnectionOptions.TlsServerName,
                    CertPassphrase = _rabbitMQConnectionOptions.TlsCertPassphrase,
                    AcceptablePolicyErrors = _rabbitMQConnectionOptions.AcceptTlsRemoteCertificateChainErrors
                        ? SslPolicyErrors.RemoteCertificateChainErrors
                        : SslPolicyErrors.None,
                },
            };
    }
}
