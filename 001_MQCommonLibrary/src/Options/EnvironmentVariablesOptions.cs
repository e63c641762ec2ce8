/*
 * Holds the service URL and the client id that MQConfigService compares against callers.
 */
namespace MQCommonLibrary.Options;

public record EnvironmentVariablesOptions
{
    public string COD_SERVICE_URL { get; set; } = "http://localhost:8079";
    public string MQ_CONFIG_CLIENT_ID { get; set; } = "00000000-0000-0000-0000-000000000000";
}
